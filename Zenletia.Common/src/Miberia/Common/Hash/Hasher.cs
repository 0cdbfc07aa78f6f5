/*
 * Streams integers, byte arrays and strings into a HashAlgorithm, staging small writes in a
 * reusable byte buffer. Each later GetBuffer call first flushes the staged bytes, so data reaches
 * the algorithm in write order. GetHash finishes with whatever is still staged, then resets the
 * algorithm so the same Hasher can hash again. The static helpers combine int hash codes
 * independently of any instance.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace Miberia.Common.Hash
{
    public struct Hasher : IDisposable
    {
        private const long GoldenNumber64 = 4609965796441454209L;
        private const int GoldenNumber32 = -1684539775;
        private readonly HashAlgorithm algorithm;
        private byte[] buffer;
        private int bufPos;
        private Encoder encoder;

        public Hasher(HashAlgorithm algorithm) {
            this.algorithm = algorithm;
            this.buffer = null;
            // -1 means no buffer has been created yet; GetHash checks for it to finish with empty
            // input.
            this.bufPos = -1;
            this.encoder = null;
        }

        public void Dispose() {
            this.algorithm?.Dispose();
        }

        /// <summary>
        /// The first call allocates max(size, 4) bytes. Later calls flush the staged bytes, then
        /// reuse the array if it is large enough. For example, Write(uint) then Write(ulong)
        /// flushes 4 bytes and replaces the 4-byte array with an 8-byte one.
        /// </summary>
        private byte[] GetBuffer(int size) {
            if (this.buffer == null) {
                this.bufPos = 0;
                return this.buffer = new byte[Math.Max(size, sizeof(int))];
            }

            this.algorithm.TransformBlock(this.buffer, 0, this.bufPos, null, 0);
            this.bufPos = 0;

            var bl = this.buffer.Length;
            if (size <= bl) return this.buffer;

            return this.buffer = new byte[size];
        }

        public void Write(ulong value) {
            var buf = this.GetBuffer(8);
            // Bytes go out least significant first: 0x0102030405060708 is staged as 08 07 06 05 04
            // 03 02 01.
            buf[this.bufPos++] = unchecked((byte)(value & 0xff));
            buf[this.bufPos++] = unchecked((byte)((value >>= 8) & 0xff));
            buf[this.bufPos++] = unchecked((byte)((value >>= 8) & 0xff));
            buf[this.bufPos++] = unchecked((byte)((value >>= 8) & 0xff));
            buf[this.bufPos++] = unchecked((byte)((value >>= 8) & 0xff));
            buf[this.bufPos++] = unchecked((byte)((value >>= 8) & 0xff));
            buf[this.bufPos++] = unchecked((byte)((value >>= 8) & 0xff));
            buf[this.bufPos++] = unchecked((byte)((value >>= 8) & 0xff));
        }

        public void Write(long value) => Write(unchecked((ulong)value));

        public void Write(uint value) {
            var buf = this.GetBuffer(sizeof(int));
            buf[this.bufPos++] = unchecked((byte)(value & 0xff));
            buf[this.bufPos++] = unchecked((byte)((value >>= 8) & 0xff));
            buf[this.bufPos++] = unchecked((byte)((value >>= 8) & 0xff));
            buf[this.bufPos++] = unchecked((byte)((value >>= 8) & 0xff));
        }
        public void Write(int value) => Write(unchecked((uint)value));

        public void Write(byte[] value) => Write(value, 0, value.Length);
        public void Write(byte[] value, int pos, int count) {
            // Flushes staged bytes before hashing the array directly, so it is not hashed ahead of
            // earlier writes.
            if (this.bufPos > 0) this.GetBuffer(0);
            this.algorithm.TransformBlock(value, pos, count, null, 0);
        }
        public unsafe void Write(ReadOnlySpan<char> value) {
            var encoder = this.encoder ?? (this.encoder = Encoding.UTF8.GetEncoder());
            var charsLeft = value.Length;
            // The chunk is twice the character count, clamped to the range 4 to 100: 10 chars give
            // 20 bytes and 80 chars give 100.
            var bufSize = Math.Min(100, Math.Max(sizeof(int), value.Length * 2));
            var buf = this.GetBuffer(bufSize);


            if (charsLeft > 0) {
                fixed (char* inBuf = &value.GetPinnableReference())
                fixed (byte* outBuf = buf)
                {
                    int charsComplete = 0;

                    for (;;) {
                        // With flush false, the encoder carries a split surrogate pair into the
                        // next call. If not all chars fit, the full chunk is hashed and encoding
                        // resumes after the consumed chars.
                        encoder.Convert(inBuf + charsComplete, charsLeft, outBuf + this.bufPos,
                             bufSize - this.bufPos,
                             false, out int charUsed, out int bytesUsed, out bool completed);
                        if (completed) {
                            this.bufPos += bytesUsed;
                            //completed
                            break;
                        }

                        this.algorithm.TransformBlock(buf, 0, bytesUsed + this.bufPos, null, 0);
                        charsComplete += charUsed;
                        charsLeft -= charUsed;
                        this.bufPos = 0;
                    }
                }
            }
        }

        public byte[] GetHash() {
            if (this.bufPos < 0)
                this.algorithm.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            else
                this.algorithm.TransformFinalBlock(this.buffer, 0, this.bufPos);
            // Resets a used buffer's position; -1 stays -1 when nothing was ever written.
            if (this.bufPos > 0) this.bufPos = 0;
            var result = this.algorithm.Hash;
            this.algorithm.Initialize();
            return result;
        }

        /// <summary>
        /// Computes 3 × lhs + rhs; for example, 2 and 5 give 11.
        /// </summary>
        public static int SimpleCombine(int lhs, int rhs) => (lhs << 1) + lhs + rhs;
        public static int Combine<T>(T obj, int hash) where T : class {
            // Multiplication wraps without overflow checks. A null object contributes only the
            // multiply.
            hash = unchecked(hash * GoldenNumber32);
            if (obj != null) return unchecked(hash + obj.GetHashCode());
            return hash;
        }
    }
}
