// Stand-in for Unity (UnityEngine.Networking, UNet): the server, the local client and the client scene of a host.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace UnityEngine.Networking {
    public partial class NetworkServer {
        // The stand-in game is always its own host; the game's `host` may set these.
        public static bool active { get; set; } = true;

        private static readonly Dictionary<short, NetworkMessageDelegate> s_Handlers = new Dictionary<short, NetworkMessageDelegate>();
        public static Dictionary<short, NetworkMessageDelegate> handlers => s_Handlers;

        public static NetworkConnection localConnection => NetworkClient.Local.serverSide;

        /// <summary>
        /// Any id is accepted and replaces an existing handler, whereas UNet refuses to replace
        /// handlers for ids in its internal system range.
        /// </summary>
        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => s_Handlers[msgType] = handler;

        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkIdentity.Find(netId);

        public static void Spawn(GameObject obj) {
            if (!obj) return;
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (!identity) {
                Debug.LogError("SpawnObject " + obj.name + " has no NetworkIdentity. Please add a NetworkIdentity to " + obj.name);
                return;
            }
            // Only the local start callbacks run, and no spawn message goes out. Unlike UNet,
            // there is no check that the server is active.
            identity.OnSpawn();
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

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => m_Handlers[msgType] = handler;
    }

    public partial class ClientScene {
        public static NetworkConnection readyConnection => NetworkClient.active ? NetworkClient.Local.connection : null;
    }
}
