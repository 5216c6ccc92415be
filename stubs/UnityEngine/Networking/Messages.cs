// Stand-in for Unity (UnityEngine.Networking, UNet): messages, message ids and attributes.
using System;
using System.Collections.ObjectModel;

namespace UnityEngine.Networking {
    public abstract partial class MessageBase {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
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
    }

    public static partial class Channels {
        public const int DefaultReliable = 0;
    }

    public static partial class NetworkCRC {
        /// <summary>
        /// This stub records nothing, while UNet keeps the name and channel for its script CRC
        /// check.
        /// </summary>
        public static void RegisterBehaviour(string name, int channel) { }
    }
}
