/*
 * Walks the item list and the builder list in step, yielding each item paired with the builder at
 * the same position; both enumerators are supplied by the caller.
 */
using System.Collections;
using System.Collections.Generic;
using Miberia.Common.Collections;

namespace Zenletia.Common.AST;

public struct SequenceBuilderEnumerator<TItem>: IEnumerator<SequenceBuilderEnumerator<TItem>.Pair>
    where TItem: IAst
{
    private ArrayList<TItem>.Enumerator itemEnum;
    private ArrayList<IAstBuilder<TItem>>.Enumerator builderEnum;

    public SequenceBuilderEnumerator(
        ArrayList<TItem>.Enumerator itemEnum,
        ArrayList<IAstBuilder<TItem>>.Enumerator builderEnum)
    {
        this.itemEnum = itemEnum;
        this.builderEnum = builderEnum;
    }

    public Pair Current => new(itemEnum.Current, builderEnum.Current);

    object? IEnumerator.Current => Current;

    public void Dispose() {}

    /// <summary>
    /// Because &amp;&amp; short-circuits, the builder enumerator is not advanced once the items are
    /// exhausted, and a shorter builder list ends the walk early.
    /// </summary>
    public bool MoveNext() => itemEnum.MoveNext() && builderEnum.MoveNext();

    public void Reset() 
    {
        itemEnum.MoveNext();
        builderEnum.MoveNext();
    }

    /// <summary>
    /// Holds one item and the builder at its position; Builder may be null.
    /// </summary>
    public struct Pair
    {
        public readonly TItem Item;
        public readonly IAstBuilder<TItem>? Builder;

        internal Pair(TItem item, IAstBuilder<TItem>? builder)
        {
            Item = item;
            Builder = builder;
        }
    }
}
