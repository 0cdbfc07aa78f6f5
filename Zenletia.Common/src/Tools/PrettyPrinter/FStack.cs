/*
 * Growable array stack, kept as a value type, that returns references to its slots so callers can
 * fill or update entries in place. Copying the struct copies top but shares the same backing
 * array.
 */
using System;
using System.Runtime.CompilerServices;

namespace Zenletia.Common.Tools.PrettyPrinter;

internal struct FStack<T>
{
    private T[] stack;
    private int top;

    /// <summary>
    /// Sets top to -1 so the first Push returns index 0; clearEntries zeroes the array to drop the
    /// references it holds.
    /// </summary>
    internal void Init(bool clearEntries = false)
    {
        top = -1;
        if (clearEntries && stack != null)
            Array.Clear(stack, 0, stack.Length);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool IsEmpty() { return top < 0; }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal int GetCount() { return top + 1; }

    internal ref T Push(out int index)
    {
        if (stack == null)
        {
            stack = new T[4];
            var values = stack;
            return ref values[index = ++top];
        }
        else
        {
            int size = stack.Length;
            // Grows when the incremented top reaches the length: with length 4 and top 3, the push
            // resizes the array to 8 and returns slot 4.
            if (size == ++top) Array.Resize(ref stack, size * 2);
            var values = stack;
            return ref values[index = top];
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal ref T Pop()
    {
        // Returns the popped slot by reference; its value stays in the array until it is
        // overwritten or cleared.
        var values = stack;
        return ref values[top--];
    }

    public void Pop(int count, bool clear = false)
    {
        if (count > 0)
        {
            var oldTop = top;
            // With top 5 and count 2, top becomes 3, and clearing zeroes indexes 4 and 5.
            top -= count;
            if (clear)
                Array.Clear(stack, top + 1, oldTop - top);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal ref T Peek()
    {
        return ref stack[top];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal ref T Peek(int index)
    {
        return ref stack[index];
    }
}
