using System;
using System.Buffers;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Snowflake.Common.Text;

/// <summary>
/// Converts UTF-16 text to and from a length-prefixed UTF-8 form: a 7-bit packed count of UTF-16
/// units followed by the encoded bytes.
/// </summary>
public class Uf8
{
    // A valid sequence of UTF-8 characters.
    //
    // When converting from UTF-8 to UTF-16 and there are codes
    // beyond the 16-bits, it will be store as two codes.
    // The high and low where they range goes from 0xD800 to 0xDFF.

    /// <summary>
    /// Masks the representation of a utf8 character of two octets.
    /// </summary>
    private const uint TwoByteMask  = 0xE0;
    /// <summary>
    /// Masks the representation of a utf8 character, begining of a tree octet sequence.
    /// </summary>
    private const uint ThreeByteMask= 0xF0;
    /// <summary>
    /// Masks the representation of a utf8 character, begining of a four octet sequence.
    /// </summary>
    private const uint FourByteMask = 0xF8;
    /// <summary>
    /// Masks the representation of a utf8 character, begining of a five octet sequence.
    /// </summary>
    private const uint FiveByteMask = 0xFC;
    /// <summary>
    /// Masks the representation of a utf8 character, begining of a six octet sequence.
    /// </summary>
    private const uint SixByteMask  = 0xFE;
    /// <summary>
    /// Masks the representation of a utf8 character, following the first octet in a sequence.
    /// </summary>
    private const uint ExtraByteMask= 0xC0;
    /// <summary>
    /// Marks the representation of a utf8 character of two octets.
    /// </summary>
    private const uint TwoByteMark = 0xC0;
    /// <summary>
    /// Marks the representation of a utf8 character, begining of a tree octet sequence.
    /// </summary>
    private const uint ThreeByteMark = 0xE0;
    /// <summary>
    /// Marks the representation of a utf8 character, begining of a four octet sequence.
    /// </summary>
    private const uint FourByteMark = 0xF0;
    /// <summary>
    /// Marks the representation of a utf8 character, begining of a five octet sequence.
    /// </summary>
    private const uint FiveByteMark = 0xF8;
    /// <summary>
    /// Marks the representation of a utf8 character, begining of a six octet sequence.
    /// </summary>
    private const uint SixByteMark = 0xFC;
    /// <summary>
    /// Marks the representation of a utf8 character, following the first octet in a sequence.
    /// </summary>
    private const uint ExtraByteMark = 0x80;

    // Two byte representation
    // 192------------223
    // <---110xxxxx-------10xxxxxx-->
    // BE XXX XXXX     BE XXXX XXXX

    public static void Write(ReadOnlySpan<char> chars, Stream output, ArrayPool<byte>? pool = null)
    {
        (ArrayPool<byte>? pool, byte[]? buff, int len) ctx = default;

        // Encode falls back to the shared pool when this is null, and the buffer is returned to
        // whichever pool Encode stored back into the context.
        ctx.pool = pool;
        Encode(chars, ref ctx);
        output.Write(ctx.buff!, 0, ctx.len);
        ctx.pool!.Return(ctx.buff!);
    }

