/*
 * Relays player commands from clients to the server over networking messages and sends result text
 * back. Each Send method packs its arguments into a CommandMessage, using the int slots a to d and
 * an optional byte blob, and sends it on the client's connection. On the server, OnServerCommand
 * finds the sending player and Execute dispatches on Kind. Any non-empty result is returned to
 * that connection as a ReplyMessage and shown as a toast. RegisterServer and RegisterClient must
 * run before messages can be handled on either side.
 */
using TorvoNex.UI;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TorvoNex.Net
{
    internal static class CommandChannel
    {
        /// <summary>
        /// Message ids for commands to the server and replies back; both sides must use the same
        /// values.
        /// </summary>
        internal const short MsgCommand = 18499;
        internal const short MsgReply = 18500;

        /// <summary>
        /// Returned by Send when the command went out, in place of user-facing text; it is not a
        /// localized message.
        /// </summary>
        internal const string Relayed = "\u0001relayed";

        /// <summary>
        /// When set, ShouldRelay is true even on the server, so the host also sends through the
        /// channel, and every executed command is logged.
        /// </summary>
        internal static bool ForceRelay;

        /// <summary>
        /// Callers relay when forced or when this process is not the server.
        /// </summary>
        internal static bool ShouldRelay => ForceRelay || !NetworkServer.active;

        internal static void RegisterServer()
        {
            if (!NetworkServer.active) return;
            try
            {
                // Skips registration if a handler for the id already exists, so repeated calls are
                // harmless.
                if (!NetworkServer.handlers.ContainsKey(MsgCommand))
                    NetworkServer.RegisterHandler(MsgCommand, OnServerCommand);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("CommandChannel: server registration failed: " + e.Message);
            }
        }

        internal static void RegisterClient()
        {
            try
            {
                // Registers the reply handler on every existing client that lacks one; clients
                // created later need another call.
                foreach (NetworkClient client in NetworkClient.allClients)
                {
                    if (client == null || client.handlers.ContainsKey(MsgReply)) continue;
                    client.RegisterHandler(MsgReply, OnClientReply);
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("CommandChannel: client registration failed: " + e.Message);
            }
        }

        /// <summary>
        /// Prefers the ready connection and falls back to the first client that has any connection.
        /// Returns null when neither exists.
        /// </summary>
        private static NetworkConnection ClientConnection()
        {
            NetworkConnection conn = ClientScene.readyConnection;
            if (conn != null) return conn;
            foreach (NetworkClient client in NetworkClient.allClients)
                if (client != null && client.connection != null) return client.connection;
            return null;
        }

        private static string Send(CommandMessage message)
        {
            NetworkConnection conn = ClientConnection();
            // Without a ready connection nothing is sent, and the localized no-link text is
            // returned instead of Relayed.
            if (conn == null || !conn.isReady) return Loc.Get("TORVONEX_ERR_NOLINK");
            conn.Send(MsgCommand, message);
            return Relayed;
        }

        /// <summary>
        /// Orders travel as a blob written by OrderCommand.Write and read back by OrderCommand.Read
        /// on the server.
        /// </summary>
        internal static string SendOrder(Orders.OrderCommand command)
        {
            NetworkWriter writer = new NetworkWriter();
            command.Write(writer);
            return Send(new CommandMessage { kind = (byte)Kind.Order, blob = writer.ToArray() });
        }

        /// <summary>
        /// Fields map as a = source hero id, b = target hero id, c = item index and d = count;
        /// Execute reads them back the same way.
        /// </summary>
        internal static string SendMoveItem(int fromId, int toId, ItemIndex item, int count) =>
            Send(new CommandMessage
            {
                kind = (byte)Kind.MoveItem,
                a = fromId,
                b = toId,
                c = (int)item,
                d = count
            });

        /// <summary>
        /// The slot goes in c while the target id goes in b, unlike the parameter order.
        /// </summary>
        internal static string SendMoveEquipment(int fromId, int fromSlot, int toId) =>
            Send(new CommandMessage { kind = (byte)Kind.MoveEquipment, a = fromId, b = toId, c = fromSlot });

        /// <summary>
        /// Pool index goes in a and hero id in b, as Execute expects.
        /// </summary>
        internal static string SendEquipFromPool(int poolIndex, int toId) =>
            Send(new CommandMessage { kind = (byte)Kind.EquipFromPool, a = poolIndex, b = toId });

        internal static string SendRedistribute() => Send(new CommandMessage { kind = (byte)Kind.Redistribute });

        /// <summary>
        /// A null survivor def is sent as -1.
        /// </summary>
        internal static string SendRecruit(SurvivorDef def) =>
            Send(new CommandMessage { kind = (byte)Kind.Recruit, a = def ? (int)def.survivorIndex : -1 });

        internal static string SendRevive(int heroId) =>
            Send(new CommandMessage { kind = (byte)Kind.Revive, a = heroId });

        internal static string SendTeleporter() => Send(new CommandMessage { kind = (byte)Kind.Teleporter });

        /// <summary>
        /// The point is written before the target id, and Execute reads them in that same order.
        /// </summary>
        internal static string SendAbility(int index, Vector3 point, NetworkInstanceId target)
        {
            NetworkWriter writer = new NetworkWriter();
            writer.Write(point);
            writer.Write(target);
            return Send(new CommandMessage { kind = (byte)Kind.Ability, a = index, blob = writer.ToArray() });
        }

        private static void OnClientReply(NetworkMessage netMsg)
        {
            try
            {
                string text = netMsg.ReadMessage<ReplyMessage>().text;
                // Empty replies are ignored; any other text, whether success or error, is shown as
                // a toast.
                if (!string.IsNullOrEmpty(text)) Toast.Show(text);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("CommandChannel: bad reply: " + e.Message);
            }
        }

        private static NetworkUser UserOf(NetworkConnection conn)
        {
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                // Matches the sending connection against each player's connection. A connection
                // with no player yields null, and the command is dropped.
                if (user && user.connectionToClient == conn) return user;
            }

            return null;
        }

        private static void Reply(NetworkConnection conn, string text)
        {
            if (conn == null || string.IsNullOrEmpty(text)) return;
            conn.Send(MsgReply, new ReplyMessage { text = text });
        }

        /// <summary>
        /// Linear search by Id; returns null when no hero has it.
        /// </summary>
        private static Army.Hero FindHero(Mode.TorvoNexRun run, int id)
        {
            foreach (Army.Hero hero in run.Army.Heroes)
            {
                if (hero.Id == id) return hero;
            }

            return null;
        }

        /// <summary>
        /// Rejects vectors with any NaN or infinite component; order points must pass this before
        /// execution.
        /// </summary>
        private static bool Finite(Vector3 v) =>
            !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                              && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

        private static void OnServerCommand(NetworkMessage netMsg)
        {
            try
            {
                CommandMessage m = netMsg.ReadMessage<CommandMessage>();
                Mode.TorvoNexRun run = Mode.TorvoNexRun.Instance;
                if (run == null || !NetworkServer.active) return;
                NetworkUser user = UserOf(netMsg.conn);
                if (user == null)
                {
                    Plugin.Log.LogWarning(
                        "CommandChannel: command from a connection that is not a player was ignored.");
                    return;
                }

                // Execute returns text for the sender, either an error or a success message; null
                // or empty means there is nothing to report.
                string error = Execute(run, user, m);
                if (ForceRelay || Settings.VerboseLog.Value)
                    Plugin.Log.LogInfo($"CommandChannel: {(Kind)m.kind} from {user.userName} -> "
                                       + (string.IsNullOrEmpty(error) ? "ok" : error));
                // Any non-empty result goes back to the sending connection only.
                if (!string.IsNullOrEmpty(error)) Reply(netMsg.conn, error);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("CommandChannel: command failed: " + e.Message);
            }
        }

        /// <summary>
        /// Dispatches on kind and returns the text to show the sender. Unknown kinds fall through
        /// to null. An Order that fails to parse or has non-finite points also returns null, as
        /// does a successful Order, so none of these get a reply.
        /// </summary>
        private static string Execute(Mode.TorvoNexRun run, NetworkUser user, CommandMessage m)
        {
            switch ((Kind)m.kind)
            {
                case Kind.Order:
                {
                    Orders.OrderCommand order = Orders.OrderCommand.Read(new NetworkReader(m.blob));
                    if (order == null || !Finite(order.Point) || !Finite(order.Point2)) return null;
                    Orders.OrderService.Execute(order);
                    return null;
                }
                case Kind.MoveItem:
                {
                    Army.Hero fromHero = FindHero(run, m.a);
                    Army.Hero toHero = FindHero(run, m.b);
                    ItemIndex item = (ItemIndex)m.c;

                    // Rejects unknown heroes, items the catalog doesn't know, and counts below 1.
                    if (fromHero == null || toHero == null
                        || ItemCatalog.GetItemDef(item) == null || m.d < 1)
                        return Loc.Get("TORVONEX_ERR_FAILED");

                    // The count is capped at 9999 before the move; a non-null result from the move
                    // is an error and is returned as it is.
                    string error = Army.ArmyService.ExecMoveItem(fromHero, toHero, item,
                        Mathf.Min(m.d, 9999));

                    if (error != null)
                        return error;

                    PickupIndex pick = PickupCatalog.FindPickupIndex(item);
                    PickupDef def = pick.isValid ? PickupCatalog.GetPickupDef(pick) : null;
                    // Builds the display name and appends the count when it is more than one, e.g.
                    // " x3" for d = 3. Uses "?" when the item has no pickup def.
                    string name = (def != null ? Language.GetString(def.nameToken) : "?")
                                  + (m.d > 1 ? " x" + m.d : "");

                    return Loc.Format("TORVONEX_INV_MOVED", fromHero.DisplayName, toHero.DisplayName, name);
                }
                case Kind.MoveEquipment:
                {
                    Army.Hero from = FindHero(run, m.a);
                    Army.Hero to = FindHero(run, m.b);

                    if (from == null || to == null) return Loc.Get("TORVONEX_ERR_FAILED");
                    // The slot is clamped to 0..7 before use.
                    return Army.ArmyService.ExecMoveEquipment(from, Mathf.Clamp(m.c, 0, 7),
                        to);
                }
                case Kind.EquipFromPool:
                {
                    Army.Hero to = FindHero(run, m.b);
                    if (to == null) return Loc.Get("TORVONEX_ERR_FAILED");
                    return Army.ArmyService.ExecEquipFromPool(m.a, to);
                }
                case Kind.Redistribute:
                    // A null result means success and is replaced with the done text; Revive below
                    // follows the same pattern.
                    return Army.ArmyService.ExecRedistribute() ?? Loc.Get("TORVONEX_INV_AUTO_DONE");
                case Kind.Recruit:
                {
                    SurvivorDef def = SurvivorCatalog.GetSurvivorDef((SurvivorIndex)m.a);
                    if (!def) return Loc.Get("TORVONEX_ERR_FAILED");
                    // The loadout is chosen from both the survivor and the sending user.
                    string error = Army.ArmyService.ExecRecruit(def, Army.ArmyService.LoadoutFor(def, user));
                    if (error != null) return error;
                    // Falls back to the cached name when the survivor has no display token.
                    string name = !string.IsNullOrEmpty(def.displayNameToken)
                        ? Language.GetString(def.displayNameToken)
                        : def.cachedName;
                    return Loc.Format("TORVONEX_RECRUITED", name);
                }
                case Kind.Revive:
                {
                    Army.Hero hero = FindHero(run, m.a);
                    if (hero == null) return Loc.Get("TORVONEX_ERR_FAILED");
                    return Army.ArmyService.ExecRevive(hero)
                           ?? Loc.Format("TORVONEX_REVIVED", hero.DisplayName);
                }
                case Kind.Teleporter:
                    return Army.ArmyService.ExecTeleporter();
                case Kind.Ability:
                {
                    NetworkReader reader = new NetworkReader(m.blob);
                    Vector3 point = reader.ReadVector3();
                    NetworkInstanceId target = reader.ReadNetworkId();
                    return Army.CommanderAbilities.Execute(m.a, point, target);
                }
            }

            return null;
        }

        /// <summary>
        /// Sent as a byte, with values assigned by position starting at Order = 1. Inserting or
        /// reordering members changes what a peer decodes. A kind of 0 matches no member and yields
        /// no reply.
        /// </summary>
        internal enum Kind : byte
        {
            Order = 1,
            MoveItem,
            MoveEquipment,
            EquipFromPool,
            Redistribute,
            Recruit,
            Revive,
            Teleporter,
            Ability
        }

        /// <summary>
        /// Generic payload: kind selects the command, and a to d plus blob carry its arguments,
        /// whose meaning depends on kind.
        /// </summary>
        private sealed class CommandMessage : MessageBase
        {
            internal byte kind;
            internal int a;
            internal int b;
            internal int c;
            internal int d;
            internal byte[] blob = new byte[0];

            /// <summary>
            /// Field order here must match Deserialize exactly.
            /// </summary>
            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(kind);
                writer.Write(a);
                writer.Write(b);
                writer.Write(c);
                writer.Write(d);
                writer.WriteBytesAndSize(blob, blob.Length);
            }

            public override void Deserialize(NetworkReader reader)
            {
                kind = reader.ReadByte();
                a = reader.ReadInt32();
                b = reader.ReadInt32();
                c = reader.ReadInt32();
                d = reader.ReadInt32();
                // Keeps blob non-null even when the reader yields null, so later readers and
                // Serialize have an array to work with.
                blob = reader.ReadBytesAndSize() ?? new byte[0];
            }
        }

        private sealed class ReplyMessage : MessageBase
        {
            internal string text = "";

            public override void Serialize(NetworkWriter writer)
            {
                // A null text is written as empty, which the client ignores.
                writer.Write(text ?? "");
            }

            public override void Deserialize(NetworkReader reader)
            {
                text = reader.ReadString();
            }
        }
    }
}
