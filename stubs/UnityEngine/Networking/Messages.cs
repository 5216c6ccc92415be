// Stand-in for Unity (UnityEngine.Networking, UNet): messages, message ids, attributes and sync lists.
using System;
using System.Collections.ObjectModel;

namespace UnityEngine.Networking {
    public abstract partial class MessageBase {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public partial class EmptyMessage : MessageBase { }

    public partial class StringMessage : MessageBase {
        public string value;

        public StringMessage() { }
        public StringMessage(string v) { value = v; }

        public override void Serialize(NetworkWriter writer) => writer.Write(value);
        public override void Deserialize(NetworkReader reader) => value = reader.ReadString();
    }

    public partial class IntegerMessage : MessageBase {
        public int value;

        public IntegerMessage() { }
        public IntegerMessage(int v) { value = v; }

        public override void Serialize(NetworkWriter writer) => writer.WritePackedUInt32((uint)value);
        public override void Deserialize(NetworkReader reader) => value = (int)reader.ReadPackedUInt32();
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public partial class NetworkMessage {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;
        public int channelId;

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new() {
            var msg = new TMsg();
            msg.Deserialize(reader);
            return msg;
        }

        public void ReadMessage<TMsg>(TMsg msg) where TMsg : MessageBase {
            msg.Deserialize(reader);
        }
    }

    public partial class MsgType {
        public const short ObjectDestroy = 1;
        public const short Rpc = 2;
        public const short ObjectSpawn = 3;
        public const short Owner = 4;
        public const short Command = 5;
        public const short SyncEvent = 7;
        public const short UpdateVars = 8;
        public const short SyncList = 9;
        public const short Connect = 32;
        public const short Disconnect = 33;
        public const short Error = 34;
        public const short Ready = 35;
        public const short NotReady = 36;
        public const short AddPlayer = 37;
        public const short RemovePlayer = 38;
        public const short Highest = 47;
    }

    public partial class QosType { }

    public static partial class Channels {
        public const int DefaultReliable = 0;
        public const int DefaultUnreliable = 1;
    }

    public static partial class NetworkCRC {
        public static bool scriptCRCCheck;

        public static void RegisterBehaviour(string name, int channel) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public partial class SyncVarAttribute : Attribute {
        public string hook;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public partial class ServerAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public partial class ServerCallbackAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public partial class ClientAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public partial class ClientCallbackAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public partial class ClientRpcAttribute : Attribute {
        public int channel;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public partial class TargetRpcAttribute : Attribute {
        public int channel;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public partial class CommandAttribute : Attribute {
        public int channel;
    }

    [AttributeUsage(AttributeTargets.Event)]
    public partial class SyncEventAttribute : Attribute {
        public int channel;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class NetworkSettingsAttribute : Attribute {
        public int channel;
        public float sendInterval = 0.1f;
    }

    // A sync list holds its items; on the host there is nothing to send.
    public abstract partial class SyncList<T> : Collection<T> {
        public enum Operation {
            OP_ADD,
            OP_CLEAR,
            OP_INSERT,
            OP_REMOVE,
            OP_REMOVEAT,
            OP_SET,
            OP_DIRTY
        }

        public delegate void SyncListChanged(Operation op, int itemIndex);

        public SyncListChanged Callback;
        private NetworkBehaviour behaviour;
        private int cmdHash;

        public void InitializeBehaviour(NetworkBehaviour beh, int cmdHash) {
            behaviour = beh;
            this.cmdHash = cmdHash;
        }

        public void Dirty(int index) => Callback?.Invoke(Operation.OP_DIRTY, index);

        protected abstract void SerializeItem(NetworkWriter writer, T item);
        protected abstract T DeserializeItem(NetworkReader reader);

        protected override void InsertItem(int index, T item) {
            base.InsertItem(index, item);
            Callback?.Invoke(index == Count - 1 ? Operation.OP_ADD : Operation.OP_INSERT, index);
        }

        protected override void SetItem(int index, T item) {
            base.SetItem(index, item);
            Callback?.Invoke(Operation.OP_SET, index);
        }

        protected override void RemoveItem(int index) {
            base.RemoveItem(index);
            Callback?.Invoke(Operation.OP_REMOVEAT, index);
        }

        protected override void ClearItems() {
            base.ClearItems();
            Callback?.Invoke(Operation.OP_CLEAR, 0);
        }
    }

    public partial class SyncListInt : SyncList<int> {
        protected override void SerializeItem(NetworkWriter writer, int item) => writer.WritePackedUInt32((uint)item);
        protected override int DeserializeItem(NetworkReader reader) => (int)reader.ReadPackedUInt32();
    }

    public partial class SyncListUInt : SyncList<uint> {
        protected override void SerializeItem(NetworkWriter writer, uint item) => writer.WritePackedUInt32(item);
        protected override uint DeserializeItem(NetworkReader reader) => reader.ReadPackedUInt32();
    }

    public partial class SyncListFloat : SyncList<float> {
        protected override void SerializeItem(NetworkWriter writer, float item) => writer.Write(item);
        protected override float DeserializeItem(NetworkReader reader) => reader.ReadSingle();
    }

    public partial class SyncListBool : SyncList<bool> {
        protected override void SerializeItem(NetworkWriter writer, bool item) => writer.Write(item);
        protected override bool DeserializeItem(NetworkReader reader) => reader.ReadBoolean();
    }

    public partial class SyncListString : SyncList<string> {
        protected override void SerializeItem(NetworkWriter writer, string item) => writer.Write(item);
        protected override string DeserializeItem(NetworkReader reader) => reader.ReadString();
    }

    public partial class SyncListStruct<T> : SyncList<T> where T : struct {
        protected override void SerializeItem(NetworkWriter writer, T item) { }
        protected override T DeserializeItem(NetworkReader reader) => default;
    }
}
