using Zenletia.Common.AST;
using Zenletia.Common.Visitor;
using Miberia.Common.Collections;
using Miberia.Common.Tools;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Zenletia.Common.Tools.Composition;

/// <summary>
/// Base class for all the types of delegates that selects multiple delegates.
/// </summary>
internal class SelectorDelegate {
    /// <summary>
    /// Helper static method that copies the parts of another delegate.
    /// </summary>
    /// <typeparam name="T">
    /// The type of the delegate whose parts to copy.
    /// </typeparam>
    /// <param name="source">
    /// The delegate whose parts are to be copied.
    /// </param>
    /// <param name="parts">
    /// Reference to the collection of parts to contain the copies.
    /// </param>
    /// <param name="count">
    /// Reference to the current count of parts. Upon return it will equal the
    /// old count plus the number of parts copied.
    /// </param>
    /// <param name="extraSpace">
    /// Extra capacity in <paramref name="parts"/> to be used after the call
    /// assuming it returns.
    /// </param>
    /// <param name="maxCount">
    /// The count beyond which it would no longer be "performant" to keep
    /// copying.
    /// </param>
    /// <param name="isKeyed">
    /// <see langword="true"/> if each part can have its own key and
    /// <c>false</c> if each part has the same keys as the composed
    /// delegate.
    /// </param>
    /// <param name="mayMutate">
    /// <see langword="true"/> if the caller is allowed to mutate
    /// <paramref name="parts"/> as oppose to copying it.
    /// </param>
    /// <exception cref="InvalidOperationException">
    /// The number of parts exceeds <paramref name="maxCount"/>.
    /// </exception>
    internal static void CopyParts<T>(
        IComposedDelegate<T> source,
        ref T[] parts,
        ref int count,
        int extraSpace,
        int maxCount,
        bool? isKeyed,
        bool mayMutate) {

        // This copies parts from source into parts, starting at index count, and advances count by
        // the number copied.
        var srcCount = source.Count;

        // For example, with 3 existing parts, 4 in source and 1 extra slot, requiredCount is 8.
        var requiredCount = srcCount + count + extraSpace;

        // The limit is enforced only when isKeyed is null, or when neither side is keyed. A keyed
        // composition may grow past maxCount.
        if (requiredCount > maxCount) {
            if (isKeyed == null || (isKeyed == false && source.IsKeyed == false))
                throw new InvalidOperationException(
                    $"Composed delegate cannot have more than {maxCount} parts.");
        }

        // Growing allocates a new array of exactly requiredCount, so the caller's old array is
        // left untouched. Otherwise, when mutation is not allowed, the array is cloned before
        // writing so a shared array keeps its contents.
        if (parts is null || requiredCount > parts.Length)
            Array.Resize(ref parts, requiredCount);
        else if (!mayMutate)
            parts = (T[])parts.Clone();

        var srcParts = source.Parts;

        // A source without a backing array is read through its indexer, one part at a time.
        if (srcParts is null) {
            for (int i = 0; i < srcCount; ++i)
                parts[count++] = source[i];
        }
        else {
            // The copy starts at the old count, so existing parts are preserved and the extra
            // space stays at the end.
            Array.Copy(srcParts, 0, parts, count, srcCount);
            count += srcCount;
        }
    }
}

