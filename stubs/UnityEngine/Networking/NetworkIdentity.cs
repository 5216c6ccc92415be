// Stand-in for Unity (UnityEngine.Networking, UNet): the network identity of an object (net id, asset id, owner).
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace UnityEngine.Networking {
    public partial class NetworkIdentity : MonoBehaviour {
        private static uint s_NextNetId = 1;
        internal static readonly Dictionary<NetworkInstanceId, NetworkIdentity> Spawned = new Dictionary<NetworkInstanceId, NetworkIdentity>();

        private NetworkHash128 m_AssetId;
        private NetworkSceneId m_SceneId;
        private bool m_ServerOnly;
        private bool m_LocalPlayerAuthority;

        // A net id belongs to the component it was given to: a clone (which copies the fields) gets its own.
        private NetworkInstanceId m_NetId;
        private NetworkIdentity m_NetIdOwner;
        private bool m_IsSpawned;
        private bool m_IsLocalPlayer;
        private short m_PlayerControllerId = -1;
        private NetworkConnection m_ConnectionToClient;
        private NetworkConnection m_ClientAuthorityOwner;

        public NetworkInstanceId netId {
            get {
                if (m_NetIdOwner != this || m_NetId.IsEmpty()) {
                    m_NetId = new NetworkInstanceId(s_NextNetId++);
                    m_NetIdOwner = this;
                    Spawned[m_NetId] = this;
                }
                return m_NetId;
            }
        }

        public NetworkHash128 assetId => m_AssetId;
        public NetworkSceneId sceneId => m_SceneId;
        public bool isSpawned => m_IsSpawned && m_NetIdOwner == this;

        public bool serverOnly {
            get => m_ServerOnly;
            set => m_ServerOnly = value;
        }

        public bool localPlayerAuthority {
            get => m_LocalPlayerAuthority;
            set => m_LocalPlayerAuthority = value;
        }

        public bool isServer => NetworkServer.active;
        public bool isClient => NetworkClient.active;
        public bool hasAuthority => NetworkServer.active || (m_LocalPlayerAuthority && m_IsLocalPlayer);

        public bool isLocalPlayer {
            get => m_IsLocalPlayer;
            set => m_IsLocalPlayer = value;
        }

        public short playerControllerId => m_PlayerControllerId;

        // The server's connection to the client that owns this object. The host's only client is the local one, so
        // an object nobody was given to answers the local connection while the server runs.
        public NetworkConnection connectionToClient {
            get => m_ConnectionToClient ?? (NetworkServer.active ? NetworkServer.localConnection : null);
            set => m_ConnectionToClient = value;
        }

        public NetworkConnection connectionToServer =>
            m_IsLocalPlayer || m_LocalPlayerAuthority ? ClientScene.readyConnection : null;

        public NetworkConnection clientAuthorityOwner => m_ClientAuthorityOwner;

        public ReadOnlyCollection<NetworkConnection> observers => NetworkServer.connections;

        public static GameObject Find(NetworkInstanceId id) {
            if (id.IsEmpty()) return null;
            if (!Spawned.TryGetValue(id, out NetworkIdentity identity)) return null;
            if (!identity) {
                Spawned.Remove(id);
                return null;
            }
            return identity.gameObject;
        }

        internal void SetAssetId(NetworkHash128 id) => m_AssetId = id;

        internal void SetPlayerOwner(NetworkConnection conn, short controllerId) {
            m_ConnectionToClient = conn;
            m_PlayerControllerId = controllerId;
            m_IsLocalPlayer = conn == NetworkServer.localConnection;
        }

        public bool AssignClientAuthority(NetworkConnection conn) {
            if (conn == null) return false;
            m_ClientAuthorityOwner = conn;
            conn.clientOwnedObjects.Add(netId);
            return true;
        }

        public bool RemoveClientAuthority(NetworkConnection conn) {
            if (m_ClientAuthorityOwner != conn) return false;
            conn?.clientOwnedObjects.Remove(netId);
            m_ClientAuthorityOwner = null;
            return true;
        }

        public void RebuildObservers(bool initialize) { }

        public void ForceSceneId(int newSceneId) => m_SceneId = new NetworkSceneId((uint)newSceneId);

        private NetworkBehaviour[] Behaviours => GetComponents<NetworkBehaviour>();

        internal void OnSpawn() {
            _ = netId;
            if (m_IsSpawned) return;
            m_IsSpawned = true;
            foreach (NetworkBehaviour b in Behaviours)
                if (b) b.OnStartServer();
            if (NetworkClient.active) {
                foreach (NetworkBehaviour b in Behaviours)
                    if (b) b.OnStartClient();
                if (hasAuthority)
                    foreach (NetworkBehaviour b in Behaviours)
                        if (b) b.OnStartAuthority();
            }
        }

        internal void StartLocalPlayer() {
            if (!m_IsLocalPlayer) return;
            foreach (NetworkBehaviour b in Behaviours)
                if (b) b.OnStartLocalPlayer();
        }

        internal void OnUnspawn() {
            if (!m_IsSpawned) return;
            m_IsSpawned = false;
            foreach (NetworkBehaviour b in Behaviours)
                if (b) b.OnNetworkDestroy();
        }

        private void OnDestroy() {
            if (m_NetIdOwner == this && !m_NetId.IsEmpty() && Spawned.TryGetValue(m_NetId, out NetworkIdentity known) && ReferenceEquals(known, this))
                Spawned.Remove(m_NetId);
        }
    }
}
