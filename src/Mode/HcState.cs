/*
 * Holds the run's shared state on the server and copies it to clients. Server-side setters change
 * properties and mark one dirty bit, so any change resends the whole state. OnSerialize writes
 * every field in a fixed order, and OnDeserialize reads them back in that same order. On the
 * server, the roster is a flat snapshot of the army. On clients it is turned back into Hero
 * objects only when Heroes is read. Prices are worked out locally from the copied settings and the
 * run's difficulty, and a hand-built RPC carries item-gain events to clients.
 */
using System;
using System.Collections.Generic;
using TorvoNex.Army;
using TorvoNex.Orders;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace TorvoNex.Mode
{
    /// <summary>
    /// Run‑wide state the server replicates to every player: gold, hero prices,
    /// defeat and teleporter status, shared cooldowns and the army roster.
    /// </summary>
    public sealed class HcState : NetworkBehaviour
    {
        /// <summary>
        /// Set in OnEnable and cleared in OnDisable, but only while it still points at this
        /// component.
        /// </summary>
        public static HcState Instance { get; private set; }

        // ---------- synced fields (with initial / default values) ----------
        public uint Gold { get; private set; }
        /// <summary>
        /// Used as the exponent of PriceGrowth in NextHeroPrice, so each purchase multiplies the
        /// next price by the growth factor.
        /// </summary>
        public int Bought { get; private set; }         // how many heroes were bought so far
        public int ArmyLimit { get; private set; } = 6;
        /// <summary>
        /// These defaults apply until ServerPublishSettings runs on the server, or until the first
        /// OnDeserialize arrives on a client.
        /// </summary>
        public float PriceBase { get; private set; } = 250f;
        public float PriceGrowth { get; private set; } = 1.40f;
        public float PriceMultiplier { get; private set; } = 1f;
        public float ReviveFraction { get; private set; } = 0.4f;
        public bool ItemMirror { get; private set; }

        /// <summary>
        /// A flat copy of one Hero's replicated fields, written and read field by field.
        /// survivorIndex is -1 when the hero has no survivor.
        /// </summary>
        private struct RosterEntry {
            internal int id; internal NetworkInstanceId masterId; internal int survivorIndex;
            internal int joinOrder;
            internal byte stance; internal byte autoMask; internal byte orderKind; internal byte queued;
            internal Vector3 orderPoint;
            internal byte cd0, cd1, cd2; // ability cooldowns per slot
        }

        /// <summary>Client copy of the army's spare equipment.</summary>
        private readonly List<RoR2.EquipmentIndex> spareEquipment = new List<RoR2.EquipmentIndex>();

        /// <summary>
        /// Sent as a single byte, so the order of these members sets their wire values.
        /// </summary>
        public enum TeleState : byte { None, Idle, Charging, BossAlive, Charged, Leaving }

        /// <summary>
        /// A negative value is its own case. ServerSetFlow always resends when the value crosses
        /// zero, whatever the size of the change.
        /// </summary>
        public float DefeatSeconds { get; private set; } = -1f;
        public bool DefeatCanRevive { get; private set; }
        public bool DefeatAutoRevive { get; private set; }

        public TeleState Teleporter { get; private set; }
        public float TeleCharge { get; private set; }
        public Vector3 TelePosition { get; private set; }
        public float TeleRadius { get; private set; }

        /// <summary>
        /// There is only one bit, so every change marks the whole state for resending.
        /// </summary>
        private const uint DirtyAll = 1u;

        // Shared stage cooldowns: ready time per fixed ability slot (run clock).
        public readonly float[] AbilityReadyAt = new float[4];

        public void ServerSetAbilityReady(int index, float runTime)
        {
            // Does nothing on clients and ignores slot indexes outside 0–3.
            if (!NetworkServer.active || index < 0 || index >= AbilityReadyAt.Length) return;
            AbilityReadyAt[index] = runTime;
            SetDirtyBit(DirtyAll);
        }

        public void ServerSetFlow(float defeatSeconds, bool canRevive, bool autoRevive,
                                  TeleState tele, float charge, Vector3 position, float radius)
        {
            if (!NetworkServer.active) return;
            bool dirty = false;
            // The defeat timer is only resent when it moves by more than 0.45 s or changes sign.
            // Going from 10.0 to 9.7 is held back, and 10.0 to 9.5 is sent. Going from 0.2 to -1
            // is sent because the sign changed.
            if (Mathf.Abs(defeatSeconds - DefeatSeconds) > 0.45f
                || defeatSeconds < 0f != DefeatSeconds < 0f) { DefeatSeconds = defeatSeconds; dirty = true; }
            if (canRevive != DefeatCanRevive) { DefeatCanRevive = canRevive; dirty = true; }
            if (autoRevive != DefeatAutoRevive) { DefeatAutoRevive = autoRevive; dirty = true; }
            if (tele != Teleporter) { Teleporter = tele; dirty = true; }
            // Charge must move by more than 0.004 to be sent. Position must move by more than 0.5
            // units, because the check compares the squared distance with 0.25. Radius must move
            // by more than 0.25.
            if (Mathf.Abs(charge - TeleCharge) > 0.004f) { TeleCharge = charge; dirty = true; }
            if ((position - TelePosition).sqrMagnitude > 0.25f) { TelePosition = position; dirty = true; }
            if (Mathf.Abs(radius - TeleRadius) > 0.25f) { TeleRadius = radius; dirty = true; }
            if (dirty) SetDirtyBit(DirtyAll);
        }

        private readonly List<RosterEntry> roster = new List<RosterEntry>();
        private readonly List<Hero> clientHeroes = new List<Hero>();
        private bool clientHeroesDirty = true;

        /// <summary>Player UI reads this: server = live roster, client = last replicated copy.</summary>
        public IReadOnlyList<Hero> Heroes
        {
            get
            {
                TorvoNexRun run = TorvoNexRun.Instance;
                // On the server with a live run, this returns the army's own list. Clients, and a
                // server with no run, get the replicated copy instead.
                if (NetworkServer.active && run != null) return run.Army.Heroes;
                RebuildClientHeroes();
                return clientHeroes;
            }
        }

        /// <summary>Equipment waiting for a hero to share.</summary>
        public IReadOnlyList<RoR2.EquipmentIndex> SpareEquipment
        {
            get
            {
                TorvoNexRun run = TorvoNexRun.Instance;
                if (NetworkServer.active && run != null) return run.Army.EquipmentPool;
                return spareEquipment;
            }
        }

        /// <summary>Fires on clients after an item was given to the collective (UI feedback).</summary>
        public static event Action<PickupIndex, int> ItemGained;

        /// <summary>
        /// The same hash is registered in the static constructor and written into each outgoing
        /// RPC, so both sides route the message by this value.
        /// </summary>
        private const int kRpcItemFeed = 1212353025;
        static HcState()
        {
            RegisterRpcDelegate(typeof(HcState), kRpcItemFeed, InvokeRpcItemFeed);
            NetworkCRC.RegisterBehaviour("HcState", 0);
        }
        private static void InvokeRpcItemFeed(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkClient.active) return;
            // The sender adds 1 to the pickup index so that -1 fits the unsigned packed encoding.
            // This line takes the 1 back off.
            int raw = (int)reader.ReadPackedUInt32() - 1;
            int count = (int)reader.ReadPackedUInt32();
            ItemGained?.Invoke(new PickupIndex(raw), count);
        }
        public void CallRpcItemFeed(int pickupIndex, int count)
        {
            if (!NetworkServer.active) return;
            var w = new NetworkWriter();
            // The message starts with a leading short, then message type 2 (UNet's RPC message),
            // then the RPC hash and this object's netId. The receiver uses these to find
            // InvokeRpcItemFeed.
            w.Write((short)0); w.Write((short)2);
            w.WritePackedUInt32((uint)kRpcItemFeed);
            w.Write(GetComponent<NetworkIdentity>().netId);
            // Sent with 1 added, so that -1 survives the unsigned encoding.
            w.WritePackedUInt32((uint)(pickupIndex + 1));
            w.WritePackedUInt32((uint)count);
            SendRPCInternal(w, 0, "RpcItemFeed");
        }

        private void OnEnable() { Instance = this; }
        /// <summary>
        /// Checking first means that when a second instance is disabled, it does not clear the
        /// first instance's registration.
        /// </summary>
        private void OnDisable() { if (Instance == this) Instance = null; }

        // ---------- server ----------
        public void ServerSetGold(uint gold)
        {
            if (!NetworkServer.active) return;
            Gold = gold;
            SetDirtyBit(DirtyAll);
        }

        public void ServerSetBought(int bought)
        {
            if (!NetworkServer.active) return;
            Bought = bought;
            SetDirtyBit(DirtyAll);
        }

        public void ServerPublishSettings()
        {
            if (!NetworkServer.active) return;
            // Takes a copy of the lobby rules and config values as they are now. Clients only see
            // them after the next serialization.
            ArmyLimit = LobbyRules.ArmyLimit;
            PriceBase = Settings.HeroBasePrice.Value;
            PriceGrowth = Settings.HeroPriceGrowth.Value;
            PriceMultiplier = LobbyRules.PriceMultiplier;
            ReviveFraction = Settings.ReviveCostFraction.Value;
            ItemMirror = LobbyRules.ItemMirror;
            SetDirtyBit(DirtyAll);
        }

        /// <summary>Server: replicate collective roster and spare equipment.</summary>
        public void ServerPublishRoster(ArmyManager army)
        {
            // The roster is rebuilt from scratch on each call, so heroes that have been removed
            // drop out. A hero without a survivor is stored with index -1.
            if (!NetworkServer.active || army == null) return;
            roster.Clear();
            foreach (Hero h in army.Heroes)
            {
                roster.Add(new RosterEntry
                {
                    id = h.Id,
                    masterId = h.MasterId,
                    survivorIndex = h.Survivor ? (int)h.Survivor.survivorIndex : -1,
                    joinOrder = h.JoinOrder,
                    stance = h.NetStance,
                    autoMask = h.NetAutoMask,
                    orderKind = h.NetOrderKind,
                    queued = h.NetQueued,
                    orderPoint = h.NetOrderPoint,
                    cd0 = h.NetSkillCd[0], cd1 = h.NetSkillCd[1], cd2 = h.NetSkillCd[2],
                });
            }
            // OnSerialize writes this local list, not the army's pool, so it has to be copied
            // here.
            spareEquipment.Clear();
            spareEquipment.AddRange(army.EquipmentPool);
            SetDirtyBit(DirtyAll);
        }

        // ---------- economy ----------
        /// <summary>Difficulty from the run's scaling value, elapsed minutes and cleared stages.</summary>
        public static float SoloDifficulty()
        {
            Run run = Run.instance;
            // Returns 1 when there is no run. If no difficulty definition is found, a scaling of 2
            // is used.
            if (!run) return 1f;
            DifficultyDef def = DifficultyCatalog.GetDifficultyDef(run.selectedDifficulty);
            float scaling = def != null ? def.scalingValue : 2f;
            // Minutes are rounded down, so 9 min 59 s counts as 9.
            float minutes = Mathf.Floor(run.GetEffectiveRunStopwatch() / 60f);
            float cleared = run.effectiveStageClearCount;
            // For example, with scaling 2, 10 minutes and 2 cleared stages: (1 + 0.0506·2·10) =
            // 2.012, and 1.15² = 1.3225, which gives about 2.66.
            return (1f + 0.0506f * scaling * minutes) * Mathf.Pow(1.15f, cleared);
        }

        internal float PriceScale()
        {
            // Difficulty below 1 is raised to 1, so the scale is never below the multiplier. A
            // difficulty of 2.66 gives about 3.40 × PriceMultiplier.
            return Mathf.Pow(Mathf.Max(1f, SoloDifficulty()), 1.25f) * PriceMultiplier;
        }

        public int NextHeroPrice()
        {
            // base × growth^bought × (difficulty^1.25) × multiplier.
            float price = PriceBase * Mathf.Pow(PriceGrowth, Bought) * PriceScale();
            // With the default settings, Bought = 2 and a scale of 1, the price is 250·1.96 = 490.
            // The result is never below 1.
            return Mathf.Max(1, Mathf.RoundToInt(price));
        }

        /// <summary>Cost to revive fallen heroes.</summary>
        public int RevivePrice()
        {
            // Bought is not used here. With the default settings and a scale of 1, the price is
            // 250·0.4 = 100.
            return Mathf.Max(1, Mathf.RoundToInt(PriceBase * PriceScale() * ReviveFraction));
        }

        // ---------- serialization ----------
        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            // Outside the initial send, nothing is written while no bit is dirty. Otherwise the
            // full state is written.
            if (!initialState && syncVarDirtyBits == 0u) return false;
            writer.Write(Gold);
            writer.WritePackedUInt32((uint)Bought);
            writer.WritePackedUInt32((uint)ArmyLimit);
            writer.Write(PriceBase);
            writer.Write(PriceGrowth);
            writer.Write(PriceMultiplier);
            writer.Write(ReviveFraction);
            writer.Write(ItemMirror);
            writer.Write(DefeatSeconds);
            writer.Write(DefeatCanRevive);
            writer.Write(DefeatAutoRevive);
            writer.Write((byte)Teleporter);
            writer.Write(TeleCharge);
            writer.Write(TelePosition);
            writer.Write(TeleRadius);
            for (int i = 0; i < AbilityReadyAt.Length; i++) writer.Write(AbilityReadyAt[i]);
            writer.WritePackedUInt32((uint)roster.Count);
            foreach (RosterEntry r in roster)
            {
                writer.WritePackedUInt32((uint)r.id);
                writer.Write(r.masterId);
                // Sent with 1 added, so that -1 (no survivor) is sent as 0.
                writer.WritePackedUInt32((uint)(r.survivorIndex + 1));
                writer.WritePackedUInt32((uint)r.joinOrder);
                writer.Write(r.stance);
                writer.Write(r.autoMask);
                writer.Write(r.orderKind);
                writer.Write(r.queued);
                writer.Write(r.orderPoint);
                writer.Write(r.cd0); writer.Write(r.cd1); writer.Write(r.cd2);
            }
            writer.WritePackedUInt32((uint)spareEquipment.Count);
            // Sent with 1 added, so that negative index values fit the unsigned encoding.
            // OnDeserialize takes the 1 back off.
            foreach (RoR2.EquipmentIndex e in spareEquipment) writer.WritePackedUInt32((uint)e + 1u);
            return true;
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            // Reads every field without any condition, in exactly the order OnSerialize writes
            // them. A field added to one method must go in the same position in the other.
            Gold = reader.ReadUInt32();
            Bought = (int)reader.ReadPackedUInt32();
            ArmyLimit = (int)reader.ReadPackedUInt32();
            PriceBase = reader.ReadSingle();
            PriceGrowth = reader.ReadSingle();
            PriceMultiplier = reader.ReadSingle();
            ReviveFraction = reader.ReadSingle();
            ItemMirror = reader.ReadBoolean();
            DefeatSeconds = reader.ReadSingle();
            DefeatCanRevive = reader.ReadBoolean();
            DefeatAutoRevive = reader.ReadBoolean();
            Teleporter = (TeleState)reader.ReadByte();
            TeleCharge = reader.ReadSingle();
            TelePosition = reader.ReadVector3();
            TeleRadius = reader.ReadSingle();
            for (int i = 0; i < AbilityReadyAt.Length; i++) AbilityReadyAt[i] = reader.ReadSingle();
            int n = (int)reader.ReadPackedUInt32();
            roster.Clear();
            for (int i = 0; i < n; i++)
            {
                roster.Add(new RosterEntry
                {
                    id = (int)reader.ReadPackedUInt32(),
                    masterId = reader.ReadNetworkId(),
                    survivorIndex = (int)reader.ReadPackedUInt32() - 1,
                    joinOrder = (int)reader.ReadPackedUInt32(),
                    stance = reader.ReadByte(),
                    autoMask = reader.ReadByte(),
                    orderKind = reader.ReadByte(),
                    queued = reader.ReadByte(),
                    orderPoint = reader.ReadVector3(),
                    cd0 = reader.ReadByte(),
                    cd1 = reader.ReadByte(),
                    cd2 = reader.ReadByte(),
                });
            }
            int eq = (int)reader.ReadPackedUInt32();
            spareEquipment.Clear();
            for (int i = 0; i < eq; i++) spareEquipment.Add((RoR2.EquipmentIndex)((int)reader.ReadPackedUInt32() - 1));
            // The Hero list is rebuilt on the next read of Heroes, not here.
            clientHeroesDirty = true;
        }

        /// <summary>Rebuild visible heroes on clients from replicated roster (same Id merge rules as server).</summary>
        private void RebuildClientHeroes()
        {
            if (!clientHeroesDirty) return;
            clientHeroesDirty = false;

            // Existing Hero objects are reused by Id, so anything holding a reference keeps the
            // same object across updates. Heroes missing from the new roster are dropped.
            Dictionary<int, Hero> byId = new Dictionary<int, Hero>();
            foreach (Hero old in clientHeroes) byId[old.Id] = old;
            clientHeroes.Clear();
            foreach (RosterEntry e in roster)
            {
                if (!byId.TryGetValue(e.id, out Hero h))
                {
                    h = new Hero { Id = e.id };
                }

                h.MasterId = e.masterId;
                h.JoinOrder = e.joinOrder;
                h.NetStance = e.stance;
                h.NetAutoMask = e.autoMask;
                h.NetOrderKind = e.orderKind;
                h.NetQueued = e.queued;
                h.NetOrderPoint = e.orderPoint;
                h.NetSkillCd[0] = e.cd0; h.NetSkillCd[1] = e.cd1; h.NetSkillCd[2] = e.cd2;
                // An index of -1 gives no survivor. BodyIndex is only updated when the prefab has
                // a CharacterBody, and otherwise keeps its earlier value.
                h.Survivor = e.survivorIndex >= 0 ? SurvivorCatalog.GetSurvivorDef((SurvivorIndex)e.survivorIndex) : null;
                if (h.Survivor && h.Survivor.bodyPrefab)
                {
                    CharacterBody b = h.Survivor.bodyPrefab.GetComponent<CharacterBody>();
                    if (b) h.BodyIndex = b.bodyIndex;
                }

                clientHeroes.Add(h);
            }
        }
    }
}