/// <summary>
/// Base class for all types of selector for visit delegates.
/// </summary>
/// <typeparam name="TContext">
/// The type of the visit context.
/// </typeparam>
internal abstract class SelectorDelegate<TContext> :
    ISelectableAstDelegate<TContext>,
    IComposableDelegate<ISelectableAstDelegate<TContext>, IApplicableAstDelegate<TContext>>,
    IComposedDelegate<IApplicableAstDelegate<TContext>>
    where TContext : ICompositeAwareContext {

    /// <summary>
    /// See <see cref="IWellKnownDelegate.Delegator"/>.
    /// </summary>
    Type IWellKnownDelegate.Delegator => throw new NotSupportedException();

    /// <summary>
    /// See <see cref="IOrderableAstDelegate{TContext}.Priority"/>.
    /// </summary>
    int IOrderableAstDelegate<TContext>.Priority => 0;

    /// <summary>
    /// See <see cref="ISelectableAstDelegate{TContext}.Select(IAst, TContext, out uint)"/>
    /// </summary>
    public abstract bool Select(IAst node, TContext context, out uint hLocalCtx);
    /// <summary>
    /// The implementation strips this selector's index from the handle it is given, leaving the
    /// handle the selected part expects.
    /// </summary>
    private protected abstract IApplicableAstDelegate<TContext> GetSelected(ref uint hLocalCtx);

    /// <summary>
    /// See <see cref="IComposableDelegate{TSelectable, TPart}.Compose(TPart, bool)"/>.
    /// </summary>
    public abstract ISelectableAstDelegate<TContext> Compose(
        IApplicableAstDelegate<TContext> newDelegate,
        bool mayMutate);

    /// <summary>
    /// See <see cref="IComposableDelegate{TSelectable, TPart}.Compose(IComposedDelegate{TPart}, bool)"/>.
    /// </summary>
    public abstract ISelectableAstDelegate<TContext> Compose(
        IComposedDelegate<IApplicableAstDelegate<TContext>> composed,
        bool mayMutate);

    /// <summary>
    /// See <see cref="IList.Count"/>.
    /// </summary>
    public abstract int Count { get; }

    /// <summary>
    /// See <see cref="IList.this[int]"/>.
    /// </summary>
    public abstract IApplicableAstDelegate<TContext> this[int index] { get; }

    /// <summary>
    /// See <see cref="Visitor.IDelegate{TNode,TContext}.Action(TNode, TContext)"/>
    /// </summary>
    void IDelegate<IAst, TContext>.Action(
        IAst obj,
        TContext ctx,
        uint hLocalCtx) => GetSelected(ref hLocalCtx).Action(obj, ctx, hLocalCtx);

    /// <summary>
    /// See <see cref="IVisitorDelegate{TNode, TContext}.AfterChildren(TNode, TContext)"/>
    /// </summary>
    void IVisitorDelegate<IAst, TContext>.AfterChildren(
        IAst obj,
        TContext ctx,
        uint hLocalCtx) =>
        GetSelected(ref hLocalCtx).AfterChildren(obj, ctx, hLocalCtx);

    /// <summary>
    /// See <see cref="IVisitorDelegate{TNode, TContext}.BeforeChildren(TNode, TContext)"/>
    /// </summary>
    void IVisitorDelegate<IAst, TContext>.BeforeChildren(
        IAst obj,
        TContext ctx,
        uint hLocalCtx) =>
        GetSelected(ref hLocalCtx).BeforeChildren(obj, ctx, hLocalCtx);

    /// <summary>
    /// See <see cref="IVisitorDelegate{TNode, TContext}.EnterNode(TNode, TContext)"/>
    /// </summary>
    uint IVisitorDelegate<IAst, TContext>.EnterNode(
        IAst obj,
        TContext ctx,
        uint hLocalCtx) {

        // GetSelected rewrites its ref argument, so it works on a copy. The visitor gets back the
        // handle it passed in, which still carries the index for the later calls.
        uint prevHLocalCtx = hLocalCtx;
        GetSelected(ref prevHLocalCtx).EnterNode(obj, ctx, prevHLocalCtx);
        return hLocalCtx;
    }

    /// <summary>
    /// See <see cref="IVisitorDelegate{TNode, TContext}.ExitNode(TNode, TContext)"/>
    /// </summary>
    void IVisitorDelegate<IAst, TContext>.ExitNode(
        IAst obj,
        TContext ctx,
        uint hLocalCtx) => GetSelected(ref hLocalCtx).ExitNode(obj, ctx, hLocalCtx);

    /// <summary>
    /// See <see cref="IVisitorDelegate{TNode, TContext}.Cleanup(TNode, TContext)"/>
    /// </summary>
    public virtual void Cleanup(IAst obj, TContext ctx, uint hLocalCtx) {
        // Flag to tell if the visitor delegate will handle it's internal state.
        // If true we need to dispose of the state.
        bool clean = true;

        // If GetSelected throws, clean is still true and the exception is swallowed. An exception
        // from the selected part's Cleanup propagates, because clean is false by then.
        try {
            var selected = GetSelected(ref hLocalCtx);

            // If the call doesn't throw then this state will get handled
            // somewhere further up the stack or by the client when or if it
            // decides to use the context again.
            clean = false;

            selected.Cleanup(obj, ctx, hLocalCtx);
        }
        catch when (clean) {
            // nop
        }
    }

    /// <summary>
    /// See <see cref="Zenletia.Common.Tools.Composition.IComposedDelegate{TPart}.CompositionComplete(IEqualityComparer{object})"/>.
    /// </summary>
    public virtual ISelectableAstDelegate<TContext> CompositionComplete(
        IEqualityComparer<object> keyComparer) => this;

    /// <summary>
    /// See <see cref="Zenletia.Common.Tools.Composition.IComposedDelegate{TPart}.IsKeyed"/>.
    /// </summary>
    public virtual bool IsKeyed => false;

    /// <summary>
    /// See <see cref="Zenletia.Common.Tools.Composition.IComposedDelegate{TPart}.Parts"/>
    /// </summary>
    public virtual IApplicableAstDelegate<TContext>[]? Parts => null;
}


