using System;
using System.Linq;
using System.Text;

namespace Miberia.Common.Hash;

/// <summary>
/// Keeps a fixed prefix, such as namespace bytes, ahead of the encoded text so each name can be
/// hashed in a single block.
/// </summary>
public struct HashBuffer
{
    private readonly Encoder encoder;
    private byte[] buffer;
    private readonly int initPos;

    public HashBuffer(Encoder encoder, int size, byte[] init, int pos, int len)
    {
        this.encoder = encoder;
        this.buffer = new byte[Math.Max(len * 2, size)];

        if (init != null)
        {
            // If we want to calculate the guid according to this  procedure
            // we need to make the same transformation of calcultating the
            // hash of the namespace name plus the name of the entity.
            // Textual representation of GUIDs are usually seen as four groups of bytes,
            // but the first three of these are represented in the first six digits
            // to mitigate endianess issues.
            // Therefore, it is necessary to swap the first four bytes and
            // the second two bytes in each group of the representation when calculating
            // the SHA-1 sum.
            Array.Copy(init, pos, buffer, 0, len);
            // Every Write encodes after the prefix and overwrites the previous name, so the prefix
            // is copied only once.
            initPos = len;
        }
        else initPos = 0;
    }

    /// <summary>
    /// Returns the total byte count, prefix included, that is valid in Data.
    /// </summary>
    public unsafe int Write(string value)
    {
        // Get ready to encode the data.
        var pos = initPos;
        var len = buffer.Length - pos;

        // Perform the encoding.
        fixed (char* cp = value)
        {
            int cpos = 0;
            int clen = value.Length;

            for (;;)
            {
                int cbsize, cchsize;
                bool done;

                fixed (byte* bp = buffer)
                {
                    // flush is false, so the encoder can keep state between calls; the same
                    // encoder instance must not be shared across buffers.
                    encoder.Convert(cp + cpos, clen, bp + pos, len, false, out cchsize, out cbsize, out done);
                }
                pos += cbsize;

                if (done) break;
                else
                {
                    // Enlarge the buffer, and try again..
                    cpos += cchsize;
                    clen -= cchsize;
                    var nsize = buffer.Length + clen + len - cbsize;

                    Array.Resize(ref buffer, nsize);
                    len = nsize - pos;
                }
            }
            return pos;
        }
    }

    internal byte[] Data => buffer;
}
