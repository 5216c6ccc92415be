// Stand-in for Unity (UnityEngine.Networking, UNet): the message reader over the bytes a NetworkWriter made.
using System;
using System.Buffers.Binary;
using System.Text;

namespace UnityEngine.Networking {
    public partial class NetworkReader {
        private readonly byte[] buffer;
        private int position;

        public NetworkReader() : this(new byte[0]) { }

        public NetworkReader(byte[] buffer) {
            this.buffer = buffer ?? new byte[0];
        }

        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }

        public int Position => position;
        public int Length => buffer.Length;

        public void SeekZero() {
            position = 0;
        }

        private ReadOnlySpan<byte> Take(int count) {
            if (count < 0 || position + count > buffer.Length)
                throw new IndexOutOfRangeException($"NetworkReader: reading {count} byte(s) at {position} is past the end ({buffer.Length}).");
            var span = new ReadOnlySpan<byte>(buffer, position, count);
            position += count;
            return span;
        }

        public byte ReadByte() => Take(1)[0];
        public sbyte ReadSByte() => (sbyte)Take(1)[0];
        public bool ReadBoolean() => Take(1)[0] != 0;
        public char ReadChar() => (char)BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public short ReadInt16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
        public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public long ReadInt64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
        public ulong ReadUInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public float ReadSingle() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        public double ReadDouble() => BinaryPrimitives.ReadDoubleLittleEndian(Take(8));

        public decimal ReadDecimal() => new decimal(new[] { ReadInt32(), ReadInt32(), ReadInt32(), ReadInt32() });

        public string ReadString() {
            uint n = ReadPackedUInt32();
            if (n == 0) return null;
            return Encoding.UTF8.GetString(Take((int)(n - 1)));
        }

        public byte[] ReadBytes(int count) => Take(count).ToArray();

        public byte[] ReadBytesAndSize() {
            uint n = ReadPackedUInt32();
            if (n == 0) return null;
            return ReadBytes((int)(n - 1));
        }

        public uint ReadPackedUInt32() {
            ulong value = ReadPackedUInt64();
            if (value > uint.MaxValue) throw new IndexOutOfRangeException("NetworkReader: packed value is too big for 32 bits.");
            return (uint)value;
        }

        public ulong ReadPackedUInt64() {
            ulong value = 0;
            for (int shift = 0; shift < 70; shift += 7) {
                byte b = ReadByte();
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return value;
            }
            throw new IndexOutOfRangeException("NetworkReader: bad packed value.");
        }

        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());
        public NetworkSceneId ReadSceneId() => new NetworkSceneId(ReadPackedUInt32());

        public NetworkHash128 ReadNetworkHash128() {
            var hash = new NetworkHash128();
            for (int i = 0; i < 16; i++) hash.SetByte(i, ReadByte());
            return hash;
        }

        public Vector2 ReadVector2() => new Vector2(ReadSingle(), ReadSingle());
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Vector4 ReadVector4() => new Vector4(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Color ReadColor() => new Color(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Color32 ReadColor32() => new Color32(ReadByte(), ReadByte(), ReadByte(), ReadByte());

        public GameObject ReadGameObject() => ClientScene.FindLocalObject(ReadNetworkId());

        public NetworkIdentity ReadNetworkIdentity() {
            GameObject go = ReadGameObject();
            return go ? go.GetComponent<NetworkIdentity>() : null;
        }

        public Transform ReadTransform() {
            GameObject go = ReadGameObject();
            return go ? go.transform : null;
        }

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new() {
            var msg = new TMsg();
            msg.Deserialize(this);
            return msg;
        }

        public override string ToString() => $"NetworkReader pos={position} len={buffer.Length}";
    }
}