/// <summary>
/// Base delegate type for delegates that select between 2 other delegates.
/// </summary>
/// <typeparam name="TContext">
/// The type of the visit context.
/// </typeparam>
/// <remarks>
/// For efficiency the 2 other parts are stored in fields. If this class does
/// not exist then we would haave 3 extended delegates for 2 parts. With this
/// class we have 1 extended delegate for 2 parts.
/// </remarks>
internal class SelectorOf2Delegate<TContext>
    : SelectorDelegate<TContext>
    , IDumpableDelegate
    where TContext : ICompositeAwareContext {

    // Bits needed to store the index of the selected delegate. Must be
    // possible to store 0 and Count.
    private protected const int IndexBits = 1;

    /// <summary>
    /// The first candidate delegate.
    /// </summary>
    protected IApplicableAstDelegate<TContext> a;

    /// <summary>
    /// The second candidate delegate.
    /// </summary>
    protected IApplicableAstDelegate<TContext> b;

    /// <summary>
    /// Creates a new selector instance for executing 2 delegates.
    /// </summary>
    /// <param name="a">
    /// The first candidate delegate.
    /// </param>
    /// <param name="b">
    /// The second candidate delegate.
    /// </param>
    internal SelectorOf2Delegate(
        IApplicableAstDelegate<TContext> a,
        IApplicableAstDelegate<TContext>? b) {

        // The higher priority part goes into a. On equal priority the first argument goes first.
        // A null b always stays in b.
        if (b is null || a.Priority >= b.Priority) {
            this.a = a;
            this.b = b;
        }
        else {
            this.a = b;
            this.b = a;
        }
    }

    /// <summary>
    /// See <see cref="SelectorDelegate{TContext}.Select(IAst, TContext, out uint)"/>.
    /// </summary>
    public override bool Select(IAst node, TContext context, out uint hLocalCtx) {
        // a is tried first; b is consulted only when a does not apply. The winner is the higher
        // priority part.
        if (a.IsApplicable(node, context, out hLocalCtx)) {
            // The index is packed with this class's IndexBits. GetSelected must unpack with the
            // same width, or it returns the wrong part and a corrupted handle.
            hLocalCtx = HData.SaveIndex(hLocalCtx, 0, IndexBits);
            return true;
        }
        else if (b is not null && b.IsApplicable(node, context, out hLocalCtx)) {
            hLocalCtx = HData.SaveIndex(hLocalCtx, 1, IndexBits);
            return true;
        }
        else {
            return false;
        }
    }

    /// <summary>
    /// See <see cref="SelectorDelegate{TContext}.GetSelected(ref uint)"/>.
    /// </summary>
    private protected override IApplicableAstDelegate<TContext> GetSelected(
        ref uint hLocalCtx) =>
        HData.GetIndex(hLocalCtx, IndexBits, out hLocalCtx) == 0 ?
            a :
            b;

    /// <summary>
    /// See <see cref="SelectorDelegate{TContext}.Compose(IApplicableAstDelegate{TContext}, bool)"/>.
    /// </summary>
    public override ISelectableAstDelegate<TContext> Compose(
        IApplicableAstDelegate<TContext> newDelegate,
        bool mayMutate) => !IsKeyed && !newDelegate.IsKeyed ?
        SelectorOf3Delegate<TContext>.Create(a, b, newDelegate) :
        SelectorOf3WithKeyDelegate<TContext>.Create(a, b, newDelegate);

    /// <summary>
    /// See <see cref="SelectorDelegate{TContext}.Compose(IComposedDelegate{IApplicableAstDelegate{TContext}}, bool)"/>.
    /// </summary>
    public override ISelectableAstDelegate<TContext> Compose(
        IComposedDelegate<IApplicableAstDelegate<TContext>> composed,
        bool mayMutate) {
        
        // A single keyed part fits a 3-part keyed selector. Anything larger goes to the N-part
        // keyed form.
        if (IsKeyed || composed.IsKeyed) {
            return composed.Count switch {
                1 => SelectorOf3WithKeyDelegate<TContext>.Create(a, b, composed[0]),
                _ => SelectorOfNWithKeyDelegate<TContext>.Create(composed, a, b)
            };
        }
        else {
            return SelectorOfNDelegate<TContext>.Create(composed, a, b);
        }
    }

    /// <summary>
    /// This is 2 even when b is null.
    /// </summary>
    public override int Count => 2;

    /// <summary>
    /// See <see cref="SelectorDelegate{TContext}.this[int]"/>.
    /// </summary>
    public override IApplicableAstDelegate<TContext> this[int index] => index == 0 ? a : b;

    #region IDumpableDelegate

    /// <summary>
    /// See <see cref="IDumpableDelegate.Dump(TextWriter)"/>.
    /// </summary>
    void IDumpableDelegate.Dump(System.IO.TextWriter output) {
        output.Write(a.GetType().FullName);

        // b is null only for a keyed selector that has not been filled yet.
        if (b is not null) {
            output.Write(", ");
            output.Write(b.GetType().FullName);
        }
    }

    #endregion
}

