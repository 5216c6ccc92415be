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
        public short ReadInt16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
        public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public float ReadSingle() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));

        public string ReadString() {
            uint n = ReadPackedUInt32();
            // A zero count gives null here, and the count is the byte length plus one. UNet reads
            // a two-byte length instead and gives an empty string for zero.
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

        /// <summary>
        /// This reads the 7-bits-a-byte form that this stub's writer makes. UNet packs differently
        /// and keeps values up to 240 in a single byte.
        /// </summary>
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

        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());

        public override string ToString() => $"NetworkReader pos={position} len={buffer.Length}";
    }
}
