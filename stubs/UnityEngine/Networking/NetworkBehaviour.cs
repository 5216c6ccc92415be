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

        private uint m_SyncVarDirtyBits;

        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();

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

        public void SetDirtyBit(uint dirtyBit) => m_SyncVarDirtyBits |= dirtyBit;

        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) {
            if (!initialState) writer.WritePackedUInt32(0);
            return false;
        }

        public virtual void OnDeserialize(NetworkReader reader, bool initialState) {
            if (!initialState) reader.ReadPackedUInt32();
        }

        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStartAuthority() { }

        public static void RegisterRpcDelegate(Type invokeClass, int cmdHash, CmdDelegate func) =>
            s_Rpcs[cmdHash] = new Invoker { invokeClass = invokeClass, invokeFunction = func };

        // The weaver-style writer holds a 2-byte length, a 2-byte message id, the packed hash, the target's net id,
        // then the arguments; the registered delegate for that hash reads the arguments on the target.
        protected void SendRPCInternal(NetworkWriter writer, int channelId, string rpcName) {
            if (!NetworkServer.active) {
                Debug.LogWarning("ClientRpc call on un-spawned object or on a client: " + rpcName);
                return;
            }
            if (!NetworkClient.active) return;
            // UNet sends the call to the ready clients. This stub instead runs the registered
            // delegate at once in this process, and only when the local client is active.
            Dispatch(s_Rpcs, writer, rpcName);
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
