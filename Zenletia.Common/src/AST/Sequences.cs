namespace Zenletia.Common.AST;

using System.Collections.Immutable;
using Miberia.Common.Collections;
using Zenletia.Common.Tools;

#region Base classes

public interface ISequence
{
    IAst this[int index] { get; }
    int Count { get; }
}

public interface ISequence2 : ISequence
{
    /// <summary>
    /// isAfter picks the separator after the item rather than the one before it.
    /// </summary>
    Atom this[int index, bool isAfter] { get; }
}

internal interface ISequenceWithKind : ISequence
{
    SlotKind Kind { get; }
}

internal interface ISequenceWithText
{
    Sequence<IComment> RemoveText();
}

public partial interface ISequence<out TItem> : ISequence where TItem : class, IAst
{
    TItem First { get; }
    TItem Last { get; }
    new TItem this[int index] { get; }
    new int Count { get; }
}

public partial interface ISequence<out TItem, out TSeparator> : ISequence2, ISequence<TItem>
    where TItem : class, IAst where TSeparator : Atom
{
    new TSeparator this[int index, bool isAfter] { get; }
    /// <summary>
    /// True when the sequence ends with a separator after its last item.
    /// </summary>
    bool HasClosingSeparator { get; }
}

/// <summary>
/// Of0 to Of4 give fixed small counts and must equal their numeric values; OfN covers larger
/// counts.
/// </summary>
internal enum SeqKind : byte
{
    Of0 = 0,
    Of1 = 1,
    Of2 = 2,
    Of3 = 3,
    Of4 = 4,
    OfN = 5,
    WithComment = 6,
}

/// <summary>
/// Sequence kinds have bit 128 set, so a single bit test tells sequences from other slots.
/// </summary>
internal enum SlotKind : byte
{
    Empty = 0,
    Atom = 1,
    Compound = 2,
    Option = 3,
    Choice = 4,
    Sequence1 = 133,
    Sequence2 = 134,
    Sequence = 128,
    Class = Choice,
    One = Option,
    /// <summary>
    /// Or-ed into a sequence kind, it leaves that kind as it is: slot readers test for Sequence1
    /// and Sequence2 by value, and for sequences by bit 128.
    /// </summary>
    Node = Sequence,
}

#endregion
