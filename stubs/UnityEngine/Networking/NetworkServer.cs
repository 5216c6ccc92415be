// Stand-in for Unity (UnityEngine.Networking, UNet): the server, the local client and the client scene of a host.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace UnityEngine.Networking {
    public partial class NetworkServer {
        // The stand-in game is always its own host; the game's `host` may set these.
        public static bool active { get; set; } = true;
        public static bool dontListen { get; set; } = true;
        public static bool localClientActive => active && NetworkClient.active;
        public static int listenPort { get; set; }

        private static readonly Dictionary<short, NetworkMessageDelegate> s_Handlers = new Dictionary<short, NetworkMessageDelegate>();
        public static Dictionary<short, NetworkMessageDelegate> handlers => s_Handlers;

        public static NetworkConnection localConnection => NetworkClient.Local.serverSide;

        public static ReadOnlyCollection<NetworkConnection> connections =>
            new ReadOnlyCollection<NetworkConnection>(new List<NetworkConnection> { localConnection });

        public static List<NetworkConnection> localConnections => new List<NetworkConnection> { localConnection };

        public static Dictionary<NetworkInstanceId, NetworkIdentity> objects => NetworkIdentity.Spawned;

        public static bool Listen(int serverPort) {
            listenPort = serverPort;
            active = true;
            return true;
        }

        public static void Shutdown() {
            active = false;
        }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => s_Handlers[msgType] = handler;
        public static void UnregisterHandler(short msgType) => s_Handlers.Remove(msgType);
        public static void ClearHandlers() => s_Handlers.Clear();

        public static bool SendToAll(short msgType, MessageBase msg) => SendByChannelToAll(msgType, msg, Channels.DefaultReliable);

        public static bool SendByChannelToAll(short msgType, MessageBase msg, int channelId) {
            bool ok = true;
            foreach (NetworkConnection conn in connections) ok &= conn.SendByChannel(msgType, msg, channelId);
            return ok;
        }

        public static bool SendUnreliableToAll(short msgType, MessageBase msg) => SendByChannelToAll(msgType, msg, Channels.DefaultUnreliable);

        public static bool SendToReady(GameObject contextObj, short msgType, MessageBase msg) => SendToAll(msgType, msg);

        public static void SendToClient(int connectionId, short msgType, MessageBase msg) {
            foreach (NetworkConnection conn in connections)
                if (conn.connectionId == connectionId) conn.Send(msgType, msg);
        }

        public static void SendToClientOfPlayer(GameObject player, short msgType, MessageBase msg) {
            NetworkIdentity identity = player ? player.GetComponent<NetworkIdentity>() : null;
            NetworkConnection conn = identity ? identity.connectionToClient : null;
            conn?.Send(msgType, msg);
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkIdentity.Find(netId);

        public static void Spawn(GameObject obj) {
            if (!obj) return;
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (!identity) {
                Debug.LogError("SpawnObject " + obj.name + " has no NetworkIdentity. Please add a NetworkIdentity to " + obj.name);
                return;
            }
            identity.OnSpawn();
        }

        public static void Spawn(GameObject obj, NetworkHash128 assetId) {
            NetworkIdentity identity = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (identity) identity.SetAssetId(assetId);
            Spawn(obj);
        }

        public static bool SpawnWithClientAuthority(GameObject obj, NetworkConnection conn) {
            Spawn(obj);
            NetworkIdentity identity = obj ? obj.GetComponent<NetworkIdentity>() : null;
            return identity && identity.AssignClientAuthority(conn);
        }

        public static bool SpawnWithClientAuthority(GameObject obj, GameObject player) {
            NetworkIdentity owner = player ? player.GetComponent<NetworkIdentity>() : null;
            return SpawnWithClientAuthority(obj, owner ? owner.connectionToClient : localConnection);
        }

        public static bool SpawnObjects() {
            foreach (NetworkIdentity identity in Object.FindObjectsOfType<NetworkIdentity>())
                if (!identity.isSpawned) identity.OnSpawn();
            return true;
        }

        public static void UnSpawn(GameObject obj) {
            NetworkIdentity identity = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (identity) identity.OnUnspawn();
        }

        public static void Destroy(GameObject obj) {
            if (!obj) return;
            UnSpawn(obj);
            Object.Destroy(obj);
        }

        public static bool AddPlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId) {
            NetworkIdentity identity = player ? player.GetComponent<NetworkIdentity>() : null;
            if (!identity || conn == null) return false;
            identity.SetPlayerOwner(conn, playerControllerId);
            conn.playerControllers.RemoveAll(p => p.playerControllerId == playerControllerId);
            conn.playerControllers.Add(new PlayerController(player, playerControllerId));
            if (conn == localConnection) {
                ClientScene.localPlayers.RemoveAll(p => p.playerControllerId == playerControllerId);
                ClientScene.localPlayers.Add(new PlayerController(player, playerControllerId));
            }
            if (!identity.isSpawned) identity.OnSpawn();
            identity.StartLocalPlayer();
            return true;
        }

        public static bool ReplacePlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId) =>
            AddPlayerForConnection(conn, player, playerControllerId);

        public static void SetClientReady(NetworkConnection conn) {
            if (conn != null) conn.isReady = true;
        }

        public static void SetClientNotReady(NetworkConnection conn) {
            if (conn != null) conn.isReady = false;
        }

        public static void SetAllClientsNotReady() {
            foreach (NetworkConnection conn in connections) conn.isReady = false;
        }

        public static void DestroyPlayersForConnection(NetworkConnection conn) {
            if (conn == null) return;
            foreach (PlayerController player in conn.playerControllers.ToArray())
                if (player.gameObject) Destroy(player.gameObject);
            conn.playerControllers.Clear();
        }
    }

    public partial class NetworkClient {
        private static readonly List<NetworkClient> s_Clients = new List<NetworkClient>();
        private static NetworkClient s_Local;

        // The host's own client: its connection leads to the server; serverSide is the server's connection to it.
        internal static NetworkClient Local {
            get {
                if (s_Local == null) {
                    s_Local = new NetworkClient();
                    s_Local.m_Connection = new NetworkConnection(0, true, s_Local);
                    s_Local.serverSide = new NetworkConnection(0, false, s_Local);
                    s_Clients.Add(s_Local);
                }
                return s_Local;
            }
        }

        public static bool active { get; set; } = true;

        public static List<NetworkClient> allClients {
            get {
                _ = Local;
                return s_Clients;
            }
        }

        private NetworkConnection m_Connection;
        internal NetworkConnection serverSide;
        private readonly Dictionary<short, NetworkMessageDelegate> m_Handlers = new Dictionary<short, NetworkMessageDelegate>();

        public NetworkConnection connection => m_Connection;
        public Dictionary<short, NetworkMessageDelegate> handlers => m_Handlers;
        public bool isConnected => m_Connection != null && m_Connection.isConnected;
        public string serverIp => "localhost";
        public int serverPort => NetworkServer.listenPort;

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => m_Handlers[msgType] = handler;
        public void UnregisterHandler(short msgType) => m_Handlers.Remove(msgType);

        public bool Send(short msgType, MessageBase msg) => m_Connection != null && m_Connection.Send(msgType, msg);
        public bool SendUnreliable(short msgType, MessageBase msg) => m_Connection != null && m_Connection.SendUnreliable(msgType, msg);
        public bool SendByChannel(short msgType, MessageBase msg, int channelId) =>
            m_Connection != null && m_Connection.SendByChannel(msgType, msg, channelId);
        public bool SendWriter(NetworkWriter writer, int channelId) => m_Connection != null && m_Connection.SendWriter(writer, channelId);

        public static void ShutdownAll() {
            active = false;
        }
    }

    public partial class ClientScene {
        private static readonly List<PlayerController> s_LocalPlayers = new List<PlayerController>();
        private static readonly Dictionary<NetworkHash128, GameObject> s_Prefabs = new Dictionary<NetworkHash128, GameObject>();

        public static List<PlayerController> localPlayers => s_LocalPlayers;
        public static bool ready => NetworkClient.active && readyConnection != null && readyConnection.isReady;
        public static NetworkConnection readyConnection => NetworkClient.active ? NetworkClient.Local.connection : null;
        public static Dictionary<NetworkInstanceId, NetworkIdentity> objects => NetworkIdentity.Spawned;
        public static Dictionary<NetworkHash128, GameObject> prefabs => s_Prefabs;

        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkIdentity.Find(netId);

        public static bool Ready(NetworkConnection conn) {
            if (conn == null) return false;
            conn.isReady = true;
            return true;
        }

        public static bool AddPlayer(short playerControllerId) => AddPlayer(readyConnection, playerControllerId);
        public static bool AddPlayer(NetworkConnection readyConn, short playerControllerId) => readyConn != null;
        public static bool AddPlayer(NetworkConnection readyConn, short playerControllerId, MessageBase extraMessage) => readyConn != null;

        public static void RegisterPrefab(GameObject prefab) {
            NetworkIdentity identity = prefab ? prefab.GetComponent<NetworkIdentity>() : null;
            if (identity) s_Prefabs[identity.assetId] = prefab;
        }

        public static void RegisterPrefab(GameObject prefab, NetworkHash128 newAssetId) {
            if (prefab) s_Prefabs[newAssetId] = prefab;
        }

        public static void UnregisterPrefab(GameObject prefab) {
            NetworkIdentity identity = prefab ? prefab.GetComponent<NetworkIdentity>() : null;
            if (identity) s_Prefabs.Remove(identity.assetId);
        }
    }
}
