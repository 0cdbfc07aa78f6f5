/*
 * Holds a 20-byte SHA-1 digest as five 32-bit words compared field by field, and converts it to
 * and from bytes, a binary stream and a fixed-length text code. The text code packs words a:b and
 * c:d into two 64-bit numbers and writes e alone, each as fixed-width digits of the Number
 * character set. ToString and the pointer TryParse must therefore agree on the same three widths
 * and the same order.
 */
using Miberia.Common.Text;

namespace Miberia.Common.Hash
{


    public readonly struct SHA1Value : System.IEquatable<SHA1Value>
    {
        /// <summary>
        /// Static initializers run in textual order, so maxBase must stay above ULongLength and
        /// UIntLength, which read it. charSet is a const and is usable from the first line.
        /// </summary>
        private static readonly byte maxBase = Number.GetMaxBase(charSet);
        private static readonly int ULongLength = Number.GetDigitCount(ulong.MaxValue, maxBase);
        private static readonly int UIntLength = Number.GetDigitCount(uint.MaxValue, maxBase);
        private const Number.CharSet charSet = Number.CharSet.AZ09_36;
        /// <summary>
        /// Two 64-bit fields plus one 32-bit field, matching the three slices written by
        /// SpanSplitter and read back by the pointer TryParse.
        /// </summary>
        public static readonly int EncodedLength = ULongLength * 2 + UIntLength;

        private readonly uint a, b, c, d, e;

        public SHA1Value(uint a, uint b, uint c, uint d, uint e)
        {
            this.a = a;
            this.b = b;
            this.c = c;
            this.d = d;
            this.e = e;
        }
        public SHA1Value(byte[] value)
        {
            System.ArgumentNullException.ThrowIfNull(value);
            if (value.Length != 20)
                throw new System.ArgumentException("SHA1 value must be 20 bytes long");

            a = ToUInt32(value, 0);
            b = ToUInt32(value, 4);
            c = ToUInt32(value, 8);
            d = ToUInt32(value, 12);
            e = ToUInt32(value, 16);
        }
        public SHA1Value(System.Span<byte> value)
        {
            if (value == null) throw new System.ArgumentNullException(nameof(value));
            if (value.Length != 20)
                throw new System.ArgumentException("SHA1 value must be 20 bytes long");

            a = ToUInt32(value, 0);
            b = ToUInt32(value, 4);
            c = ToUInt32(value, 8);
            d = ToUInt32(value, 12);
            e = ToUInt32(value, 16);
        }

        /// <summary>
        /// Each word is little-endian, with the byte at start as the lowest eight bits. Example:
        /// bytes 01 02 03 04 yield 0x04030201.
        /// </summary>
        internal static uint ToUInt32(byte[] hash2, int start) => hash2[start] | ((uint)hash2[start + 1] << 8) | ((uint)hash2[start + 2] << 16) | ((uint)hash2[start + 3] << 24);
        internal static uint ToUInt32(System.Span<byte> value, int start) => value[start] | ((uint)value[start + 1] << 8) | ((uint)value[start + 2] << 16) | ((uint)value[start + 3] << 24);
        /// <summary>
        /// Mixes only a, c and e. Values equal in all five words still share a hash, and b and d
        /// matter only to Equals.
        /// </summary>
        public override int GetHashCode() => Hasher.SimpleCombine(Hasher.SimpleCombine((int)a, (int)c), (int)e);
        public override bool Equals(object? obj) => obj is SHA1Value value && value == this;
        public bool Equals(SHA1Value other) => this.a == other.a && this.b == other.b && this.c == other.c && this.d == other.d && this.e == other.e;

        /// <summary>
        /// Writes the words in order a to e. ReadFrom reads them back in the same order, so the two
        /// must change together.
        /// </summary>
        public void WriteTo(System.IO.BinaryWriter writer)
        {
            writer.Write(this.a);
            writer.Write(this.b);
            writer.Write(this.c);
            writer.Write(this.d);
            writer.Write(this.e);
        }
        public static SHA1Value ReadFrom(System.IO.BinaryReader reader) => new SHA1Value(
                        reader.ReadUInt32(),
                        reader.ReadUInt32(),
                        reader.ReadUInt32(),
                        reader.ReadUInt32(),
                        reader.ReadUInt32());

        public override string ToString() => string.Create(EncodedLength, this, SpanSplitter);
        public static unsafe bool TryParse(string str, out SHA1Value value)
        {
            // A wrong length throws ArgumentException rather than returning false. Only a field
            // whose digits fail to parse gives false.
            if (str.Length != EncodedLength)
                throw new System.ArgumentException("Invalid String length.");

            fixed (char* pStr = str)
                return TryParse(pStr, out value);
        }
        public static unsafe bool TryParse(System.ReadOnlySpan<char> str, out SHA1Value value)
        {
            if (str.Length != EncodedLength)
                throw new System.ArgumentException("Invalid String length.");

            fixed (char* pStr = &str.GetPinnableReference())
                return TryParse(pStr, out value);
        }
        private static unsafe void SpanSplitter(System.Span<char> sp, SHA1Value v)
        {
            // a becomes the high 32 bits and b the low 32 bits of the first number. ULongLength <<
            // 1 is the offset of the third slice, after the two 64-bit fields.
            Number.ToText((ulong)v.a << 32 | v.b, sp, maxBase, ULongLength, charSet);
            Number.ToText((ulong)v.c << 32 | v.d, sp.Slice(ULongLength), maxBase, ULongLength, charSet);
            Number.ToText((ulong)v.e, sp.Slice(ULongLength << 1), maxBase, UIntLength, charSet);
        }
        private static unsafe bool TryParse(char* str, out SHA1Value value)
        {
            if (Number.TryParse(str, ULongLength, out ulong ula, maxBase, charSet) &&
            Number.TryParse(str + ULongLength, ULongLength, out ulong ulb, maxBase, charSet) &&
            Number.TryParse(str + ULongLength * 2, UIntLength, out ulong c, maxBase, charSet))
            {
                // Undoes SpanSplitter: the high half of each 64-bit field is a or c, and the low
                // half is b or d.
                value = new SHA1Value((uint)(ula >> 32), (uint)ula, (uint)(ulb >> 32), (uint)ulb, (uint)c);
                return true;
            }
            value = default;
            return false;

        }

        public static bool operator ==(SHA1Value a, SHA1Value b) => a.a == b.a && a.b == b.b && a.c == b.c && a.d == b.d && a.e == b.e;
        public static bool operator !=(SHA1Value a, SHA1Value b) => !(a == b);
    }
}