    /// <summary>
    /// Appends the packed length and then the bytes of the text at ctx.len, renting or growing
    /// ctx.buff from ctx.pool; callers must return ctx.buff to that pool when done.
    /// </summary>
    public static unsafe void Encode(ReadOnlySpan<char> chars, ref (ArrayPool<byte>? pool, byte[]? buff, int len) ctx)
    {
        ArrayPool<byte> pool = ctx.pool ??= ArrayPool<byte>.Shared;
        int len = chars.Length;

        if(ctx.buff == null)
        {
            // Starts at two bytes per char plus the longest prefix (5 bytes), so even empty text
            // has room for its prefix; wider characters make the loop below rent a larger buffer
            // and restart.
            ctx.buff = pool.Rent(len * 2 + 5);
            ctx.len = 0;
        }
        else if (ctx.buff.Length - ctx.len < len * 2 + 5)
        {
            // An appended text gets the same room after the bytes already there.
            var buf2 = pool.Rent(ctx.len + len * 2 + 5);
            Array.Copy(ctx.buff, buf2, ctx.len);
            pool.Return(ctx.buff, false);
            ctx.buff = buf2;
        }
        int bufLen = ctx.buff.Length;
        // The prefix counts UTF-16 units, not bytes, so the reader knows how many chars to
        // produce. For example, 300 is written as the two bytes 0xAC 0x02.
        var p = ctx.len + WriteInt32(len, ctx.buff.AsSpan(ctx.len));
        bufLen -= p;

        fixed (char* cp = &chars.GetPinnableReference())
        {
            char* cpb = cp;

// The buffer is re-pinned after every regrowth, because the old array is no longer the one being
// written.
Loop:
            fixed (byte* p2 = ctx.buff)
            {
                byte* bp = p2 + p;

                while(len > 0)
                {
                    // A negative result is the byte count still needed for this char, and nothing
                    // has been written yet, so the same char can be retried after the buffer
                    // grows.
                    var r = Encode(cpb, len, bp, bufLen);

                    if (r < 0)
                    {
                        // Grows the buffer by twice the number of chars already consumed. Existing
                        // bytes up to the write position are copied across before the old array
                        // goes back to the pool.
                        var buf2 = pool.Rent(ctx.buff.Length + ((int)(cpb - cp) * 2));
                        // The write position is recomputed from the old array's length before the
                        // array is replaced.
                        p = ctx.buff.Length - bufLen;

                        Array.Copy(ctx.buff, buf2, p);
                        pool.Return(ctx.buff, false);
                        ctx.buff = buf2;
                        bufLen = buf2.Length - p;

                        goto Loop;
                    }
                    else
                    {
                        bufLen -= r;
                        bp += r;
                        len--;
                        cpb++;
                    }
                }
                // The bytes written are the buffer length minus the space left.
                ctx.len = ctx.buff.Length - bufLen;
            }
        }
    }

    /// <summary>
    /// Needs a seekable stream so the length can be checked against the remaining bytes, and so the
    /// position can be reset to just after the bytes actually consumed.
    /// </summary>
    public static string DecodeString(Stream input, ArrayPool<byte>? pool = null)
    {
        if (!input.CanSeek) throw new ArgumentException("The input stream must be seekable.", nameof(input));

        return string.Create(ReadLength(input), (input, pool), (Span<char> chars, (Stream input, ArrayPool<byte>? pool) state) => ReadChars(chars, state.input, state.pool));
    }

    /// <summary>
    /// Reads the packed char count and rejects it if it is negative or larger than the bytes left;
    /// otherwise string.Create or the char array could be oversized.
    /// </summary>
    private static int ReadLength(Stream input)
    {
        var len = ReadInt32(input);

        // Every decoded character takes at least one byte of the remaining input.
        if (len < 0 || len > input.Length - input.Position)
            throw new FormatException($"Invalid UTF8 string length {len}.");
        return len;
    }

    public static char[] DecodeChars(Stream input, ArrayPool<byte>? pool = null)
    {
        if (!input.CanSeek) throw new ArgumentException("The input stream must be seekable.", nameof(input));

        var len = ReadLength(input);
        var chars = new char[len];

        ReadChars(chars, input, pool);
        return chars;
    }

