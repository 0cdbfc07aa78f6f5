using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace Miberia.Common.Hash;

/// <summary>
/// Simple class used to generate a hash code based on a combination of values using
/// the provided <see cref="HashAlgorithm" />
/// </summary>
public struct Hasher : IDisposable
{
    private const long GoldenNumber64 = 4609965796441454209L;
    private const int  GoldenNumber32 = -1684539775;

    private const int Djb2Base = 5381;

    private readonly HashAlgorithm algorithm;
    private byte[] buffer;
    private int bufPos;
    private Encoder encoder;

    public Hasher(HashAlgorithm algorithm)
    {
        this.algorithm = algorithm;
        buffer = null;
        bufPos = -1;
        encoder = null;
    }

    public void Dispose() => algorithm?.Dispose();

    /// <summary>
    /// Sends any pending bytes to the algorithm before handing out space, so each Write starts at
    /// position 0. The buffer is replaced only when a larger size is needed. The first call
    /// allocates it, even for size 0.
    /// </summary>
    private byte[] GetBuffer(int size)
    {
        if(buffer == null)
        {
            bufPos = 0;
            return buffer = new byte[Math.Max(size, 4)];
        }
        else
        {
            algorithm.TransformBlock(buffer, 0, bufPos, null, 0);
            bufPos = 0;
            var len = buffer.Length;
            if (size <= len)
                return buffer;
            return buffer = new byte[size];
        }
    }

    /// <summary>
    /// Values are laid out little-endian, so the hash is the same on any platform.
    /// </summary>
    public void Write(ulong value)
    {
        var bt = GetBuffer(8);
        bt[bufPos++] = (byte)((value) & 0xff);
        bt[bufPos++] = (byte)((value = value >> 8) & 0xff);
        bt[bufPos++] = (byte)((value = value >> 8) & 0xff);
        bt[bufPos++] = (byte)((value = value >> 8) & 0xff);
        bt[bufPos++] = (byte)((value = value >> 8) & 0xff);
        bt[bufPos++] = (byte)((value = value >> 8) & 0xff);
        bt[bufPos++] = (byte)((value = value >> 8) & 0xff);
        bt[bufPos++] = (byte)((value = value >> 8) & 0xff);
    }

    public void Write(long value) => Write((ulong)value);

    public void Write(uint value)
    {
        var bt = GetBuffer(4);
        bt[bufPos++] = (byte)((value) & 0xff);
        bt[bufPos++] = (byte)((value = value >> 8) & 0xff);
        bt[bufPos++] = (byte)((value = value >> 8) & 0xff);
        bt[bufPos++] = (byte)((value = value >> 8) & 0xff);
    }

    public void Write(int value) => Write((uint)value);

    public void Write(byte[] value) => Write(value, 0, value.Length);

    public void Write(byte[] value, int pos, int count)
    {
        // Pending bytes go first, so the input keeps its order.
        if (bufPos > 0) GetBuffer(0);
        algorithm.TransformBlock(value, pos, count, null, 0);
    }

    public unsafe void Write(ReadOnlySpan<char> value)
    {
        var encoder = this.encoder ?? (this.encoder = Encoding.UTF8.GetEncoder());
        var len = value.Length;
        // At most 100 bytes are staged at once; longer text is hashed in several blocks. A char
        // takes up to 3 bytes, so short text fits in one block.
        int bufLen = Math.Min(100, value.Length * 3);
        var bt = GetBuffer(bufLen);

        if (len > 0)
        {
            fixed (char* buf = &value.GetPinnableReference())
            fixed (byte* p = bt)
            {
                int i = 0;

                for (;;)
                {
                    // cbsize is the byte count here, despite its name, because the out arguments
                    // go in the order chars then bytes.
                    encoder.Convert(buf + i, len, p + bufPos, bufLen - bufPos, false, out var cchsize, out var cbsize, out bool completed);
                    
                    if (completed)
                    {
                        // We haven't fill the buffer. Wait next chunk to be encoded for send the data.
                        bufPos += cbsize;
                        break;
                    }

                    // The buffer is full. Lets send some of data, and try to convert the missing part of value.
                    algorithm.TransformBlock(bt, 0, cbsize + bufPos, null, 0);
                    i += cchsize;
                    len -= cchsize;
                    bufPos = 0;
                }
            }
        }
    }

    /// <summary>
    /// Finishes the hash and resets the algorithm, so the same instance can be used again.
    /// </summary>
    public byte[] GetHash()
    {
        if (bufPos < 0)
            algorithm.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        else
            algorithm.TransformFinalBlock(buffer, 0, bufPos);
        if (bufPos > 0) bufPos = 0;

        var ret = algorithm.Hash;

        algorithm.Initialize();
        return ret;
    }

    /// <summary>
    /// This method provices the same result as when mulyiplying for (2^N + 1),
    /// as it is optimized by the runtime. <br />
    /// This is extremelly simple and fast, but doesn't guarantee a good distribution of the hash
    /// on all possible values.
    /// </summary>
    /// <param name="lhs">Left operand.</param>
    /// <param name="rhs">Right operand.</param>
    /// <returns>Bitwise, simple combination of both numbers with distribution
    /// similar as the opposite multiplication operator.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int SimpleCombine(int lhs, int rhs) => (lhs << 1) + lhs + rhs;

    public static int Combine<T>(T obj, int hash)
        where T: class
    {
        hash *= GoldenNumber32;
        return obj == null ? hash : hash + obj.GetHashCode();
    }

    public static int StartDjb2Hash() => Djb2Base;

    /// <summary>
    /// DJB2 step: hash * 33 + value.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int ContinueDjb2Hash1(int hash, int value) => ((hash << 5) + hash) + value;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int ContinueDjb2Hash2(int hash, int value) => ((hash << 5) + hash) ^ value;
}
