/*
 * Derives a hash from a namespace GUID and a name by hashing the namespace bytes followed by the
 * name's UTF-8 bytes. The generic base lets one caller at a time reuse a lazily built algorithm
 * and prefixed buffer, guarded by an Interlocked flag. A caller that finds the flag taken runs the
 * subclass's standalone path instead, which allocates its own buffer and algorithm.
 * NameBasedGuidGenerator turns the digest into a version 3 (MD5) or version 5 (SHA-1) name-based
 * GUID. NameBasedSHA1Generator keeps the full 20-byte SHA-1 as an SHA1Value, which has binary and
 * fixed-width base-36 text forms.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Miberia.Common.Hash
{
    public abstract class HashGenerator<T> : IDisposable
    {
        /// <summary>
        /// Created on the first uncontended call, then shared by every later call that wins the
        /// flag. Dispose releases it.
        /// </summary>
        private HashAlgorithm hashAlgorithm;
        private HashBuffer buffer;
        /// <summary>
        /// 0 means the cached algorithm and buffer are free and 1 means a caller is using them.
        /// Only Create changes it.
        /// </summary>
        private int lck;
        private readonly Guid namespaceId;

        protected HashGenerator(Guid namespaceId) {
            this.namespaceId = namespaceId;
        }

        protected abstract HashAlgorithm CreateAlgorithm();
        protected abstract T CreateHash(HashAlgorithm algorithm, byte[] data, int count);
        protected abstract T CreateHash(Guid namespaceId, string name);

        /// <summary>
        /// Both paths give the same result for the same name; only the allocations differ. A null
        /// name throws before the flag is touched.
        /// </summary>
        public T Create(string name) {
            if (name == null) throw new ArgumentNullException(nameof(name));

            int count;
            // CompareExchange sets the flag from 0 to 1 and returns the old value. A result of 1
            // means another thread holds the cache, so control skips to the standalone path below
            // instead of waiting.
            if (Interlocked.CompareExchange(ref this.lck, 1 , 0) == 0) {//share cache
                try {
                    // Built lazily under the lock. An empty namespace still gives 16 zero prefix
                    // bytes.
                    if (this.hashAlgorithm == null) {
                        this.hashAlgorithm = this.CreateAlgorithm();
                        this.buffer = this.CreateHashBuffer(this.namespaceId.ToByteArray());
                    }

                    // The digest covers the first count bytes of Data, which is the namespace
                    // prefix followed by the encoded name.
                    count = this.buffer.Write(name);
                    var hash = CreateHash(this.hashAlgorithm, this.buffer.Data, count);
                    // Resets the shared algorithm so the next caller's hash does not continue from
                    // this one.
                    this.hashAlgorithm.Initialize();

                    return hash;
                }
                finally {
                    // A plain write releases the flag; it runs even when hashing throws, so the
                    // cache is never left locked.
                    this.lck = 0;
                }
            }
            // Runs when the cache is busy. It builds fresh objects per call, so concurrent callers
            // never share state.
            return CreateHash(this.namespaceId, name);
        }

        /// <summary>
        /// The default buffer uses a UTF-8 encoder, is at least 50 bytes, and uses the whole
        /// namespace array as its prefix. A null array gives no prefix.
        /// </summary>
        protected virtual HashBuffer CreateHashBuffer(byte[] namespaceBytes) =>
           new HashBuffer(Encoding.UTF8.GetEncoder(),50, namespaceBytes, 0,
                        namespaceBytes == null ? 0 : namespaceBytes.Length);


        public virtual void Dispose() {
            this.hashAlgorithm?.Dispose();
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Builds name-based GUIDs in the RFC 4122 layout: namespace bytes in network order, then the
    /// hashed name, with version and variant bits stamped in.
    /// </summary>
    public class NameBasedGuidGenerator : HashGenerator<Guid>
    {
        public enum Version
        {
            V3 = 3,
            V5 = 5
        }

        private readonly Version version;

        public NameBasedGuidGenerator(Guid namespaceId, Version version) : base(namespaceId) {
            this.version = version;
        }

        /// <summary>
        /// V3 selects MD5; any other value, including V5, selects SHA-1.
        /// </summary>
        protected override HashAlgorithm CreateAlgorithm() =>
           this.version == Version.V3 ? (HashAlgorithm)MD5.Create() : SHA1.Create();

        /// <summary>
        /// Guid.ToByteArray stores the first three fields little-endian. The swap puts them in
        /// big-endian order so the cached prefix matches the static path.
        /// </summary>
        protected override HashBuffer CreateHashBuffer(byte[] namespaceBytes) {
            if (namespaceBytes != null) SwapByteOrder(namespaceBytes);
            return base.CreateHashBuffer(namespaceBytes);
        }

        protected override Guid CreateHash(HashAlgorithm algorithm, byte[] data, int count) =>
          Create(algorithm, data, count, this.version);

        protected override Guid CreateHash(Guid namespaceId, string name) =>
            Create(namespaceId, name, this.version);

        /// <summary>
        /// Standalone path. It is also public, so callers can create a GUID without an instance.
        /// </summary>
        public static Guid Create(Guid namespaceId, string name, Version version) {
            var encoding = Encoding.UTF8;
            var namespaceBytes = namespaceId.ToByteArray();
            SwapByteOrder(namespaceBytes);
            // The size fits the prefix plus the encoded name exactly, and the buffer takes at
            // least twice the 16-byte prefix. For the name "abc" that is max(32, 19) = 32 bytes.
            var buffer = new HashBuffer(encoding.GetEncoder(), encoding.GetByteCount(name) + 16, namespaceBytes, 0, 16);
            var count = buffer.Write(name);
            using (HashAlgorithm algorithm = version == Version.V3 ? (HashAlgorithm)MD5.Create() : SHA1.Create()) {
                return Create(algorithm, buffer.Data, count, version);
            }
        }

        private static Guid Create(HashAlgorithm algorithm, byte[] data, int count, Version version) {
            // Hashes the first count bytes, then an empty final block finishes the digest. The
            // digest is 16 bytes for MD5 and 20 for SHA-1.
            algorithm.TransformBlock(data, 0, count, null, 0);
            algorithm.TransformFinalBlock(data, 0, 0);

            var hash = algorithm.Hash;
            var newGuid = new byte[16];
            // Only the first 16 digest bytes are used, so a SHA-1 digest loses its last 4.
            Array.Copy(hash, 0, newGuid, 0, 16);
            // Replaces the high nibble of byte 6 with the version; for V5, 0xA7 becomes 0x57.
            newGuid[6] = (byte)((newGuid[6] & 0x0F) | ((int)version << 4));
            // Sets the top two bits of byte 8 to 10; for example 0xFF becomes 0xBF.
            newGuid[8] = (byte)((newGuid[8] & 0x3F) | 0x80);
            // Swaps back because the Guid constructor reads the first three fields little-endian,
            // so the GUID's text form keeps the big-endian layout.
            SwapByteOrder(newGuid);
            return new Guid(newGuid);
        }

        /// <summary>
        /// Reverses bytes 0–3, 4–5 and 6–7 in place. Applying it twice restores the input.
        /// </summary>
        private static void SwapByteOrder(byte[] guid) {
            SwapBytes(guid, 0, 3);
            SwapBytes(guid, 1, 2);
            SwapBytes(guid, 4, 5);
            SwapBytes(guid, 6, 7);
        }

        private static void SwapBytes(byte[] guid, int left, int right) {
            byte temp = guid[left];
            guid[left] = guid[right];
            guid[right] = temp;
        }
    }

    /// <summary>
    /// Unlike the GUID generator, this uses the namespace bytes in ToByteArray order with no swap,
    /// and keeps all 20 digest bytes.
    /// </summary>
    public class NameBasedSHA1Generator : HashGenerator<SHA1Value>
    {
        public NameBasedSHA1Generator(Guid namespaceId) : base(namespaceId) { }

        protected override HashAlgorithm CreateAlgorithm() => SHA1.Create();

        protected override SHA1Value CreateHash(HashAlgorithm algorithm, byte[] data, int count) =>
            Create(algorithm, data, count);

        protected override SHA1Value CreateHash(Guid namespaceId, string name) =>
            Create(namespaceId, name);

        public static SHA1Value Create(Guid namespaceId, string name) {
            var encoding = Encoding.UTF8;
            var namespaceBytes = namespaceId.ToByteArray();
            // Sizing follows the same rule as the GUID path: the encoded name plus 16, and at
            // least 32.
            var buffer = new HashBuffer(encoding.GetEncoder(), encoding.GetByteCount(name) + 16,namespaceBytes, 0, 16);
            var count = buffer.Write(name);
            using (var sha1 = SHA1.Create()) {
                return Create(sha1, buffer.Data, count);
            }
        }

        private static SHA1Value Create(HashAlgorithm algorithm, byte[] data, int count) {
            algorithm.TransformBlock(data, 0, count, null, 0);
            algorithm.TransformFinalBlock(data, 0, 0);

            return new SHA1Value(algorithm.Hash);
        }
    }

    /// <summary>
    /// Holds a 20-byte SHA-1 digest as five words with value equality. Field order a to e follows
    /// the digest's byte order.
    /// </summary>
    public readonly struct SHA1Value : IEquatable<SHA1Value>
    {
        private readonly uint a;
        private readonly uint b;
        private readonly uint c;
        private readonly uint d;
        private readonly uint e;

        public SHA1Value(uint a, uint b, uint c, uint d, uint e) {
            this.a = a;
            this.b = b;
            this.c = c;
            this.d = d;
            this.e = e;
        }
        /// <summary>
        /// Each word is read little-endian, so the bytes 01 02 03 04 give 0x04030201. Any input
        /// other than exactly 20 bytes throws.
        /// </summary>
        public SHA1Value(byte[] hash) {
            uint GetInt(byte[] hash2, int start) =>
                hash2[start] |
                ((uint)hash2[start + 1] << 8) |
                ((uint)hash2[start + 2] << 16) |
                ((uint)hash2[start + 3] << 24);

            if (hash == null) throw new ArgumentNullException(nameof(hash));
            if (hash.Length != 20) throw new ArgumentException("SHA1 value must be 20 bytes long");
            this.a = GetInt(hash, 0);
            this.b = GetInt(hash, 4);
            this.c = GetInt(hash, 8);
            this.d = GetInt(hash, 12);
            this.e = GetInt(hash, 16);
        }

        /// <summary>
        /// Mixes only three of the five words; two values differing only in b or d share a hash
        /// code.
        /// </summary>
        public override int GetHashCode() => (int)(a ^ c ^ e);

        public override bool Equals(object obj) {
            if (obj is SHA1Value v) return v == this;
            return false;
        }

        public bool Equals(SHA1Value other) =>
            this.a == other.a && this.b == other.b && this.c == other.c && this.d == other.d &&
                this.e == other.e;

        /// <summary>
        /// Writes the words in order a to e. ReadFrom reads them back in the same order, so the two
        /// round-trip.
        /// </summary>
        public void WriteTo(BinaryWriter writer) {
            writer.Write(this.a);
            writer.Write(this.b);
            writer.Write(this.c);
            writer.Write(this.d);
            writer.Write(this.e);
        }

        public static SHA1Value ReadFrom(BinaryReader reader) => new SHA1Value(
            reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32());

        static readonly int ULongLength = Text.Number.GetDigitCount(UInt64.MaxValue, 36);
        static readonly int UIntLength =  Text.Number.GetDigitCount(UInt32.MaxValue, 36);

        /// <summary>
        /// The text form is two 64-bit base-36 fields followed by one 32-bit field, each in a
        /// fixed-width slot.
        /// </summary>
        public static readonly int EncodedLength = ULongLength * 2 + UIntLength;

        /// <summary>
        /// Packs a:b and c:d into two 64-bit numbers and writes e alone, each into its fixed slot
        /// of a preallocated string.
        /// </summary>
        public override string ToString() {
            var text = new string('\0', EncodedLength);

            Text.Number.ToText(((ulong)this.a << 32 |this.b), text,36, 0, ULongLength, false);
            Text.Number.ToText(((ulong)this.c << 32 | this.d), text, 36, ULongLength, ULongLength, false);
            Text.Number.ToText((ulong)this.e, text, 36, ULongLength*2, UIntLength, false);

            return text;
        }

        /// <summary>
        /// A wrong length throws rather than returning false; only bad digits make it return false.
        /// </summary>
        public unsafe static bool TryParse(string str, out SHA1Value value) {
            if (str.Length != EncodedLength)
                throw new ArgumentException("Invalid String length.");

            fixed (char* p = str) { return TryParse(p, out value); }
        }
        unsafe static bool TryParse(char* str, out SHA1Value value) {
            if (Text.Number.TryParse(str, ULongLength, out ulong a, 36) &&
                Text.Number.TryParse(str + ULongLength, ULongLength, out ulong b, 36) &&
                Text.Number.TryParse(str + ULongLength * 2, UIntLength, out ulong c, 36)) {
                // Splits each 64-bit field back into its high and low words, reversing the packing
                // done in ToString.
                value = new SHA1Value((uint)(a >> 32), (uint)a, (uint)(b >> 32), (uint)b, (uint)c);
                return true;
            }
            value = default;
            return false;
        }

        public static unsafe bool TryParse(ReadOnlySpan<char> str, out SHA1Value value) {
            if (str.Length != EncodedLength)
                throw new ArgumentException("Invalid String length.");

            fixed (char* p = &str.GetPinnableReference()) { return TryParse(p, out value); }
        }

        public static bool operator ==(SHA1Value a,  SHA1Value b) {
            return a.a == b.a && a.b == b.b && a.c == b.c && a.d == b.d && a.e == b.e;
        }

        public static bool operator !=(SHA1Value a,  SHA1Value b) => !(a == b);
    }
}
