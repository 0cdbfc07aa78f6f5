/*
 * Chooses, for an AST node, one of several composed delegates. Select tries the parts and folds
 * the winning part's position into the uint handle that its IsApplicable produced; GetSelected
 * later splits that handle to reach the same part again. SelectorOfNDelegate scans its parts in
 * array order. The keyed selectors first ask the context's KeySelector for a compound node's keys,
 * try only parts indexed under those keys, and then try the parts that have no key. Compose and
 * the Create factories build selectors step by step, moving to a keyed or storage-backed type when
 * keyedness or the part count requires it. CompositionComplete must run once composition ends,
 * since it trims and priority-sorts the parts and builds the key index that keyed Select relies
 * on.
 */
using Zenletia.Common.AST;
using Miberia.Common.Collections;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Zenletia.Common.Tools.Composition
{
    /// <summary>
    /// Three-part selector where each part may carry one selection key, so a node's keys route
    /// Select straight to a matching part. Parts without a key are tried only after no node key
    /// matched. CompositionComplete hands back an indexed selector instead when any part reports
    /// more than one key.
    /// </summary>
    internal class SelectorOf3WithKeyDelegate<TContext>
        : SelectorOf3Delegate<TContext>
        where TContext : ICompositeAwareContext
    {
        /// <summary>
        /// Key of part a, or null when a is tried only in the non-keyed pass; CompositionComplete
        /// fills it from a.GetSelectionKeys, and bKey and cKey work the same way.
        /// </summary>
        private object? aKey;
        private object? bKey;
        private object? cKey;
        /// <summary>
        /// Compares node keys with part keys; a part holding the AnyKey value matches without it.
        /// </summary>
        private IEqualityComparer<object> keyComparer;

        /// <summary>
        /// Takes keys that are already known, unlike the protected constructor used by Create.
        /// </summary>
        internal SelectorOf3WithKeyDelegate(
            IApplicableAstDelegate<TContext> a, object? aKey,
            IApplicableAstDelegate<TContext> b, object? bKey,
            IApplicableAstDelegate<TContext> c, object? cKey,
            IEqualityComparer<object> keyComparer)
            : base(a, b, c)
        {
            this.aKey = aKey;
            this.bKey = bKey;
            this.cKey = cKey;
            this.keyComparer = keyComparer;
        }

        /// <summary>
        /// Leaves the keys null and the comparer unset; CompositionComplete fills both, so until
        /// then every part counts as non-keyed.
        /// </summary>
        protected SelectorOf3WithKeyDelegate(IApplicableAstDelegate<TContext> a, IApplicableAstDelegate<TContext> b, IApplicableAstDelegate<TContext> c) : base(a, b, c)
        {
        }

        internal static SelectorOf3WithKeyDelegate<TContext> Create(
            IApplicableAstDelegate<TContext> a,
            IApplicableAstDelegate<TContext> b,
            IApplicableAstDelegate<TContext> c)
        {
            // Orders the three parts by priority, highest first, since Select tries a, b, c in
            // that order. With priorities a=3, b=1, c=5 this gives (c, a, b); only c is moved, so
            // a and b keep their relative order.
            return c.Priority > a.Priority
                ? new(c, a, b)
                : c.Priority > b.Priority
                    ? new(a, c, b)
                    : new(a, b, c);
        }

        /// <summary>
        /// With a KeySelector and a compound node, the node's keys are enumerated in order. The
        /// first key that matches a part's key, or a part holding AnyKey, settles the result with
        /// that part's IsApplicable. The matched position 0, 1 or 2 is packed into hLocalCtx with
        /// IndexBits so GetSelected can find the part again.
        /// </summary>
        public override bool Select(IAst node, TContext context, out uint hLocalCtx)
        {
            if (context.KeySelector is KeySelector keySelector
                && node is ICompound compound)
            {
                KeySelector.Key key = default;
                while (keySelector.GetKey(compound, ref key))
                {
                    // Within one key, a is checked before b and c, so after Create's priority
                    // ordering a key shared by two parts goes to the higher-priority one.
                    if (aKey is not null
                        && (keyComparer.Equals(aKey, key.Value)
                            || aKey == ExtensibleDelegateConstants.KeyedDelegateAnyKeyValue))
                    {
                        if (a.IsApplicable(node, context, out hLocalCtx))
                        {
                            hLocalCtx = HData.SaveIndex(hLocalCtx, 0, IndexBits);
                            return true;
                        }
                        return false;
                    }
                    if (bKey is not null
                        && (keyComparer.Equals(bKey, key.Value)
                            || bKey == ExtensibleDelegateConstants.KeyedDelegateAnyKeyValue))
                    {
                        if (b.IsApplicable(node, context, out hLocalCtx))
                        {
                            hLocalCtx = HData.SaveIndex(hLocalCtx, 1, IndexBits);
                            return true;
                        }
                        return false;
                    }
                    if (cKey is not null
                        && (keyComparer.Equals(cKey, key.Value)
                            || cKey == ExtensibleDelegateConstants.KeyedDelegateAnyKeyValue))
                    {
                        if (c.IsApplicable(node, context, out hLocalCtx))
                        {
                            hLocalCtx = HData.SaveIndex(hLocalCtx, 2, IndexBits);
                            return true;
                        }
                        return false;
                    }
                }
                // No key of the node targets a keyed part, so try the non-keyed parts.
                if (aKey is null && a.IsApplicable(node, context, out hLocalCtx))
                {
                    hLocalCtx = HData.SaveIndex(hLocalCtx, 0, IndexBits);
                    return true;
                }
                if (bKey is null && b.IsApplicable(node, context, out hLocalCtx))
                {
                    hLocalCtx = HData.SaveIndex(hLocalCtx, 1, IndexBits);
                    return true;
                }
                if (cKey is null && c.IsApplicable(node, context, out hLocalCtx))
                {
                    hLocalCtx = HData.SaveIndex(hLocalCtx, 2, IndexBits);
                    return true;
                }
                // Reset so this failure result carries no handle left over from the last
                // IsApplicable call.
                hLocalCtx = 0;
                return false;
            }
            // Without a KeySelector or a compound node there are no keys, so the base class's
            // unkeyed selection over a, b and c applies.
            return base.Select(node, context, out hLocalCtx);
        }

        /// <summary>
        /// Stores the comparer, then asks each part for its keys. GetSelectionKeys returns the key
        /// count and writes the single-key out value straight into aKey, bKey and cKey.
        /// </summary>
        public override ISelectableAstDelegate<TContext> CompositionComplete(IEqualityComparer<object> keyComparer)
        {
            this.keyComparer = keyComparer;
            int aCount = a.GetSelectionKeys(out aKey, out object[] akeys);
            int bCount = b.GetSelectionKeys(out bKey, out object[] bKeys);
            int cCount = c.GetSelectionKeys(out cKey, out object[] cKeys);

            int count = aCount + bCount + cCount;
            // With at most one key per part, the three key fields suffice and this instance stays
            // in use.
            if (aCount <= 1 && bCount <= 1 && cCount <= 1)
                return this;

            // Several keys on one part need a MultiMap index. The total key count, not the part
            // count, picks the variant: counts 1, 3 and 2 give 6, and above
            // SelectorShortIndexMaxCount the storage-backed variant is used.
            if (count > ExtensibleDelegateConstants.SelectorShortIndexMaxCount)
                return new SelectorOfMWithKeyDelegate<TContext>(
                    a, aCount, aKey, akeys,
                    b, bCount, bKey, bKeys,
                    c, cCount, cKey, cKeys, keyComparer);

            return new SelectorOfNWithKeyDelegate<TContext>(
                    a, aCount, aKey, akeys,
                    b, bCount, bKey, bKeys,
                    c, cCount, cKey, cKeys, keyComparer);
        }

        /// <summary>
        /// Always keyed, even when every key is still null.
        /// </summary>
        public override bool IsKeyed => true;
    }

    /// <summary>
    /// Keyed selector whose part index is not packed into the handle's bits. SaveIndex stores the
    /// part's handle and position as a pair and returns the slot handle instead, so the index size
    /// is unbounded.
    /// </summary>
    internal class SelectorOfMWithKeyDelegate<TContext>
        : SelectorOfNWithKeyDelegate<TContext>
        where TContext : ICompositeAwareContext
    {
        /// <summary>
        /// Static in a generic class, so one storage exists per closed TContext type and is shared
        /// by all of its selectors.
        /// </summary>
        private static readonly Storage<HandleWithIndex> storage = new();
        /// <summary>
        /// Pair kept per successful Select: the part's own handle and its position in parts.
        /// </summary>
        private readonly struct HandleWithIndex(uint handle, uint index)
        {
            public readonly uint Handle = handle;
            public readonly uint Index = index;

        }

        internal SelectorOfMWithKeyDelegate(IApplicableAstDelegate<TContext>[] parts, int count)
            : base(parts, count)
        { }

        /// <summary>
        /// These constructors only forward to the keyed N-selector, which builds the key index;
        /// only the handle encoding differs.
        /// </summary>
        internal SelectorOfMWithKeyDelegate(
            IApplicableAstDelegate<TContext> a, int aCount, object? aKey, object[] aKeys,
            IApplicableAstDelegate<TContext> b, int bCount, object? bKey, object[] bKeys,
            IEqualityComparer<object> keyComparer)
            : base(a, aCount, aKey, aKeys, b, bCount, bKey, bKeys, keyComparer)
        { }

        internal SelectorOfMWithKeyDelegate(
            IApplicableAstDelegate<TContext> a, int aCount, object? aKey, object[] aKeys,
            IApplicableAstDelegate<TContext> b, int bCount, object? bKey, object[] bKeys,
            IApplicableAstDelegate<TContext> c, int cCount, object? cKey, object[] cKeys,
            IEqualityComparer<object> keyComparer)
            : base(a, aCount, aKey, aKeys, b, bCount, bKey, bKeys, c, cCount, cKey, cKeys, keyComparer)
        { }

        /// <summary>
        /// Each successful Select takes a slot here, and the slot is freed only in Cleanup.
        /// </summary>
        private protected override uint SaveIndex(uint idx, uint hLocalCtx)
        {
            var hWithIndex = new HandleWithIndex(hLocalCtx, idx);
            return storage.Save(in hWithIndex);
        }
        private protected override IApplicableAstDelegate<TContext> GetSelected(ref uint hLocalCtx)
        {
            // The slot handle leads back to the pair. hLocalCtx is rewritten to the part's own
            // handle, so the part sees the value its IsApplicable produced.
            ref HandleWithIndex hWithIndex = ref storage.GetRef(hLocalCtx);
            hLocalCtx = hWithIndex.Handle;
            return parts[hWithIndex.Index];
        }

        public override void Cleanup(IAst obj, TContext ctx, uint hLocalCtx)
        {
            // Release comes after base.Cleanup, so the slot stays valid for the whole base call,
            // which receives the same slot handle.
            base.Cleanup(obj, ctx, hLocalCtx);
            storage.Release(hLocalCtx);
        }
    
        /// <summary>
        /// No bit field limits the index, so the count check in Compose never binds here.
        /// </summary>
        protected override int MaxCount
            => int.MaxValue;
    }

    /// <summary>
    /// Ordered selector over a growable parts array: Select returns the first applicable part.
    /// Spare slots may follow count until CompositionComplete trims them.
    /// </summary>
    internal class SelectorOfNDelegate<TContext>
        : SelectorDelegate<TContext>, IDumpableDelegate where TContext : ICompositeAwareContext
    {
        /// <summary>
        /// The initializer has six entries, so ArrayInitialSize must equal 6 for this to compile.
        /// The two trailing nulls are spare slots that let Compose append twice without resizing.
        /// </summary>
        internal static SelectorOfNDelegate<TContext> Create(
            IApplicableAstDelegate<TContext> a,
            IApplicableAstDelegate<TContext> b,
            IApplicableAstDelegate<TContext> c,
            IApplicableAstDelegate<TContext> d)
            => new (
                new IApplicableAstDelegate<TContext>[ExtensibleDelegateConstants.ArrayInitialSize] {
                    a, b, c, d, null!, null!},
                4
            );

        /// <summary>
        /// Copies composed's parts under the unkeyed limit SelectorShortIndexMaxCount, then appends
        /// a, b and c. The byte argument is 1, 2 or 3 depending on which of b and c are non-null.
        /// </summary>
        internal static SelectorOfNDelegate<TContext> Create
            (
                IComposedDelegate<IApplicableAstDelegate<TContext>> composed,
                IApplicableAstDelegate<TContext> a,
                IApplicableAstDelegate<TContext> b = null!,
                IApplicableAstDelegate<TContext> c = null!
            )
        {
            int newCount = 0;
            IApplicableAstDelegate<TContext>[] newParts=null!;
            SelectorDelegate.CopyParts(composed,
                ref newParts, ref newCount,
                c is not null ? (byte)3 : b is not null ? (byte)2 : (byte)1, ExtensibleDelegateConstants.SelectorShortIndexMaxCount, false, true);

            // a, b and c land after the copied parts, so composed's parts come first in Select's
            // first-match order until CompositionComplete sorts.
            newParts[newCount++] = a;
            if (b is not null)
            {
                newParts[newCount++] = b;
                if (c is not null)
                    newParts[newCount++] = c;
            }
            return new SelectorOfNDelegate<TContext>(newParts, newCount);
        }

        protected enum ImplementationKind : byte
        {
            WithoutKey,
            WithKey,
            WithKeyLargeIndex
        }

        /// <summary>
        /// Only the first count entries are live; later slots are spare capacity and may be null.
        /// </summary>
        private protected IApplicableAstDelegate<TContext>[] parts;
        private protected int count;

        private protected SelectorOfNDelegate(IApplicableAstDelegate<TContext>[] parts, int count)
        {
            this.parts = parts;
            this.count = count;
        }

        /// <summary>
        /// Parts are tried in array order. After CompositionComplete that is priority order when
        /// the parts are orderable.
        /// </summary>
        public override bool Select(IAst node, TContext context, out uint hLocalCtx)
        {
            for (int i = 0, len = count; i < len; i++)
            {
                var part = parts[i];
                if (part.IsApplicable(node, context, out hLocalCtx))
                {
                    // The part's position i is merged into its handle so GetSelected can route
                    // later calls to the same part.
                    hLocalCtx = SaveIndex((uint)i, hLocalCtx);
                    return true;
                }
            }

            hLocalCtx = 0;
            return false;
        }

        /// <summary>
        /// Packs idx into hLocalCtx using SelectorShortIndexBitCount bits; the storage-backed
        /// subclass overrides this.
        /// </summary>
        private protected virtual uint SaveIndex(uint idx, uint hLocalCtx)
            => HData.SaveIndex(hLocalCtx, idx, ExtensibleDelegateConstants.SelectorShortIndexBitCount);
        private protected override IApplicableAstDelegate<TContext> GetSelected(ref uint hLocalCtx)
        {
            // Splits the handle back into the part position and the part's own handle, which
            // replaces hLocalCtx for the caller.
            uint idx = HData.GetIndex(hLocalCtx, ExtensibleDelegateConstants.SelectorShortIndexBitCount, out hLocalCtx);

            return parts[idx];
        }

        /// <summary>
        /// Part limit applied by Compose and passed to CopyParts.
        /// </summary>
        protected virtual int MaxCount => ExtensibleDelegateConstants.SelectorShortIndexMaxCount;

        /// <summary>
        /// Appends one part, growing or copying the array as needed, then lets GetComposed choose
        /// the selector type for the new count and keyedness.
        /// </summary>
        public override ISelectableAstDelegate<TContext> Compose(IApplicableAstDelegate<TContext> newDelegate, bool mayMutate)
        {
            // The limit only binds when neither side is keyed; a keyed addition switches to a
            // keyed selector in GetComposed instead.
            if (count == MaxCount && !IsKeyed && !newDelegate.IsKeyed)
                throw CreateMaxCountException();

            IApplicableAstDelegate<TContext>[] newParts = parts;
            var newCount = count;
            var partsLen = parts.Length;
            // A full array grows to the next multiple of ArrayInitialSize, so a full 6-slot array
            // becomes 12; Array.Resize copies, leaving the old array untouched. With room left,
            // the array is cloned unless mutation is allowed, so this instance's array is not
            // written to.
            if (newCount >= partsLen)
                Array.Resize(ref newParts, (partsLen / ExtensibleDelegateConstants.ArrayInitialSize + 1) * ExtensibleDelegateConstants.ArrayInitialSize);
            else if (!mayMutate)
                newParts = (IApplicableAstDelegate<TContext>[])newParts.Clone();

            // newCount starts at count, so the new part lands right after the live entries,
            // overwriting a spare slot.
            newParts[newCount++] = newDelegate;

            return GetComposed(newParts, newCount, newDelegate.IsKeyed, mayMutate);
        }

        /// <summary>
        /// An unkeyed selector that gains a keyed part becomes keyed. Counts above
        /// SelectorShortIndexMaxCount need the storage-backed variant, which only keyed selectors
        /// may become.
        /// </summary>
        private SelectorOfNDelegate<TContext> GetComposed(
            IApplicableAstDelegate<TContext>[] parts2, int count2,
            bool newIsKeyed, bool mayMutate)
        {
            var isKeyed = IsKeyed;
            if (!isKeyed & newIsKeyed)
                return count2 > ExtensibleDelegateConstants.SelectorShortIndexMaxCount ? new SelectorOfMWithKeyDelegate<TContext>(parts2, count2) : new SelectorOfNWithKeyDelegate<TContext>(parts2, count2);
            if (count2 > ExtensibleDelegateConstants.SelectorShortIndexMaxCount)
            {
                // An unkeyed selector has no larger variant, so going past the short limit throws.
                if (!isKeyed)
                    throw CreateMaxCountException();

                return new SelectorOfMWithKeyDelegate<TContext>(parts2, count2);
            }

            // Reusing this instance is allowed only when the caller permits mutation; otherwise a
            // new selector of the same keyedness shares no array changes with this one.
            if (mayMutate)
            {
                parts = parts2;
                count = count2;
                return this;
            }
            return isKeyed ? new SelectorOfNWithKeyDelegate<TContext>(parts2, count2) : new SelectorOfNDelegate<TContext>(parts2, count2);
        }

        /// <summary>
        /// Merges all parts of another composed delegate; a single part goes through the one-part
        /// Compose so its limit check and growth logic apply.
        /// </summary>
        public override ISelectableAstDelegate<TContext> Compose(IComposedDelegate<IApplicableAstDelegate<TContext>> composed, bool mayMutate)
        {
            if (composed.Count == 1)
                return Compose(composed[0], mayMutate);

            IApplicableAstDelegate<TContext>[] newParts = parts;
            int newCount = count;
            // CopyParts extends newParts and newCount in place, bounded by MaxCount; the result's
            // keyedness then comes from composed.IsKeyed.
            SelectorDelegate.CopyParts(composed,
                ref newParts, ref newCount,
                0, MaxCount, IsKeyed, mayMutate);
            return GetComposed(newParts, newCount, composed.IsKeyed, mayMutate);
        }

        private static Exception CreateMaxCountException()
            => new InvalidOperationException("Selector cannot have more than 16 parts without using keys.");

        /// <summary>
        /// Must run after composition. It trims the array so its length equals count, then sorts it
        /// by descending priority if it is an IOrderableAstDelegate array under array covariance,
        /// keeping equal priorities in their order. The comparer is not used here.
        /// </summary>
        public override ISelectableAstDelegate<TContext> CompositionComplete(IEqualityComparer<object> keyComparer)
        {
            Array.Resize(ref parts, count);
            if (parts is not IOrderableAstDelegate<TContext>[] orderableDelegates)
                return this;

            // The pattern match yields the same array reference, so sorting in place reorders
            // parts itself.
            DelegateOrdering.StableSortByPriorityDescending(orderableDelegates);
            return this;
        }

        public override int Count => count;
        public override IApplicableAstDelegate<TContext> this[int index] => parts[index];
        /// <summary>
        /// Exposes the live array itself; its length equals count only after CompositionComplete.
        /// </summary>
        public override IApplicableAstDelegate<TContext>[] Parts => parts;

        /// <summary>
        /// Writes the parts' full type names separated by commas, in array order.
        /// </summary>
        void IDumpableDelegate.Dump(TextWriter output)
        {
            output.Write(parts[0].GetType().FullName);
            for (int i = 1; i < count; i++)
            {
                output.Write(", ");
                output.Write(parts[i].GetType().FullName);
            }
        }
    }

    /// <summary>
    /// Keyed selector that indexes part positions by selection key in a MultiMap, so Select looks
    /// up a node's keys instead of scanning every part. Parts with a null key sit under NullKey and
    /// are tried last. Parts holding AnyKey are merged by priority with the parts of the node's
    /// keys.
    /// </summary>
    internal class SelectorOfNWithKeyDelegate<TContext>
        : SelectorOfNDelegate<TContext>
        where TContext : ICompositeAwareContext
    {
        /// <summary>
        /// Private object used as the index key for null-key parts, which are reached only through
        /// explicit NullKey lookups.
        /// </summary>
        private static readonly object NullKey = new();

        /// <summary>
        /// Running totals for one index build, used to cap null-key and AnyKey entries at 16 each.
        /// </summary>
        private struct Counters
        {
            public int AnyKeyCount;
            public int NullKeyCount;
        }

        /// <summary>
        /// Positions must match the parts array, so the index is rebuilt after CompositionComplete
        /// sorts.
        /// </summary>
        private MultiMap<object, int> index;
        /// <summary>
        /// Set once any part holds AnyKey, which switches Select to the priority merge in
        /// SelectWithAnyKey.
        /// </summary>
        private bool useAnyKey = false;

        /// <summary>
        /// Leaves index unbuilt; CompositionComplete fills it from the parts' keys.
        /// </summary>
        internal SelectorOfNWithKeyDelegate(IApplicableAstDelegate<TContext>[] parts, int count)
            : base(parts, count)
        { }

        internal SelectorOfNWithKeyDelegate(
            IApplicableAstDelegate<TContext> a, int aCount, object? aKey, object[] aKeys,
            IApplicableAstDelegate<TContext> b, int bCount, object? bKey, object[] bKeys,
            IEqualityComparer<object> keyComparer)
            : base(new IApplicableAstDelegate<TContext>[2] { a, b }, 2)
        {
            // Capacity is the parts' total key count; positions 0 and 1 match the array passed to
            // the base.
            index = new(aCount + bCount, keyComparer);
            Counters counters = default;
            AddPart(0, aCount, aKey, aKeys, ref counters);
            AddPart(1, bCount, bKey, bKeys, ref counters);
        }

        internal SelectorOfNWithKeyDelegate(
            IApplicableAstDelegate<TContext> a, int aCount, object? aKey, object[] aKeys,
            IApplicableAstDelegate<TContext> b, int bCount, object? bKey, object[] bKeys,
            IApplicableAstDelegate<TContext> c, int cCount, object? cKey, object[] cKeys,
            IEqualityComparer<object> keyComparer)
            : base(new IApplicableAstDelegate<TContext>[3] { a, b, c }, 3)
        {
            index = new(aCount + bCount + cCount, keyComparer);
            Counters counters = default;
            AddPart(0, aCount, aKey, aKeys, ref counters);
            AddPart(1, bCount, bKey, bKeys, ref counters);
            AddPart(2, cCount, cKey, cKeys, ref counters);
        }

        internal static SelectorOfNWithKeyDelegate<TContext> Create(
            IApplicableAstDelegate<TContext> a,
            IApplicableAstDelegate<TContext> b,
            IApplicableAstDelegate<TContext> c,
            IApplicableAstDelegate<TContext> d)
            => new (
                new IApplicableAstDelegate<TContext>[ExtensibleDelegateConstants.ArrayInitialSize] { a, b, c, d, null!, null! },
                4);

        /// <summary>
        /// Copies composed's parts with no unkeyed limit (int.MaxValue), then appends a and b. A
        /// result above SelectorShortIndexMaxCount uses the storage-backed variant.
        /// </summary>
        internal static SelectorOfNWithKeyDelegate<TContext> Create(
            IComposedDelegate<IApplicableAstDelegate<TContext>> composed,
            IApplicableAstDelegate<TContext> a,
            IApplicableAstDelegate<TContext>? b)
        {
            int newCount = 0;
            IApplicableAstDelegate<TContext>[] newParts = null!;
            SelectorDelegate.CopyParts(composed,
                ref newParts, ref newCount,
                b is not null ? (byte)2 : (byte)1, int.MaxValue, true, true);

            newParts[newCount++] = a;
            if (b is not null)
                newParts[newCount++] = b;

            return newCount > ExtensibleDelegateConstants.SelectorShortIndexMaxCount
                    ? new SelectorOfMWithKeyDelegate<TContext>(newParts, newCount)
                    : new SelectorOfNWithKeyDelegate<TContext>(newParts, newCount);
        }

        /// <summary>
        /// Same as the two-part overload, with a third part c appended when present.
        /// </summary>
        internal static SelectorOfNWithKeyDelegate<TContext> Create(
            IComposedDelegate<IApplicableAstDelegate<TContext>> composed,
            IApplicableAstDelegate<TContext> a,
            IApplicableAstDelegate<TContext> b,
            IApplicableAstDelegate<TContext> c)
        {
            int newCount = 0;
            IApplicableAstDelegate<TContext>[] newParts = null!;
            SelectorDelegate.CopyParts(composed,
                ref newParts, ref newCount,
                c is not null ? (byte)3 : b is not null ? (byte)2 : (byte)1, int.MaxValue, true, true);

            newParts[newCount++] = a;
            if (b is not null)
            {
                newParts[newCount++] = b;
                if (c is not null)
                    newParts[newCount++] = c;
            }

            return newCount > ExtensibleDelegateConstants.SelectorShortIndexMaxCount
                    ? new SelectorOfMWithKeyDelegate<TContext>(newParts, newCount)
                    : new SelectorOfNWithKeyDelegate<TContext>(newParts, newCount);
        }

        private void AddPart(int partIdx, int keyCount, object? key, object[] keys, ref Counters counters)
        {
            // A count of 1 uses the single-key out value; otherwise the first keyCount entries of
            // keys are used. A part reporting zero keys gets no entry, so the keyed Select paths
            // never try it.
            if (keyCount == 1)
                AddPart(partIdx, key, ref counters);
            else
                for (int i = 0; i < keyCount; i++)
                    AddPart(partIdx, keys[i], ref counters);
        }

        private void AddPart(int partIdx, object? key, ref Counters counters)
        {
            // A null key goes under NullKey, and the 17th such entry throws.
            if (key is null)
            {
                if (++counters.NullKeyCount > 16)
                    throw new InvalidOperationException("Selector cannot have more than 16 parts with a null key.");
                index.Add(NullKey, partIdx);
                return;
            }

            // AnyKey entries are indexed under the AnyKey value itself, where SelectWithAnyKey
            // looks them up directly; they have their own cap of 16.
            if (key == ExtensibleDelegateConstants.KeyedDelegateAnyKeyValue)
            {
                useAnyKey = true;
                if (++counters.AnyKeyCount > 16)
                    throw new InvalidOperationException("Selector cannot have more than 16 parts with the AnyKey key value.");
            }
            index.Add(key, partIdx);
        }

        public override bool Select(IAst node, TContext context, out uint hLocalCtx)
        {
            // hLocalCtx must be assigned before it can be passed by ref to the helpers.
            hLocalCtx = 0;
            // Keyed lookup needs both a KeySelector and a compound node; otherwise the ordered
            // scan of the base class applies.
            return context.KeySelector is KeySelector keySelector
                    && node is ICompound compound
                    ? useAnyKey
                        ? SelectWithAnyKey(compound, context, keySelector, ref hLocalCtx)
                        : Select(compound, context, keySelector, ref hLocalCtx)
                    : base.Select(node, context, out hLocalCtx);
        }

        /// <summary>
        /// Node keys are tried in the order the KeySelector yields them, and each key's parts in
        /// index order; null-key parts come only after every node key failed. With keys K1 → [3]
        /// and K2 → [0], part 3 is tried, then part 0, then the null-key parts.
        /// </summary>
        private bool Select(ICompound node, TContext context, KeySelector keySelector, ref uint hLocalCtx)
        {
            KeySelector.Key key = default;
            while (keySelector.GetKey(node, ref key))
                if (HandleTry(key.Value, ref hLocalCtx, node, context))
                    return true;

            return HandleTry(NullKey, ref hLocalCtx, node, context);
        }

        private bool HandleTry(object key, ref uint hLocal, ICompound node, TContext context)
        {
            // A key absent from the index means no part claims it, so the caller moves on to the
            // next key.
            var idxs = index.TryGetValue(key, out bool found);
            if (found)
                foreach (var idx in idxs)
                    if (parts[idx].IsApplicable(node, context, out hLocal))
                    {
                        hLocal = SaveIndex((uint)idx, hLocal);
                        return true;
                    }
            return false;
        }

        /// <summary>
        /// At each step, the higher-priority candidate of the current node-key part and the current
        /// AnyKey part is tried, with ties going to the node-key part. Node-key parts with
        /// priorities 5 and 2 and one AnyKey part with 3 are tried as 5, 3, 2. All AnyKey parts are
        /// used up in the merge with the first node key that has entries; later node keys are
        /// walked alone, and null-key parts come last.
        /// </summary>
        private bool SelectWithAnyKey(ICompound node, TContext context, KeySelector keySelector, ref uint hLocalCtx)
        {
            KeySelector.Key nodeKey = default;
            bool nodeKeyEnumFound = false;
            MultiMap<object, int>.Enumerator nodeKeyEnum = default;
            IApplicableAstDelegate<TContext> nodeKeyCurrent = null!;

            IApplicableAstDelegate<TContext> anyKeyCurrent = null!;

            // Advances the KeySelector until a node key has at least one indexed part, leaving
            // nodeKeyEnum on that part. When keys run out, nodeKeyEnumFound keeps its prior value,
            // which is false on every call here.
            void GotoNextKeyedPart()
            {
                while (keySelector.GetKey(node, ref nodeKey) && !(nodeKeyEnumFound = SetNodeKey()));
            }

            GotoNextKeyedPart();

            var anyKeyIndices = index.TryGetValue(ExtensibleDelegateConstants.KeyedDelegateAnyKeyValue, out bool anyKeyFound);
            MultiMap<object, int>.Enumerator anyKeyEnum = default;
            if (anyKeyFound)
            {
                anyKeyEnum = anyKeyIndices.GetEnumerator();
                if (anyKeyFound = anyKeyEnum.MoveNext())
                    anyKeyCurrent = parts[anyKeyEnum.Current];
            }

            // Records whether any node key had parts; if none did, the KeySelector is already
            // exhausted and is not asked again.
            bool localNodeEnumFound = nodeKeyEnumFound;

            while (nodeKeyEnumFound | anyKeyFound)
            {
                while (true)
                {
                    if (nodeKeyEnumFound & anyKeyFound)
                    {
                        if (nodeKeyCurrent.Priority >= anyKeyCurrent.Priority)
                        {
                            if (nodeKeyCurrent.IsApplicable(node, context, out hLocalCtx))
                            {
                                hLocalCtx = SaveIndex((uint)nodeKeyEnum.Current, hLocalCtx);
                                return true;
                            }
                            else if (nodeKeyEnumFound = nodeKeyEnum.MoveNext())
                                nodeKeyCurrent = parts[nodeKeyEnum.Current];
                        }
                        else
                        {
                            if (anyKeyCurrent.IsApplicable(node, context, out hLocalCtx))
                            {
                                hLocalCtx = SaveIndex((uint)anyKeyEnum.Current, hLocalCtx);
                                return true;
                            }
                            if (anyKeyFound = anyKeyEnum.MoveNext())
                                anyKeyCurrent = parts[anyKeyEnum.Current];
                        }
                    }
                    else if (nodeKeyEnumFound)
                    {
                        if (nodeKeyCurrent.IsApplicable(node, context, out hLocalCtx))
                        {
                            hLocalCtx = SaveIndex((uint)nodeKeyEnum.Current, hLocalCtx);
                            return true;
                        }
                        else if (nodeKeyEnumFound = nodeKeyEnum.MoveNext())
                            nodeKeyCurrent = parts[nodeKeyEnum.Current];
                    }
                    else if (anyKeyFound)
                    {
                        if (anyKeyCurrent.IsApplicable(node, context, out hLocalCtx))
                        {
                            hLocalCtx = SaveIndex((uint)anyKeyEnum.Current, hLocalCtx);
                            return true;
                        }
                        if (anyKeyFound = anyKeyEnum.MoveNext())
                            anyKeyCurrent = parts[anyKeyEnum.Current];
                    }
                    else
                        break;
                }

                // Both lists have ended, so move to the next node key with parts; the AnyKey list
                // stays exhausted.
                if (localNodeEnumFound)
                    GotoNextKeyedPart();
            }

            // Null-key parts are tried last, in index order.
            nodeKeyEnum = index.TryGetValue(NullKey, out bool _).GetEnumerator();
            while (nodeKeyEnum.MoveNext())
                if (parts[nodeKeyEnum.Current].IsApplicable(node, context, out hLocalCtx))
                {
                    hLocalCtx = SaveIndex((uint)nodeKeyEnum.Current, hLocalCtx);
                    return true;
                }
            return false;

            // Starts the enumerator for the current node key and loads its first part; returns
            // false both for an unindexed key and for an empty list.
            bool SetNodeKey()
            {
                var keyIndices = index.TryGetValue(nodeKey.Value, out bool found);
                if (found)
                {
                    nodeKeyEnum = keyIndices.GetEnumerator();
                    if (found = nodeKeyEnum.MoveNext())
                        nodeKeyCurrent = parts[nodeKeyEnum.Current];
                }
                return found;
            }
        }

        public override ISelectableAstDelegate<TContext> CompositionComplete(IEqualityComparer<object> keyComparer)
        {
            // The base trims and sorts the parts and ignores its comparer, so the index is rebuilt
            // afterwards from the final positions. The counters restart, so the 16-entry caps
            // cover the whole selector.
            base.CompositionComplete(null!);
            index = new(count, keyComparer);
            Counters counters = default;
            for (int i = 0; i < count; i++)
            {
                var partKeyCount = parts[i].GetSelectionKeys(out var partKey, out var partKeys);
                AddPart(i, partKeyCount, partKey, partKeys, ref counters);
            }
            return this;
        }

        /// <summary>
        /// Always keyed, so GetComposed grows this selector into a keyed variant instead of
        /// throwing at the unkeyed limit.
        /// </summary>
        public override bool IsKeyed => true;
    }
}
