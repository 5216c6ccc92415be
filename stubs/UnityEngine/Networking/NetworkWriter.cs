// Stand-in for Unity (UnityEngine.Networking, UNet): the message writer, a real little-endian byte buffer.
using System;
using System.Buffers.Binary;
using System.Text;

namespace UnityEngine.Networking {
    public partial class NetworkWriter {
        private byte[] buffer;
        private int position;

        public NetworkWriter() {
            buffer = new byte[64];
        }

        public NetworkWriter(byte[] buffer) {
            this.buffer = buffer ?? new byte[64];
        }

        public int Position => position;

        public void SeekZero() {
            position = 0;
        }

        public byte[] ToArray() {
            var copy = new byte[position];
            Array.Copy(buffer, copy, position);
            return copy;
        }

        public byte[] AsArray() => ToArray();

        public ArraySegment<byte> AsArraySegment() => new ArraySegment<byte>(buffer, 0, position);

        private Span<byte> Take(int count) {
            if (position + count > buffer.Length) {
                int size = Math.Max(buffer.Length * 2, position + count);
                Array.Resize(ref buffer, size);
            }
            var span = new Span<byte>(buffer, position, count);
            position += count;
            return span;
        }

        public void StartMessage(short msgType) {
            SeekZero();
            Write((ushort)0);
            Write(msgType);
        }

        public void FinishMessage() {
            BinaryPrimitives.WriteUInt16LittleEndian(new Span<byte>(buffer, 0, 2), (ushort)Math.Max(0, position - 4));
        }

        public void Write(byte value) => Take(1)[0] = value;
        public void Write(sbyte value) => Take(1)[0] = (byte)value;
        public void Write(bool value) => Take(1)[0] = value ? (byte)1 : (byte)0;
        public void Write(char value) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), value);
        public void Write(short value) => BinaryPrimitives.WriteInt16LittleEndian(Take(2), value);
        public void Write(ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), value);
        public void Write(int value) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), value);
        public void Write(uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), value);
        public void Write(long value) => BinaryPrimitives.WriteInt64LittleEndian(Take(8), value);
        public void Write(ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(Take(8), value);
        public void Write(float value) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), value);
        public void Write(double value) => BinaryPrimitives.WriteDoubleLittleEndian(Take(8), value);
        public void Write(decimal value) {
            foreach (int part in decimal.GetBits(value)) Write(part);
        }

        // A string is written as packed (byte count + 1) then its UTF-8 bytes; 0 stands for null.
        public void Write(string value) {
            if (value == null) {
                WritePackedUInt32(0);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            WritePackedUInt32((uint)bytes.Length + 1);
            bytes.CopyTo(Take(bytes.Length));
        }

        public void Write(byte[] buffer, int count) => Write(buffer, 0, count);

        public void Write(byte[] buffer, int offset, int count) {
            if (count <= 0) return;
            new ReadOnlySpan<byte>(buffer, offset, count).CopyTo(Take(count));
        }

        public void WriteBytesAndSize(byte[] buffer, int count) {
            if (buffer == null) {
                WritePackedUInt32(0);
                return;
            }
            WritePackedUInt32((uint)count + 1);
            Write(buffer, 0, count);
        }

        public void WriteBytesFull(byte[] buffer) => WriteBytesAndSize(buffer, buffer != null ? buffer.Length : 0);

        // Packed integers: 7 bits a byte, low bits first, the high bit marks that more follow.
        public void WritePackedUInt32(uint value) => WritePackedUInt64(value);

        public void WritePackedUInt64(ulong value) {
            do {
                byte b = (byte)(value & 0x7F);
                value >>= 7;
                if (value != 0) b |= 0x80;
                Write(b);
            } while (value != 0);
        }

        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);
        public void Write(NetworkSceneId value) => WritePackedUInt32(value.Value);

        public void Write(NetworkHash128 value) {
            for (int i = 0; i < 16; i++) Write(value.GetByte(i));
        }

        public void Write(Vector2 value) {
            Write(value.x);
            Write(value.y);
        }

        public void Write(Vector3 value) {
            Write(value.x);
            Write(value.y);
            Write(value.z);
        }

        public void Write(Vector4 value) {
            Write(value.x);
            Write(value.y);
            Write(value.z);
            Write(value.w);
        }

        public void Write(Quaternion value) {
            Write(value.x);
            Write(value.y);
            Write(value.z);
            Write(value.w);
        }

        public void Write(Color value) {
            Write(value.r);
            Write(value.g);
            Write(value.b);
            Write(value.a);
        }

        public void Write(Color32 value) {
            Write(value.r);
            Write(value.g);
            Write(value.b);
            Write(value.a);
        }

        public void Write(NetworkIdentity value) => Write(value ? value.netId : NetworkInstanceId.Invalid);

        public void Write(GameObject value) {
            NetworkIdentity identity = value ? value.GetComponent<NetworkIdentity>() : null;
            Write(identity ? identity.netId : NetworkInstanceId.Invalid);
        }

        public void Write(Transform value) => Write(value ? value.gameObject : null);

        public void Write(MessageBase msg) => msg.Serialize(this);
    }
}