    /// <summary>
    /// Fills chars exactly, refilling the rented buffer from input as it runs out; input is read
    /// ahead, and its position is set back afterwards.
    /// </summary>
    private unsafe static void ReadChars(Span<char> chars, Stream input, ArrayPool<byte>? pool)
    {
        var start = input.Position;
        pool ??= ArrayPool<byte>.Shared;
        var len = chars.Length;
        // The rented buffer is capped at 8 KiB, so long strings are decoded chunk by chunk.
        var buffer = pool.Rent(Math.Min(8192, len));
        (int sourceBytesLen, ushort seq, char high, ulong bts) ctx = default;
        var readTotalBytes = 0;

        fixed (byte* bf = buffer)
        fixed (char* c = &chars.GetPinnableReference())
        {
            int i = 0, read;
// On each pass, the bytes left over from a split sequence were moved to the front, and new data is
// read in after them.
Start:
            while ((read = input.Read(buffer, ctx.sourceBytesLen, Math.Min(len, buffer.Length - ctx.sourceBytesLen))) > 0)
            {
                ctx.sourceBytesLen += read;
                var ptr = bf;

                while (i < len)
                {
                    var r = Decode(ptr, ref ctx);

                    // A negative result with one byte seen means the sequence is cut off at the
                    // end of the chunk, so its leading bytes are kept for the next read; any other
                    // negative result is an invalid lead or continuation byte.
                    if (r < 0)
                    {
                        if(-r <= 6 && ctx.seq == 1)
                        {
                            Array.Copy(buffer, ptr - bf, buffer, 0, ctx.sourceBytesLen);
                            goto Start;
                        }
                        else throw CreateUnknown(ctx.bts, ctx.seq);
                    }

                    c[i++] = (char)r;

                    // A four-or-more-byte sequence above U+FFFF yields two UTF-16 units. Both must
                    // fit inside the declared length.
                    if (ctx.high != default)
                    {
                        if (i >= len)
                            throw new FormatException("UTF8 string exceeds its declared length.");
                        c[i++] = ctx.high;
                    }

                    readTotalBytes += ctx.seq;
                    if ((ctx.sourceBytesLen -= ctx.seq) == 0)
                        goto Start;
                    ptr += ctx.seq;
                }
            }
        }

        // Moves the stream back to just after the consumed bytes, so data that follows the string
        // can be read next.
        input.Position = start + readTotalBytes;
        pool.Return(buffer, false);
    }

    /// <summary>
    /// Writes value 7 bits at a time, low group first, with the high bit set on every byte except
    /// the last. It returns the byte count, which is 1 to 5.
    /// </summary>
    public unsafe static int WriteInt32(int value, Span<byte> bytes)
    {
        // The size check only covers positive values; a negative value is written as its unsigned
        // bits, in 5 bytes.
        if (value > 0 && bytes.Length < (32 - BitOperations.LeadingZeroCount((uint)value) + 6) / 7)
            throw new ArgumentException($"Buffer to small to store {value}.", nameof(bytes));

        int i = 0;

        fixed (byte* p = &bytes.GetPinnableReference())
        {
            while ((uint)value >= 128)
            {
                p[i] = (byte)(128 | value);
                value = (int)((uint)value >> 7);
                i++;
            }
            p[i] = (byte)value;
        }

        return ++i;
    }

    /// <summary>
    /// Five bytes hold any 32-bit value at 7 bits per byte.
    /// </summary>
    public static int WriteInt32(int value, Stream output)
    {
        int len = 0;
        Span<byte> buffer = stackalloc byte[5];

        output.Write(buffer.Slice(0, len = WriteInt32(value, buffer)));
        return len;
    }

    /// <summary>
    /// Reads at most 5 bytes and throws if none of them ends the sequence; bytesUsed tells the
    /// caller how far to advance.
    /// </summary>
    public unsafe static int ReadInt32(Span<byte> bytes, out int bytesUsed)
    {
        int result = 0;
        bytesUsed = 0;
        var errorIndicator = true;

        fixed (byte* p = &bytes.GetPinnableReference())
        {
            for (int i = 0, len = Math.Min(bytes.Length, 5); i < len; i++)
            {
                var b = p[i];

                bytesUsed++;
                result |= ((b & 0x7f) << (i * 7));
                if ((b & 0x80) == 0)
                {
                    errorIndicator = false;
                    break;
                }
            }
        }

        if (errorIndicator)
        {
            bytesUsed = 0;
            throw new InvalidOperationException("Failed to read 32 bits packed integer.");
        }
        return result;
    }

    public static int ReadInt32(Stream input)
    {
        var value = 0;

        // On a seekable stream, reads five bytes in one call and then moves back to just after the
        // bytes actually used.
        if (input.CanSeek)
        {
            Span<byte> buffer = stackalloc byte[5];
            var pos = input.Position;
            var r = input.Read(buffer);
            
            value = ReadInt32(buffer.Slice(0, r), out var readBytes);
            if (readBytes != 5) input.Position = pos + readBytes;
        }
        else
        {
            // Otherwise reads a byte at a time, so nothing past the integer is consumed.
            var errorIndicator = true;

            for (int i = 0; i < 5; i++)
            {
                var r = input.ReadByte();

                if (r < 0) break;

                value |= ((r & 0x7f) << (i * 7));
                if ((r & 0x80) == 0)
                {
                    errorIndicator = false;
                    break;
                }
            }
            if (errorIndicator) throw new InvalidOperationException("Failed to read 32 bits packed integer.");
        }

        return value;
    }

