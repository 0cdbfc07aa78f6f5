using System.Collections.Generic;
using Zenletia.Common.AST;

namespace Zenletia.Common.Tools.Composition;

public partial struct PostfixResult
{
    /// <summary>
    /// Pops the level <paramref name="entry"/> (the top entry) belongs to and returns its nodes that
    /// were never read through the indexer, in stack order, or null if all were read; their number
    /// is added to <paramref name="valueCount"/>. The base and level of the level below are restored
    /// from its top entry, where they were saved when this level started.
    /// </summary>
    private List<ICompound> CleanUpCurrentLevel(ref Entry entry, ref int valueCount)
    {
        List<ICompound> deattachedProgeny = null;
        var baseIndex = entry.LevelBaseIndex;

        for (int i = baseIndex; i <= topIndex; i++)
        {
            ref var child = ref stack[i];
            if (!child.Accessed)
                (deattachedProgeny ??= new List<ICompound>()).Add(child.Node);
            child.Node = null;
        }

        topIndex = baseIndex - 1;
        if (topIndex >= 0)
        {
            ref var below = ref stack[topIndex];
            levelBaseIndex = below.LevelBaseIndex;
            currentLevel = below.Level;
        }
        else
            levelBaseIndex = 0;

        if (deattachedProgeny != null)
            valueCount += deattachedProgeny.Count;
        // Values deeper than the level below open their own level, as under a new parent.
        if (valueCount > 0 && topIndex >= 0 && TraversalLevel > stack[topIndex].Level)
            levelBaseIndex = topIndex + 1;
        return deattachedProgeny;
    }
}