/// <summary>
/// Base delegate type for delegates that select between 2 keyed other
/// delegates.
/// </summary>
/// <typeparam name="TContext">
/// The type of the visit context.
/// </typeparam>
internal class SelectorOf2WithKeyDelegate<TContext>
    : SelectorOf2Delegate<TContext>
    where TContext : ICompositeAwareContext {

    /// <summary>
    /// The key for the first delegate.
    /// </summary>
    private object? aKey;

    /// <summary>
    /// The key for the second delegate.
    /// </summary>
    private object? bKey;

    /// <summary>
    /// Cache of the key comparer.
    /// </summary>
    private IEqualityComparer<object>? keyComparer;

    /// <summary>
    /// Creates a new selector instance for executing 2 delegates.
    /// </summary>
    /// <param name="a">
    /// The first candidate delegate.
    /// </param>
    /// <param name="b">
    /// The second candidate delegate.
    /// </param>
    internal SelectorOf2WithKeyDelegate(
        IApplicableAstDelegate<TContext> a,
        IApplicableAstDelegate<TContext> b)
        : base(a, b) {
    }


    /// <summary>
    /// See <see cref="SelectorDelegate{TContext}.Select(IAst, TContext, out uint)"/>
    /// </summary>
    public override bool Select(IAst node, TContext context, out uint hLocalCtx) {
        // Keys are only used when the context has a KeySelector and the node is compound.
        // Otherwise selection falls back to priority order.
        if (context.KeySelector is KeySelector keySelector &&
            node is ICompound compound) {
            KeySelector.Key key = default;
            
            // Keys are examined in the order the selector yields them. For each key, a is checked
            // before b.
            while (keySelector.GetKey(compound, ref key)) {
                // keyComparer is set only by CompositionComplete, so this path relies on that call
                // having happened first. The any-key constant is compared by reference.
                if (aKey is not null &&
                    (keyComparer!.Equals(aKey, key.Value) ||
                        aKey == ExtensibleDelegateConstants.KeyedDelegateAnyKeyValue)) {
                    if (a.IsApplicable(node, context, out hLocalCtx)) {
                        hLocalCtx = HData.SaveIndex(hLocalCtx, 0, IndexBits);
                        return true;
                    }
                    else {
                        // The first matching key decides. If its delegate does not apply, the
                        // other delegate is not tried for that node.
                        return false;
                    }
                }

                if (bKey is not null &&
                    (keyComparer!.Equals(bKey, key.Value) ||
                        bKey == ExtensibleDelegateConstants.KeyedDelegateAnyKeyValue)) {
                    if (b.IsApplicable(node, context, out hLocalCtx)) {
                        hLocalCtx = HData.SaveIndex(hLocalCtx, 1, IndexBits);
                        return true;
                    }
                    else {
                        return false;
                    }
                }
            }

            // Unkeyed parts, meaning those with a null key, are tried only when no key matched a
            // keyed part.
            if (aKey is null && a.IsApplicable(node, context, out hLocalCtx)) {
                hLocalCtx = HData.SaveIndex(hLocalCtx, 0, IndexBits);
                return true;
            }
            else if (bKey is null && b is not null && b.IsApplicable(node, context, out hLocalCtx)) {
                hLocalCtx = HData.SaveIndex(hLocalCtx, 1, IndexBits);
                return true;
            }
            else {
                // The handle is reset so a failed selection never carries state from a part that
                // declined.
                hLocalCtx = 0;
                return false;
            }
        }
        else {
            return base.Select(node, context, out hLocalCtx);
        }
    }

    /// <summary>
    /// See <see cref="SelectorDelegate{TContext}.Compose(IApplicableAstDelegate{TContext}, bool)"/>.
    /// </summary>
    public override ISelectableAstDelegate<TContext> Compose(
        IApplicableAstDelegate<TContext> newDelegate,
        bool mayMutate) {
        
        // The empty b slot is filled instead of building a bigger selector. Without mutation the
        // clone is shallow, so a and the keys are shared with this instance.
        if (b is null) {
            var clone = mayMutate ?
                this :
                (SelectorOf2WithKeyDelegate<TContext>)this.MemberwiseClone();
            clone.b = newDelegate;
            return clone;
        }
        else {
            return base.Compose(newDelegate, mayMutate);
        }
    }

    /// <summary>
    /// See <see cref="SelectorDelegate{TContext}.Compose(IComposedDelegate{IApplicableAstDelegate{TContext}}, bool)"/>.
    /// </summary>
    public override ISelectableAstDelegate<TContext> Compose(
        IComposedDelegate<IApplicableAstDelegate<TContext>> composed,
        bool mayMutate) {

        // Only a single incoming part fits the empty b slot. Anything else goes to the base
        // composition.
        if (b is null && composed.Count == 1) {
            var clone = mayMutate ?
                this :
                (SelectorOf2WithKeyDelegate<TContext>)this.MemberwiseClone();
            clone.b = composed[0];

            return clone;
        }
        else {
            return base.Compose(composed, mayMutate);
        }
    }

    /// <summary>
    /// See <see cref="SelectorDelegate{TContext}.CompositionComplete(IEqualityComparer{object})"/>.
    /// </summary>
    public override ISelectableAstDelegate<TContext> CompositionComplete(
        IEqualityComparer<object> keyComparer) {
        
        // The comparer must be stored before Select runs, because Select calls it without a null
        // check.
        this.keyComparer = keyComparer;

        // The return value is the number of keys. A single key arrives in the key out parameter
        // and several arrive in the keys array, as the branches below read them.
        int aKeyCount = a.GetSelectionKeys(out this.aKey!, out var aKeys);
        object?[]? bKeys = null;
        int bKeyCount = b is not null ?
            b.GetSelectionKeys(out this.bKey!, out bKeys) :
            0;

        // With no second part, a's keys decide the shape.
        if (b is null) {
            // Select(DelegateA_keys) -> no others.
            if (aKeyCount == 1)
                // Select(DelegateA_key)
                return this;

            // Select(DelegateA_keys) -> no others.
            if (aKeyCount == 2) {
                // Select(DelegateA_keyA || DelegateA_keyB)
                this.b = a;
                this.aKey = aKeys![0];
                this.bKey = aKeys[1];
                return this;
            }

            // Three keys for a single delegate become three entries of that delegate in a 3-part
            // keyed selector.
            if (aKeyCount == 3) {
                return new SelectorOf3WithKeyDelegate<TContext>(a, aKeys![0], a, aKeys[1], a, aKeys[2], keyComparer);
            }
        }
        else {
            // At most one key per part fits the 2-part layout as it is.
            if (aKeyCount <= 1 && bKeyCount <= 1)
                // Select(DelegateA_key || DelegateB_key)
                return this;

            // One part with two keys plus one with at most one key gives three entries.
            if (aKeyCount == 2 && bKeyCount <= 1)
                return new SelectorOf3WithKeyDelegate<TContext>(a, aKeys![0], a, aKeys![1], this.b, this.bKey, keyComparer);

            if (aKeyCount <= 1 && bKeyCount == 2)
                return new SelectorOf3WithKeyDelegate<TContext>(a, this.aKey, this.b, bKeys![0], this.b, bKeys![1], keyComparer);
        }

        // The counts that reach here are split by size. For example, 10 keys plus 7 keys makes 17,
        // above 16, so the array-based M form is used.
        return aKeyCount + bKeyCount > ExtensibleDelegateConstants.SelectorShortIndexMaxCount ?
            // If the number of parts is too large for NWithKey we need to
            // use an array instead
            new SelectorOfMWithKeyDelegate<TContext>(
                a, aKeyCount, aKey, aKeys!,
                b, bKeyCount, bKey, bKeys!, keyComparer) :
            new SelectorOfNWithKeyDelegate<TContext>(
                a, aKeyCount, aKey, aKeys!,
                b, bKeyCount, bKey, bKeys!, keyComparer);
    }
    /// <summary>
    /// This selector reports itself as keyed even when its parts carry null keys, so further
    /// composition always picks keyed selectors.
    /// </summary>
    public override bool IsKeyed => true;
}