    /// <summary>
    /// This method uses utf16 code transform to utf8.
    /// </summary>
    /// <param name="pcb">The utf16 characters to encode in utf8.</param>
    /// <param name="cbLen">The count of characters to encode.</param>
    /// <param name="pbb">The buffer to use for encoding.</param>
    /// <param name="bbLen">The size of the buffer for the encoding.</param>
    /// <returns>The number of bytes written into the buffer.
    /// If there are no space on the buffer, the return will be negative of the value needed to continue.</returns>
    public unsafe static int Encode(char* pcb, int cbLen, byte* pbb, int bbLen)
    {
        if (cbLen == 0)
        {
            return 0;
        }
        else
        {
            // Each UTF-16 unit is encoded alone, so a surrogate half falls in the three-byte
            // range.
            var uc = (uint)*pcb;

            // There is not a clean way to walk through the valid codepoints.

            if (uc < 128) // 2^7, 1-byte(ASCII)
            {
                if (bbLen < 1) // Indicate that the target buffer was to small.
                    return -1;
                *pbb = (byte)uc;
                return 1;
            }
            else if (uc < 2048) // 2^11, 2-byte limit
            {
                if (bbLen < 2)
                    return -2;

                // The top 5 of 11 bits go after 110 and the low 6 bits after 10. For example,
                // U+00E9 becomes 0xC3 0xA9.
                var v = (TwoByteMark | ((uc>>6) & 0xff & ~TwoByteMask)) << 8;
                v |= ExtraByteMark | (uc & 0xff & ~ExtraByteMask);

                pbb[0] = (byte)(v >> 8);
                pbb[1] = (byte)v;
                return 2;
            }
            else if (uc < 65536) // 2^16, 3-byte limit
            {
                if (bbLen < 3)
                    return -3;

                var v = (ThreeByteMark | ((uc>>12) & 0xff & ~ThreeByteMask)) << 8;
                v |= ExtraByteMark | ((uc>>6) & 0xff & ~ExtraByteMask);

                pbb[0] = (byte)(v >> 8);
                pbb[1] = (byte)v;
                pbb[2] = (byte)(ExtraByteMark | (uc & ~ExtraByteMask));

                return 3;
            }
            else if (uc < 1114112) // 1114112, 4-byte limit
            {
                if (bbLen < 4)
                    return -4;

                var v = (FourByteMark | ((uc>>21) & 0xff & ~FourByteMask)) << 24;
                v |= (ExtraByteMark | ((uc>>12) & 0xff & ~ExtraByteMask)) << 16;
                v |= (ExtraByteMark | ((uc>>6) & 0xff & ~ExtraByteMask)) << 8;
                v |= ExtraByteMask | (uc & 0xff & ~ExtraByteMask);

                *(long*)pbb = v;
            }
            return -1; // Unkown (out of UTF8 limits)
        }
    }

