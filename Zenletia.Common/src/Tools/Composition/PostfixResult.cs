/*
 * Collects the results of a postfix traversal, grouping siblings produced at the same depth so
 * that a parent can read them when its turn comes. The stack holds every pushed node together with
 * its traversal level. levelBaseIndex marks the first entry of the group currently exposed.
 * Callers set TraversalLevel before storing a result through Value or Values. SetValue compares
 * that level with the top entry to decide whether the push opens a deeper group, returns to a
 * parent, or adds a sibling. Init must run first, because a default struct has no stack.
 */
using System;
using System.Collections.Generic;
using Zenletia.Common.AST;

namespace Zenletia.Common.Tools.Composition;

public partial struct PostfixResult
{
    private Entry[] stack;
    /// <summary>
    /// -1 means the stack is empty.
    /// </summary>
    private int /* top of stack */ topIndex;
    private int levelBaseIndex;
    private int /* current level */ currentLevel;

    /// <summary>
    /// Depth of the node being processed; it is set by the caller and compared with entry levels.
    /// </summary>
    internal int TraversalLevel;

    internal void Init()
    {
        stack = new Entry[4];
        topIndex = -1;
        TraversalLevel = 0;
    }
    internal void Done()
    {
        TraversalLevel = -1;
    }

    /// <summary>
    /// Children are visible only while the traversal sits above their level. For example, children
    /// pushed at level 2 give a nonzero count when the parent at level 1 asks, and 0 at level 2.
    /// </summary>
    public int Count => TraversalLevel >= currentLevel? 0: topIndex - levelBaseIndex + 1;

    public ICompound this[int index]
    {
        get
        {
            int position;
            // The index is relative to the current group, so 0 maps to levelBaseIndex.
            if (index < 0 || TraversalLevel >= currentLevel || (position = index + levelBaseIndex) > topIndex)
                throw new IndexOutOfRangeException($"{index} is out of range.");

            ref var entry = ref stack[position];
            // The entry is flagged as read by the caller.
            entry.Accessed = true;
            return entry.Node;
        }
    }

    internal ICompound Value
    {
        set => this.SetValue(value);
    }

    internal ICompound[] Values
    {
        set => this.SetValue(value);
    }
    private bool SetValue(ICompound value)
    {
        var stack = this.stack;
        if (topIndex >= 0)
        {
            int valueCount; // values count
            List<ICompound> deattachedProgeny = null;
            ref var entry = ref stack[topIndex];

            // The traversal is deeper than the top node, so this value opens a new group. The old
            // base is saved in the top entry so it can be restored later.
            if (TraversalLevel > entry.Level)
            {
                // Node has a new parent
                if (value == null)
                    return false;

                valueCount = 1; // value being pushed

                // Save subjacent stack base
                entry.LevelBaseIndex = levelBaseIndex;
                levelBaseIndex = topIndex + 1;
            }
            else if (TraversalLevel < entry.Level)
            {
                // Back to this parent
                valueCount = value == null ? 0 : 1; // value being pushed
                // The helper may change valueCount and return nodes that must be pushed back after
                // the value.
                deattachedProgeny = this.CleanUpCurrentLevel(ref entry, ref valueCount);
            }
            else
                // Just another child of current node
                valueCount = 1;

            var capacity = stack.Length;
            // The capacity is doubled only once, so room is assumed for at most the current
            // capacity of extra values.
            if (capacity - (topIndex + 1) < valueCount) // is more room needed?
            {
                // Stack size updated with O(lgN).
                Array.Resize(ref stack, capacity * 2);

                // Update class field consequently.
                this.stack = stack;
            }

            if (value != null)
                Push(value);

            if (deattachedProgeny != null)
            {
                foreach (var item in deattachedProgeny)
                    Push(item);
                // True only when detached nodes were re-pushed.
                return true;
            }
        }
        else if (value != null)
            Push(value);

        return false;
    }
    private bool SetValue(ICompound[] values)
    {
        var valuesLength = values?.Length ?? 0;
        var valuesEmpty = valuesLength == 0;
        List<ICompound> deattachedProgeny = null;

        if (topIndex >= 0)
        {
            ref var entry = ref stack[topIndex];

            if (TraversalLevel > entry.Level)
            {
                // Node has a new parent
                if (valuesEmpty)
                    return false;

                // Save subjacent stack base
                entry.LevelBaseIndex = levelBaseIndex;
                levelBaseIndex = topIndex + 1;
            }
            else if (TraversalLevel < entry.Level)
                // Back to this parent
                deattachedProgeny = this.CleanUpCurrentLevel(ref entry, ref valuesLength);
        }

        // Capacity rounds up to a power of two. For example, a requirement of 5 gives ceil(log2 5)
        // = 3, so the array grows to 8. The field is resized directly here, so no write-back is
        // needed.
        var requiredCapacity = topIndex + 1 + valuesLength;
        if (requiredCapacity > stack.Length)
        {
            // Calculate the next power of two which is greater than or equal to num greater than or equal to N
            double log2 = Math.Ceiling(Math.Log(requiredCapacity, 2));
            int closestPowerOfTwo = (int)(Math.Pow(2, log2));

            //// Stack size updated with O(lgN).
            Array.Resize(ref stack, closestPowerOfTwo);
        }

        if (values != null)
        {
            foreach (var value in values)
            {
                Push(value);
            }
        }

        if (deattachedProgeny != null)
        {
            foreach (var item in deattachedProgeny)
            {
                Push(item);
            }
        }

        // Always false, unlike the single-value overload.
        return false;
    }

    private void Push(ICompound node)
    {
        ref var entry = ref stack[++topIndex];
        entry.Node = node;
        entry.Level = (ushort)TraversalLevel;
        entry.Accessed = false;
        entry.LevelBaseIndex = levelBaseIndex;

        // The first entry of a group fixes the level at which Count starts exposing it.
        if (topIndex == levelBaseIndex)
            currentLevel = TraversalLevel;
    }

    /// <summary>
    /// Passing null makes SetValue push no value of its own. Only nodes handed back by level
    /// cleanup on the way up are re-pushed; a deeper or empty stack changes nothing.
    /// </summary>
    internal bool PromoteDanglingNodes() => this.SetValue((ICompound)null);

    private struct Entry
    {
        public ICompound Node;
        public int LevelBaseIndex;
        public ushort Level;
        public bool Accessed;
    }
}