/// <summary>
/// Base delegate type for delegates that select between 3 other delegates.
/// </summary>
/// <typeparam name="TContext">
/// The type of the visit context.
/// </typeparam>
/// <remarks>
/// For efficiency the 3 other parts are stored in fields. If this class does
/// not exist then we would haave 4 extended delegates for 3 parts. With this
/// class we have 1 extended delegate for 3 parts.
/// </remarks>
internal class SelectorOf3Delegate<TContext>
    : SelectorDelegate<TContext>
    , IDumpableDelegate
    where TContext : ICompositeAwareContext {

    // Bits needed to store the index of the selected delegate. Must be
    // possible to store 0 and Count.
    private protected const int IndexBits = 2;

    /// <summary>
    /// The first part of the selector.
    /// </summary>
    private protected readonly IApplicableAstDelegate<TContext> a;

    /// <summary>
    /// The second part of the selector.
    /// </summary>
    private protected readonly IApplicableAstDelegate<TContext> b;

    /// <summary>
    /// The third part of the selector.
    /// </summary>
    private protected readonly IApplicableAstDelegate<TContext> c;

    /// <summary>
    /// Note: always use the factor function to create the selector so delegate
    /// always ordered by priority.
    /// </summary>
    protected SelectorOf3Delegate(
        IApplicableAstDelegate<TContext> a,
        IApplicableAstDelegate<TContext> b,
        IApplicableAstDelegate<TContext> c) {
        // The constructor does not reorder its arguments. Callers outside Create must already pass
        // them by priority.
        this.a = a;
        this.b = b;
        this.c = c;
    }

    /// <summary>
    /// Create places only c. It assumes a and b are already in priority order, and c goes after any
    /// part with equal priority. For example, priorities a=5, b=3, c=4 give a, c, b.
    /// </summary>
    internal static SelectorOf3Delegate<TContext> Create(
        IApplicableAstDelegate<TContext> a,
        IApplicableAstDelegate<TContext> b,
        IApplicableAstDelegate<TContext> c) {
        // Now we need to make sure the parts are ordered by priority so the
        // choice will always favor the most specialized delegate before
        // trying.

        if (c.Priority > a.Priority)
            // c, a, b
            return new SelectorOf3Delegate<TContext>(c, a, b);
        else if (c.Priority > b.Priority)
            // a, c, b
            return new SelectorOf3Delegate<TContext>(a, c, b);
        else
            // a, b, c
            return new SelectorOf3Delegate<TContext>(a, b, c);
    }

    /// <summary>
    /// See <see cref="SelectorDelegate{TContext}.Select(IAst, TContext, out uint)"/>.
    /// </summary>
    public override bool Select(IAst node, TContext context, out uint hLocalCtx) {
        // Parts are tried in stored order, so the highest priority applicable part wins.
        if (a.IsApplicable(node, context, out hLocalCtx)) {
            hLocalCtx = HData.SaveIndex(hLocalCtx, 0, IndexBits);
            return true;
        }
        else if (b.IsApplicable(node, context, out hLocalCtx)) {
            hLocalCtx = HData.SaveIndex(hLocalCtx, 1, IndexBits);
            return true;
        }
        else if (c.IsApplicable(node, context, out hLocalCtx)) {
            hLocalCtx = HData.SaveIndex(hLocalCtx, 2, IndexBits);
            return true;
        }
        else {
            // The handle is reset so a declined selection never returns state written by a part.
            hLocalCtx = 0;
            return false;
        }
    }

    /// <summary>
    /// See <see cref="SelectorDelegate{TContext}.GetSelected(ref uint)"/>.
    /// </summary>
    private protected override IApplicableAstDelegate<TContext> GetSelected(
        ref uint hLocalCtx) =>
        HData.GetIndex(hLocalCtx, IndexBits, out hLocalCtx) switch {
            0u => a,
            1u => b,
            _  => c
        };

    /// <summary>
    /// See <see cref="SelectorDelegate{TContext}.Compose(IApplicableAstDelegate{TContext}, bool)"/>.
    /// </summary>
    public override ISelectableAstDelegate<TContext> Compose(
        IApplicableAstDelegate<TContext> newDelegate,
        bool mayMutate) => !IsKeyed && !newDelegate.IsKeyed ?
            SelectorOfNDelegate<TContext>.Create(a, b, c, newDelegate) :
            SelectorOfNWithKeyDelegate<TContext>.Create(a, b, c, newDelegate);

    /// <summary>
    /// See <see cref="SelectorDelegate{TContext}.Compose(IComposedDelegate{IApplicableAstDelegate{TContext}}, bool)"/>.
    /// </summary>
    public override ISelectableAstDelegate<TContext> Compose(
        IComposedDelegate<IApplicableAstDelegate<TContext>> composed,
        bool mayMutate) => !IsKeyed && !composed.IsKeyed ?
            SelectorOfNDelegate<TContext>.Create(composed, a, b, c) :
            SelectorOfNWithKeyDelegate<TContext>.Create(composed, a, b, c);

    /// <summary>
    /// See <see cref="SelectorDelegate{TContext}.Count"/>.
    /// </summary>
    public override int Count => 3;

    /// <summary>
    /// See <see cref="SelectorDelegate{TContext}.this[int]"/>.
    /// </summary>
    public override IApplicableAstDelegate<TContext> this[int index] => index switch {
        0 => a,
        1 => b,
        _ => c
    };

    #region IDumpableDelegate

    /// <summary>
    /// See <see cref="IDumpableDelegate.Dump(TextWriter)"/>.
    /// </summary>
    void IDumpableDelegate.Dump(System.IO.TextWriter output) {
        output.Write(a.GetType().FullName);
        output.Write(", ");
        output.Write(b.GetType().FullName);
        output.Write(", ");
        output.Write(c.GetType().FullName);
    }

    #endregion
}
