// Stand-in for Unity (UnityEngine.Networking, UNet): connections of the host's server and its local client.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking {
    // The game is host and local client at once: a message sent on the client's connection reaches the server's
    // handlers (with the server's connection to that client), and one sent on the server's connection reaches the
    // local client's handlers. Delivery is immediate.
    public partial class NetworkConnection {
        public int hostId = -1;
        public int connectionId;
        public bool isReady = true;
        public float lastMessageTime;

        internal bool toServer;
        internal NetworkClient client;

        public bool isConnected { get; internal set; } = true;

        public NetworkConnection() { }

        internal NetworkConnection(int connectionId, bool toServer, NetworkClient client) {
            this.connectionId = connectionId;
            this.toServer = toServer;
            this.client = client;
            hostId = toServer ? -1 : 0;
        }

        public virtual bool Send(short msgType, MessageBase msg) => SendByChannel(msgType, msg, Channels.DefaultReliable);

        public virtual bool SendByChannel(short msgType, MessageBase msg, int channelId) {
            var writer = new NetworkWriter();
            msg?.Serialize(writer);
            return Deliver(msgType, writer.ToArray(), channelId);
        }

        internal bool Deliver(short msgType, byte[] body, int channelId) {
            if (!isConnected) return false;
            Dictionary<short, NetworkMessageDelegate> handlers;
            NetworkConnection from;
            if (toServer) {
                if (!NetworkServer.active) return false;
                handlers = NetworkServer.handlers;
                from = NetworkServer.localConnection;
            } else {
                if (!NetworkClient.active || client == null) return false;
                handlers = client.handlers;
                from = client.connection;
            }
            if (!handlers.TryGetValue(msgType, out NetworkMessageDelegate handler) || handler == null) {
                Debug.LogWarning($"Unknown message ID {msgType} connId:{from?.connectionId}");
                return false;
            }
            var netMsg = new NetworkMessage {
                msgType = msgType,
                conn = from,
                reader = new NetworkReader(body),
                channelId = channelId,
            };
            from.lastMessageTime = Time.realtimeSinceStartup;
            try {
                handler(netMsg);
            } catch (Exception e) {
                Debug.LogError($"Message handler for id {msgType} failed: {e}");
            }
            return true;
        }

        public override string ToString() =>
            $"hostId: {hostId} connectionId: {connectionId} isReady: {isReady} channel count: 2";
    }
}
