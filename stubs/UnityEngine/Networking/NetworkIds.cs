// Stand-in for Unity (UnityEngine.Networking, UNet): network object ids and asset ids.
using System;
using System.Globalization;
using System.Text;

namespace UnityEngine.Networking {
    [Serializable]
    public partial struct NetworkInstanceId : IEquatable<NetworkInstanceId> {
        /// <summary>
        /// Invalid is 0 here, the same value that IsEmpty reports, whereas UNet's Invalid is
        /// uint.MaxValue and its zero id is a separate value.
        /// </summary>
        public static readonly NetworkInstanceId Invalid = new NetworkInstanceId(0);

        private readonly uint m_Value;

        public NetworkInstanceId(uint value) {
            m_Value = value;
        }

        public uint Value => m_Value;
        public bool IsEmpty() => m_Value == 0;

        public bool Equals(NetworkInstanceId other) => m_Value == other.m_Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);
        public override int GetHashCode() => (int)m_Value;
        public override string ToString() => m_Value.ToString(CultureInfo.InvariantCulture);

        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value == b.m_Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value != b.m_Value;
    }

    // 128 bits kept as two halves; byte i of the hex text is byte i of the id.
    [Serializable]
    public partial struct NetworkHash128 : IEquatable<NetworkHash128> {
        private ulong high;
        private ulong low;

        public static NetworkHash128 Parse(string text) {
            var hash = new NetworkHash128();
            text = (text ?? "").Trim();
            int count = Math.Min(16, text.Length / 2);
            for (int i = 0; i < count; i++) {
                byte b = byte.Parse(text.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                hash.SetByte(i, b);
            }
            if (text.Length % 2 == 1 && count < 16) {
                byte b = byte.Parse(text.Substring(count * 2, 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                hash.SetByte(count, b);
            }
            return hash;
        }

        public byte GetByte(int i) => (byte)((i < 8 ? high >> ((7 - i) * 8) : low >> ((15 - i) * 8)) & 0xFF);

        public void SetByte(int i, byte value) {
            if (i < 8) {
                int shift = (7 - i) * 8;
                high = (high & ~(0xFFUL << shift)) | ((ulong)value << shift);
            } else {
                int shift = (15 - i) * 8;
                low = (low & ~(0xFFUL << shift)) | ((ulong)value << shift);
            }
        }

        public override string ToString() {
            var sb = new StringBuilder(32);
            for (int i = 0; i < 16; i++) sb.Append(GetByte(i).ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        public bool Equals(NetworkHash128 other) => high == other.high && low == other.low;
        public override bool Equals(object obj) => obj is NetworkHash128 other && Equals(other);
        public override int GetHashCode() => (high ^ low).GetHashCode();
    }
}
