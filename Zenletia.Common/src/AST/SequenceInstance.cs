using System;

namespace Zenletia.Common.AST;

/// <summary>
/// Sequence without separators (obsolete).
/// </summary>
#pragma warning disable CS0618 // Type or member is obsolete
[Obsolete("Use Builder class instead.")]
public sealed class SequenceInstance<TItem> : Sequence.Builder<TItem>
    where TItem : class, IAst
{
    /// <summary>
    /// Passes zero as the base builder's initial capacity.
    /// </summary>
    public SequenceInstance()
        : base(capacity: 0)
    {
    }
}

/// <summary>
/// Sequence with separators (obsolete).
/// </summary>
[Obsolete("Use Builder class instead.")]
public sealed class SequenceInstance<TItem, TSep> : Sequence.Builder<TItem, TSep>
    where TItem : class, IAst
    where TSep : Atom
{
    /// <summary>
    /// Same zero-capacity start as the separator-free variant.
    /// </summary>
    public SequenceInstance()
        : base(capacity: 0)
    {
    }
}
#pragma warning restore CS0618