    /// <summary>
    /// This method take bytes from a input buffer and transforms it to utf16.
    /// </summary>
    /// <param name="pbb">The bytes to decode.</param>
    /// <param name="ctx">The count of bytes available in <paramref name="pbb"/>, the number of bytes consumed,
    /// the second utf16 code if the character falls in the surrogate range, and the bytes that could not be decoded.</param>
    /// <returns>The utf16 representation of the utf8 bytes consumed.</returns>
    public unsafe static int Decode(byte* pbb, ref (int bbLen, ushort seq, char high, ulong bts) ctx)
    {
        // Cleared on every call, so callers can test it to see whether a second UTF-16 unit was
        // produced.
        ctx.high = '\0';

        if (ctx.bbLen < 1)
        {
            /// Indicates that the target buffer is empty.
            ctx.seq = 0;
            return -1;
        }

        // The result is at most 0x10FFFF, so a negative return always signals a short or
        // unreadable sequence.
        var first = (uint)*pbb;
        if(first < 128)
        {
            // Check it this in ASCII range.
            ctx.seq = 1;
            return (char)first;
        }

        var code = (byte)first;
        byte next, third, fourth, fifth, sixth;

        // Bits sequence analysis
        // <---110xxxxx-------10xxxxxx-->
        // BE XXX XXXX     BE XXXX XXXX
        if ((code & TwoByteMask) == TwoByteMark)
        {
            // Too few bytes for the announced sequence: the negative return gives the full length
            // needed, and seq is set to 1.
            if (ctx.bbLen < 2)
                return GetUnknown(-2, ref ctx, code, 1);

            else if (((next = *(++pbb)) & ExtraByteMask) != ExtraByteMark)
                return GetUnknown(-2, ref ctx, (ulong)(next << 8 | code), 2);

            first = (uint)((code & ~TwoByteMask) << 6  | (next & ~ExtraByteMask));
            ctx.seq = 2;
        }
        else if ((code & ThreeByteMask) == ThreeByteMark)
        {
            if (ctx.bbLen < 3)
                return GetUnknown(-3, ref ctx, code, 1);

            else if (((next = *(++pbb)) & ExtraByteMask) != ExtraByteMark)
                return GetUnknown(-3, ref ctx, (ulong)(next << 8 | code), 2);

            else if (((third = pbb[1]) & ExtraByteMask) != ExtraByteMark)
                return GetUnknown(-3, ref ctx, (ulong)(third << 16 | next << 8 | third), 3);

            first = (uint)((code & ~ThreeByteMask) << 12 | (next & ~ExtraByteMask) << 6
                    | (third & ~ExtraByteMask));
            ctx.seq = 3;
        }
        else if ((code & FourByteMask) == FourByteMark)
        {
            if (ctx.bbLen < 4)
                return GetUnknown(-4, ref ctx, code, 1);

            else if (((next = *(++pbb)) & ExtraByteMask) != ExtraByteMark)
                return GetUnknown(-4, ref ctx, (ulong)(next << 8 | code), 2);

            else if (((third = *(++pbb)) & ExtraByteMask) != ExtraByteMark)
                return GetUnknown(-4, ref ctx, (ulong)(third << 16 | next << 8 | code), 3);

            else if (((fourth = pbb[1]) & ExtraByteMask) != ExtraByteMark)
                return GetUnknown(-4, ref ctx, (ulong)(fourth << 24 | third << 16 | next << 8 | code), 4);

            first = (uint)((code & ~FourByteMask) << 18 | (next & ~ExtraByteMask) << 12
                    | (third & ~ExtraByteMask) << 6 | fourth & ~ExtraByteMask);

            if (first > ushort.MaxValue)
            {
                if (first > 1114111)
                    return GetUnknown(-4, ref ctx, (ulong)(fourth << 24 | third << 16 | next << 8 | code), 4);

                // Splits a supplementary code point into two units. For example, 0x1F600 gives
                // 0xD83D for this result and 0xDE00 in high.
                ctx.high = (char)((first & 1023) + 0xDC00); // 0xDC00..
                first = ((first - 65536) >> 10) + 0xD800; // 0xD800..
            }

            ctx.seq = 4;
        }
        else if ((code & FiveByteMask) == FiveByteMark)
        {
            if (ctx.bbLen < 5)
                return GetUnknown(-5, ref ctx, code, 1);

            else if (((next = *(++pbb)) & ExtraByteMask) != ExtraByteMark)
                return GetUnknown(-5, ref ctx, (ulong)(next << 8 | code), 2);

            else if (((third = *(++pbb)) & ExtraByteMask) != ExtraByteMark)
                return GetUnknown(-5, ref ctx, (ulong)(third << 16 | next << 8 | code), 3);

            else if (((fourth = *(++pbb)) & ExtraByteMask) != ExtraByteMark)
                return GetUnknown(-5, ref ctx, (ulong)(fourth << 24 | third << 16 | next << 8 | code), 4);

            else if (((fifth = pbb[1]) & ExtraByteMask) != ExtraByteMark)
                return GetUnknown(-5, ref ctx, (uint)(fourth << 24 | third << 16 | next << 8 | code) | (ulong)fifth << 32, 5);

            first = (uint)((code & ~FourByteMask) << 24 | (next & ~ExtraByteMask) << 18
                    | (third & ~ExtraByteMask) << 12 | (fourth & ~ExtraByteMask) << 6 
                    | fifth & ~ExtraByteMask);

            if (first > ushort.MaxValue)
            {
                if (first > 1114111)
                    return GetUnknown(-5,
                        ref ctx,
                        (uint)(fourth << 24 | third << 16 | next << 8 | code) | ((ulong)fifth << 32),
                        5);

                ctx.high = (char)((first & 1023) + 0xDC00); // 0xDC00..
                first = ((first - 65536) >> 10) + 0xD800; // 0xD800..
            }

            ctx.seq = 5;
        }
        else if ((code & SixByteMask) == SixByteMark)
        {
            if (ctx.bbLen < 6)
                return GetUnknown(-6, ref ctx, code, 1);

            else if (((next = *(++pbb)) & ExtraByteMask) != ExtraByteMark)
                return GetUnknown(-6, ref ctx, (ulong)(next << 8 | code), 2);

            else if (((third = *(++pbb)) & ExtraByteMask) != ExtraByteMark)
                return GetUnknown(-6, ref ctx, (ulong)(third << 16 | next << 8 | code), 3);

            else if (((fourth = *(++pbb)) & ExtraByteMask) != ExtraByteMark)
                return GetUnknown(-6, ref ctx, (ulong)(fourth << 24 | third << 16 | next << 8 | code), 4);

            else if (((fifth = *(++pbb)) & ExtraByteMask) != ExtraByteMark)
                return GetUnknown(-6, ref ctx, (uint)(fourth << 24 | third << 16 | next << 8 | code)| (ulong)fifth << 32, 5);

            else if (((sixth = pbb[1]) & ExtraByteMask) != ExtraByteMark)
                return GetUnknown(-6, ref ctx, (ulong)sixth << 40 | (uint)(fourth << 24 | third << 16 | next << 8 | code)
                        | (ulong)fifth << 32, 6);

            first = (uint)((code & ~FourByteMask) << 30
                    | (next & ~ExtraByteMask) << 24
                    | (third & ~ExtraByteMask) << 18
                    | (fourth & ~ExtraByteMask) << 12 
                    | (fifth & ~ExtraByteMask) << 6 
                    | fifth & ~ExtraByteMask);

            if (first > ushort.MaxValue)
            {
                if (first > 1114111)
                    return GetUnknown(-6, ref ctx,
                        (ulong)sixth << 40 | (uint)(fourth << 24 | third << 16 | next << 8 | code)
                            | (ulong)fifth << 32, 6);

                ctx.high = (char)((first & 1023) + 0xDC00); // 0xDC00..
                first = ((first - 65536) >> 10) + 0xD800; // 0xD800..
            }

            ctx.seq = 6;
        }
        else
            return GetUnknown(-7, ref ctx, code, 1);


        return (int)first;
    }

