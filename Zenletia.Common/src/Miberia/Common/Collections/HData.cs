/*
 * Packs a small index into the low bits of a handle value and marks the result with the top bit,
 * so that GetIndex can later split the word back into its handle part and its index part.
 */
using System;

namespace Miberia.Common.Collections;

public static class HData
{
    private const uint IndexFlag = 0x8000_0000;
    
    public static uint SaveIndex(this uint handle, uint index, int indexBitCount)
    {
        if (index > (uint)~(-1 << indexBitCount))
            throw new InvalidOperationException($"Index can't be stored in {indexBitCount} bits.");

        if (handle > (uint)(int.MaxValue >> indexBitCount))
            throw new InvalidOperationException($"Handle does not have space to hold {indexBitCount} bits.");
        
        if ((handle & IndexFlag) != 0)
            throw new InvalidOperationException("Handle already has an index.");
        
        // With indexBitCount 4, handle 5 and index 3 this gives 0x80000053, and GetIndex on that
        // value returns 3 with hData 5.
        return (handle << indexBitCount) | index | IndexFlag;
    }

    public static uint GetIndex(this uint handle, int indexBitCount, out uint hData)
    {
        if ((handle & IndexFlag) == 0)
            throw new InvalidOperationException("Handle does not have an index.");

        var data = (handle & ~IndexFlag) >> indexBitCount;
        var idx = handle & ~(uint.MaxValue << indexBitCount);
        hData = data;
        
        return idx;
    }
}
