using System;
using System.Text;

namespace Zenletia.Parsers.Coco;

/// <summary>
/// Source of characters for a scanner. Positions are byte offsets in the input, so they can be
/// handed back to Reset and GetSlice.
/// </summary>
public abstract class Buffer : IDisposable
{
    /// <summary>
    /// One above the largest char, so it never collides with a character read.
    /// </summary>
    public const int EOF = char.MaxValue + 1;

    public abstract int Read();
    public abstract int Peek();
    public abstract int Peek(int len, char[] buf);
    public abstract int Pos { get; set; }
    public abstract Encoding Encoding { get; }

    /// <summary>
    /// Lock and Unlock bracket the reading of a token, so the buffer keeps its text for GetSlice.
    /// </summary>
    public abstract void Lock();
    public abstract void Unlock();
    public abstract void GetSlice(int beg, int end, StringBuilder sb);
    public abstract void Reset(int position);

    public virtual void Reset() => Reset(0);

    /// <summary>
    /// The scanner reading this buffer; a buffer that replaces itself hands the new one to it.
    /// </summary>
    internal IBufferOwner Owner { get; set; }

    public void Dispose()
    {
        DisposeImpl(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void DisposeImpl(bool disposing) { }
}