    /// <summary>
    /// Records the bytes seen so far, packed low byte first, together with their count for error
    /// reporting.
    /// </summary>
    private static int GetUnknown(
        // A negative response indicates buffer size needed to continue.
        int ret,
        ref (int bbLen, ushort seq, char high, ulong bts) ctx,
        ulong bytes,
        ushort len)
    {
        ctx.bts = bytes;
        ctx.seq = len;
        return ret;
    }

    /// <summary>
    /// Lists the unreadable bytes in decimal, lowest byte first.
    /// </summary>
    private static Exception CreateUnknown(ulong unknown, int count)
    {
        var args = count switch
        {
            1 => $"{unknown & 0xff}",
            2 => $"{unknown & 0xff}, {(unknown >> 8) & 0xff}",
            3 => $"{unknown & 0xff}, {(unknown >> 8) & 0xff}, {(unknown >> 16) & 0xff}",
            4 => $"{unknown & 0xff}, {(unknown >> 8) & 0xff}, {(unknown >> 16) & 0xff}, {(unknown >> 24) & 0xff}",
            5 => $"{unknown & 0xff}, {(unknown >> 8) & 0xff}, {(unknown >> 16) & 0xff}, {(unknown >> 24) & 0xff}, {(unknown >> 32) & 0xff}",
            _ => $"{unknown & 0xff}, {(unknown >> 8) & 0xff}, {(unknown >> 16) & 0xff}, {(unknown >> 24) & 0xff}, {(unknown >> 32) & 0xff}, {(unknown >> 40) & 0xff}",
        };

        return new FormatException("Unknown bytes decoding UTF8 string: " + args);
    }
}
