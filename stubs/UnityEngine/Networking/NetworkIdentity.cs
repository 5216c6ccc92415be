// Stand-in for Unity (UnityEngine.Networking, UNet): the network identity of an object (net id, asset id, owner).
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace UnityEngine.Networking {
    public partial class NetworkIdentity : MonoBehaviour {
        private static uint s_NextNetId = 1;
        internal static readonly Dictionary<NetworkInstanceId, NetworkIdentity> Spawned = new Dictionary<NetworkInstanceId, NetworkIdentity>();

        private NetworkHash128 m_AssetId;
        private bool m_LocalPlayerAuthority;

        // A net id belongs to the component it was given to: a clone (which copies the fields) gets its own.
        private NetworkInstanceId m_NetId;
        private NetworkIdentity m_NetIdOwner;
        private bool m_IsSpawned;
        private bool m_IsLocalPlayer;
        private NetworkConnection m_ConnectionToClient;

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

        public bool hasAuthority => NetworkServer.active || (m_LocalPlayerAuthority && m_IsLocalPlayer);

        // The server's connection to the client that owns this object. The host's only client is the local one, so
        // an object nobody was given to answers the local connection while the server runs.
        public NetworkConnection connectionToClient {
            get => m_ConnectionToClient ?? (NetworkServer.active ? NetworkServer.localConnection : null);
            set => m_ConnectionToClient = value;
        }

        public static GameObject Find(NetworkInstanceId id) {
            if (id.IsEmpty()) return null;
            if (!Spawned.TryGetValue(id, out NetworkIdentity identity)) return null;
            if (!identity) {
                Spawned.Remove(id);
                return null;
            }
            return identity.gameObject;
        }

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

        private void OnDestroy() {
            if (m_NetIdOwner == this && !m_NetId.IsEmpty() && Spawned.TryGetValue(m_NetId, out NetworkIdentity known) && ReferenceEquals(known, this))
                Spawned.Remove(m_NetId);
        }
    }
}
