/*
 * Builds a sequence whose items are kept apart by separator atoms, with a separator list kept next
 * to the item list. The separator list comes from the origin sequence, and while it is null no
 * separators are tracked. Each add, insert and remove on the items is followed by a matching
 * change to that list. End-of-line comments on an item go onto the separator after it.
 */
using System;
using System.Collections.Generic;
using Miberia.Common.Collections;

namespace Zenletia.Common.AST;

public class SequenceBuilder<TItem, TSep>: SequenceBuilderBase<TItem, Sequence<TItem, TSep>>
    where TItem : class, IAst where TSep : Atom, IAst
{
    private readonly ArrayList<TSep>? separators;
    private TSep? separator;

    public SequenceBuilder(Sequence<TItem, TSep>? origin = null)
        : base(origin, origin?.GetItems())
    {
        separators = origin?.GetSeparators();
    }

    protected override void AddImpl(TItem item, IAstBuilder<TItem> builder)
    {
        base.AddImpl(item, builder);
        AddSeparator(added: 1);
    }

    private void AddSeparator(int added)
    {
        if (separators is not null)
        {
            // items.Count already includes the new items; if the count before them equals the
            // separator count, one fewer separator is added, e.g. 0 items and 0 separators plus 3
            // added gives 3 - 3 - 0 = 0, so 2 separators join 3 items.
            added = added - ((items.Count - added - separators.Count) == 0 ? 1 : 0);
            var sep = Separator;
            while (added-- > 0)
                separators.Add(sep);
        }
    }

    /// <summary>
    /// Created on first use, and the same instance is then reused for every separator this builder
    /// adds.
    /// </summary>
    private TSep Separator => separator ??= SeparatorFactory<TSep>.NewSeparator();

    protected override void AppendCommentsToItem(
        ref List<IComment>? comments, int idx, bool atEnd)
    {
        TSep? separator;
        // When a separator follows the item, the comments are attached to it as end-of-line
        // comments and the reference is cleared; otherwise the base class places them.
        if (atEnd && separators is not null && idx < separators.Count && (separator = separators[idx]) is not null)
        {
            separators[idx] = (TSep)separator.AppendComments(comments, atEnd ? CommentPos.EndOfLine : CommentPos.BeginOfLine, CopyTrackerToken);
            comments = null;
        }
        else
            base.AppendCommentsToItem(ref comments, idx, atEnd);
    }

    protected override void InsertImpl(int itemIndex, TItem item)
    {
        // Decided before the base insert, which changes the count.
        var appending = itemIndex == items.Count;
        base.InsertImpl(itemIndex, item);

        // Example: items a,b with separator s; appending c at index 2 gives 3 items and 1
        // separator, so a new separator goes at index 1, between b and c; an insert elsewhere puts
        // it at the item's index.
        if (separators is not null && items.Count - separators.Count > 1)
            separators.Insert(appending ? itemIndex - 1: itemIndex, Separator);
    }

    protected override void PrepareSpace(int count)
    {
        base.PrepareSpace(count);
        AddSeparator(count);
    }

    protected override void AddRangeImpl(IEnumerable<TItem> moreItems)
    {
        var prior = items.Count;
        base.AddRangeImpl(moreItems);
        AddSeparator(added: items.Count - prior);
    }

    protected override void RemoveImpl(int itemIndex)
    {
        base.RemoveImpl(itemIndex);
        if (separators is not null)
        {
            // Removing an item drops the separator after it, but for the last item (index equal to
            // the separator count) the one before it goes, e.g. removing c from a,b,c with s0,s1
            // drops s1.
            var seps = separators.Count;
            if (seps > 0)
                if (itemIndex < seps)
                    separators.RemoveAt(itemIndex);
                else if (itemIndex == seps)
                    separators.RemoveAt(itemIndex - 1);
        }
    }

    private protected override Sequence<TItem, TSep> BuildSequence()
    {
        if (seqComments is not null and { Count: >0 })  // Must explicitly put at begin
            return Sequence<TItem, TSep>.Create(BuildEmptyAtom());
        else if (items.Count == 0)
            return Sequence<TItem, TSep>.Empty;
        else if (Origin is not null && separators is not null && separators.Count > 0)
            return Sequence<TItem, TSep>.CreateFromBuilder(items, separators);
        // Reached for a builder without an origin or without tracked separators, so no separator
        // list is passed.
        return Sequence<TItem, TSep>.CreateFromBuilder(items, null);
    }
}
