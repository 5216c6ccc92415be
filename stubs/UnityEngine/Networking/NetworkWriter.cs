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

        public byte[] ToArray() {
            var copy = new byte[position];
            Array.Copy(buffer, copy, position);
            return copy;
        }

        private Span<byte> Take(int count) {
            if (position + count > buffer.Length) {
                int size = Math.Max(buffer.Length * 2, position + count);
                Array.Resize(ref buffer, size);
            }
            var span = new Span<byte>(buffer, position, count);
            position += count;
            return span;
        }

        public void Write(byte value) => Take(1)[0] = value;
        public void Write(sbyte value) => Take(1)[0] = (byte)value;
        public void Write(bool value) => Take(1)[0] = value ? (byte)1 : (byte)0;
        public void Write(short value) => BinaryPrimitives.WriteInt16LittleEndian(Take(2), value);
        public void Write(int value) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), value);
        public void Write(uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), value);
        public void Write(float value) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), value);

        // A string is written as packed (byte count + 1) then its UTF-8 bytes; 0 stands for null.
        public void Write(string value) {
            // UNet writes a plain two-byte length here instead, and it writes null the same way as
            // an empty string.
            if (value == null) {
                WritePackedUInt32(0);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            WritePackedUInt32((uint)bytes.Length + 1);
            bytes.CopyTo(Take(bytes.Length));
        }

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

        // Packed integers: 7 bits a byte, low bits first, the high bit marks that more follow.
        public void WritePackedUInt32(uint value) => WritePackedUInt64(value);

        /// <summary>
        /// This 7-bit scheme is this stub's own; UNet packs differently and keeps values up to 240
        /// in one byte.
        /// </summary>
        public void WritePackedUInt64(ulong value) {
            do {
                byte b = (byte)(value & 0x7F);
                value >>= 7;
                if (value != 0) b |= 0x80;
                Write(b);
            } while (value != 0);
        }

        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);

        public void Write(Vector3 value) {
            Write(value.x);
            Write(value.y);
            Write(value.z);
        }
    }
}
