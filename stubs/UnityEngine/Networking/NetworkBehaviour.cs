// Stand-in for Unity (UnityEngine.Networking, UNet): networked behaviours, their sync vars, RPCs and commands.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking {
    public partial class NetworkBehaviour : MonoBehaviour {
        public delegate void CmdDelegate(NetworkBehaviour obj, NetworkReader reader);

        private struct Invoker {
            public Type invokeClass;
            public CmdDelegate invokeFunction;
        }

        private static readonly Dictionary<int, Invoker> s_Rpcs = new Dictionary<int, Invoker>();
        private static readonly Dictionary<int, Invoker> s_Commands = new Dictionary<int, Invoker>();
        private static readonly Dictionary<int, Invoker> s_Events = new Dictionary<int, Invoker>();
        private static readonly Dictionary<int, Invoker> s_SyncLists = new Dictionary<int, Invoker>();

        private uint m_SyncVarDirtyBits;
        private float m_LastSendTime;

        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();

        public bool localPlayerAuthority {
            get {
                NetworkIdentity id = netIdentity;
                return id && id.localPlayerAuthority;
            }
        }

        public bool isServer => NetworkServer.active;
        public bool isClient => NetworkClient.active;

        public bool isLocalPlayer {
            get {
                NetworkIdentity id = netIdentity;
                return id && id.isLocalPlayer;
            }
        }

        public bool hasAuthority {
            get {
                NetworkIdentity id = netIdentity;
                return id ? id.hasAuthority : NetworkServer.active;
            }
        }

        public NetworkInstanceId netId {
            get {
                NetworkIdentity id = netIdentity;
                return id ? id.netId : NetworkInstanceId.Invalid;
            }
        }

        public short playerControllerId {
            get {
                NetworkIdentity id = netIdentity;
                return id ? id.playerControllerId : (short)-1;
            }
        }

        public NetworkConnection connectionToServer {
            get {
                NetworkIdentity id = netIdentity;
                return id ? id.connectionToServer : ClientScene.readyConnection;
            }
        }

        public NetworkConnection connectionToClient {
            get {
                NetworkIdentity id = netIdentity;
                return id ? id.connectionToClient : (NetworkServer.active ? NetworkServer.localConnection : null);
            }
        }

        public uint syncVarDirtyBits {
            get => m_SyncVarDirtyBits;
            protected set => m_SyncVarDirtyBits = value;
        }

        protected bool syncVarHookGuard { get; set; }

        public void SetDirtyBit(uint dirtyBit) => m_SyncVarDirtyBits |= dirtyBit;

        public void ClearAllDirtyBits() {
            m_LastSendTime = Time.time;
            m_SyncVarDirtyBits = 0u;
        }

        protected void SetSyncVar<T>(T value, ref T fieldValue, uint dirtyBit) {
            if (EqualityComparer<T>.Default.Equals(value, fieldValue)) return;
            SetDirtyBit(dirtyBit);
            fieldValue = value;
        }

        protected void SetSyncVarGameObject(GameObject newGameObject, ref GameObject gameObjectField, uint dirtyBit, ref NetworkInstanceId netIdField) {
            if (syncVarHookGuard) return;
            NetworkInstanceId newId = NetworkInstanceId.Invalid;
            if (newGameObject) {
                NetworkIdentity identity = newGameObject.GetComponent<NetworkIdentity>();
                if (identity) newId = identity.netId;
            }
            if (newId != netIdField || !ReferenceEquals(newGameObject, gameObjectField)) {
                SetDirtyBit(dirtyBit);
                gameObjectField = newGameObject;
                netIdField = newId;
            }
        }

        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) {
            if (!initialState) writer.WritePackedUInt32(0);
            return false;
        }

        public virtual void OnDeserialize(NetworkReader reader, bool initialState) {
            if (!initialState) reader.ReadPackedUInt32();
        }

        public virtual void PreStartClient() { }
        public virtual void OnNetworkDestroy() { }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStartLocalPlayer() { }
        public virtual void OnStartAuthority() { }
        public virtual void OnStopAuthority() { }
        public virtual bool OnRebuildObservers(HashSet<NetworkConnection> observers, bool initialize) => false;
        public virtual void OnSetLocalVisibility(bool vis) { }
        public virtual bool OnCheckObserver(NetworkConnection conn) => true;
        public virtual int GetNetworkChannel() => Channels.DefaultReliable;
        public virtual float GetNetworkSendInterval() => 0.1f;

        public static void RegisterRpcDelegate(Type invokeClass, int cmdHash, CmdDelegate func) =>
            s_Rpcs[cmdHash] = new Invoker { invokeClass = invokeClass, invokeFunction = func };

        public static void RegisterCommandDelegate(Type invokeClass, int cmdHash, CmdDelegate func) =>
            s_Commands[cmdHash] = new Invoker { invokeClass = invokeClass, invokeFunction = func };

        public static void RegisterEventDelegate(Type invokeClass, int cmdHash, CmdDelegate func) =>
            s_Events[cmdHash] = new Invoker { invokeClass = invokeClass, invokeFunction = func };

        public static void RegisterSyncListDelegate(Type invokeClass, int cmdHash, CmdDelegate func) =>
            s_SyncLists[cmdHash] = new Invoker { invokeClass = invokeClass, invokeFunction = func };

        // The weaver-style writer holds a 2-byte length, a 2-byte message id, the packed hash, the target's net id,
        // then the arguments; the registered delegate for that hash reads the arguments on the target.
        protected void SendRPCInternal(NetworkWriter writer, int channelId, string rpcName) {
            if (!NetworkServer.active) {
                Debug.LogWarning("ClientRpc call on un-spawned object or on a client: " + rpcName);
                return;
            }
            if (!NetworkClient.active) return;
            Dispatch(s_Rpcs, writer, rpcName);
        }

        protected void SendTargetRPCInternal(NetworkConnection conn, NetworkWriter writer, int channelId, string rpcName) {
            if (!NetworkServer.active) {
                Debug.LogWarning("TargetRpc call on a client: " + rpcName);
                return;
            }
            if (conn == null || conn != NetworkServer.localConnection || !NetworkClient.active) return;
            Dispatch(s_Rpcs, writer, rpcName);
        }

        protected void SendCommandInternal(NetworkWriter writer, int channelId, string cmdName) {
            if (!NetworkServer.active) {
                Debug.LogWarning("Command " + cmdName + " sent with no server.");
                return;
            }
            Dispatch(s_Commands, writer, cmdName);
        }

        protected void SendEventInternal(NetworkWriter writer, int channelId, string eventName) {
            if (!NetworkServer.active) return;
            Dispatch(s_Events, writer, eventName);
        }

        public virtual bool InvokeRPC(int cmdHash, NetworkReader reader) => Invoke(s_Rpcs, cmdHash, reader);
        public virtual bool InvokeCommand(int cmdHash, NetworkReader reader) => Invoke(s_Commands, cmdHash, reader);
        public virtual bool InvokeSyncEvent(int cmdHash, NetworkReader reader) => Invoke(s_Events, cmdHash, reader);
        public virtual bool InvokeSyncList(int cmdHash, NetworkReader reader) => Invoke(s_SyncLists, cmdHash, reader);

        private bool Invoke(Dictionary<int, Invoker> table, int cmdHash, NetworkReader reader) {
            if (!table.TryGetValue(cmdHash, out Invoker invoker) || !invoker.invokeClass.IsInstanceOfType(this)) return false;
            invoker.invokeFunction(this, reader);
            return true;
        }

        private void Dispatch(Dictionary<int, Invoker> table, NetworkWriter writer, string name) {
            var reader = new NetworkReader(writer.ToArray());
            reader.ReadUInt16();
            reader.ReadInt16();
            int hash = (int)reader.ReadPackedUInt32();
            NetworkInstanceId target = reader.ReadNetworkId();
            if (!table.TryGetValue(hash, out Invoker invoker)) {
                Debug.LogWarning($"Found no receiver for incoming [{name}] (hash {hash}).");
                return;
            }
            NetworkBehaviour receiver = null;
            GameObject go = NetworkIdentity.Find(target);
            if (go) {
                foreach (NetworkBehaviour b in go.GetComponents<NetworkBehaviour>())
                    if (b && invoker.invokeClass.IsInstanceOfType(b)) { receiver = b; break; }
            }
            if (!receiver && invoker.invokeClass.IsInstanceOfType(this)) receiver = this;
            if (!receiver) {
                Debug.LogWarning($"Found no object of type {invoker.invokeClass.Name} for incoming [{name}] (net id {target}).");
                return;
            }
            try {
                invoker.invokeFunction(receiver, reader);
            } catch (Exception e) {
                Debug.LogError($"[{name}] failed: {e}");
            }
        }
    }
}
