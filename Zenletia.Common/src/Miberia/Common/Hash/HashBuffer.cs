/*
 * Holds a byte array that begins with an optional prefix copied from init, with later bytes to
 * follow; initPos records the prefix length, and Data returns the array itself rather than a copy.
 */
using System;
using System.Linq;
using System.Text;

namespace Miberia.Common.Hash
{
    public partial struct HashBuffer
    {
        private readonly System.Text.Encoder encoder;
        private byte[] buffer;
        private readonly int initPos;

        public HashBuffer(System.Text.Encoder encoder, int size, byte[] init, int pos, int len)
        {
            this.encoder = encoder;
            // The size is the larger of twice the prefix length and the requested size: a 16-byte
            // prefix with size 50 gives 50 bytes, and a 30-byte prefix gives 60.
            this.buffer = new byte[Math.Max(len * 2, size)];
            if (init != null) {
                System.Array.Copy(init, pos, this.buffer, 0, len);
                this.initPos = len;
            }
            else {
                this.initPos = 0;
            }
        }

        internal byte[] Data { get { return this.buffer; } }
    }
}
