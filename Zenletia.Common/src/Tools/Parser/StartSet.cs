/*
 * Decides whether the tokens at a parse point can begin a construct. Each first token kind maps to
 * a list of alternatives, and each alternative lists the kinds that must follow. Match finds the
 * alternatives for the first token, then checks the following kinds against the rest of the start
 * sequence and then against the fragment. A default set, whose dictionary is null, matches every
 * token. The operators and the Builder combine sets without changing their inputs.
 */
using Fragment = Zenletia.Matchine.Runtime.Collections.Fragment<Zenletia.Parsers.Coco.Token>;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Zenletia.Common.Tools.Parser
{
    using Zenletia.Parsers.Coco;

    public readonly struct StartSet
    {
        readonly ImmutableDictionary<int, ImmutableArray<SetData>> set;

        StartSet(ImmutableDictionary<int, ImmutableArray<SetData>> set) => this.set = set;

        /// <summary>
        /// True only for the default set, which matches everything. A set built from an empty
        /// dictionary matches nothing and is not empty here.
        /// </summary>
        internal bool IsEmpty => set == null;

        internal bool Match<TStart>(TStart startSequence, in Fragment parsingSequence
            , out Token firstToken)
            where TStart : struct, IStartSequence
        {
            // firstToken is assigned before the null check, so callers always get it back. At
            // least one of the two sequences must therefore hold a token.
            firstToken = startSequence.Length > 0
                ? startSequence[0]: parsingSequence[0];

            if (set == null)
                return true;

            // Any one matching alternative is enough. A kind with no entry gives false.
            if (set.TryGetValue(firstToken.kind, out var potentialMatchingSets))
                foreach (var potentialMatchingSet in potentialMatchingSets)
                    if (potentialMatchingSet.Match(startSequence, in parsingSequence))
                        return true;

            return false;
        }

        /// <summary>
        /// Union: if either side is default, the result matches all. The initializer {right} calls
        /// Builder.Add(StartSet), which appends right's alternatives to left's for each shared
        /// kind.
        /// </summary>
        public static StartSet operator +(StartSet left, StartSet right)
            => left.set == null || right.set == null ? default(StartSet)
                : new Builder(left.set.ToBuilder()) {right};

        /// <summary>
        /// Removes whole first-kind entries found in right, whatever their follow lists. A default
        /// left stays matching all, while a default right leaves a set that matches nothing.
        /// </summary>
        public static StartSet operator -(StartSet left, StartSet right)
        {
            if (left.set == null) return left;
            if (right.set == null) return new StartSet(ImmutableDictionary<int, ImmutableArray<SetData>>.Empty);
            var newBuilder = new Builder(left.set.ToBuilder());
            newBuilder.Remove(right.set.Keys);
            return newBuilder;
        }

        /// <summary>
        /// Keeps a kind only when both sides hold equal alternatives in the same order, and a
        /// default side acts as identity. Example: left {A:[()], B:[(C)]} and right {A:[()],
        /// B:[(D)]} give {A:[()]}. With no kind in common the result matches nothing.
        /// </summary>
        public static StartSet operator &(StartSet left, StartSet right)
        {
            if (left.set == null) return right;
            if (right.set == null) return left;
            ImmutableDictionary<int, ImmutableArray<SetData>>.Builder builder = null;
            foreach (var pair in left.set)
            {
                int end;
                if (right.set.TryGetValue(pair.Key, out var rightSetData)
                    && pair.Value.Length == (end = rightSetData.Length))
                {
                    for (var i = 0; i < end; i++)
                        if (!pair.Value[i].Equals(rightSetData[i]))
                        {
                            // -1 marks a mismatch so the entry is skipped below.
                            end = -1;
                            break;
                        }
                    if (end >= 0)
                    {
                        if (builder == null) builder = ImmutableDictionary.CreateBuilder<int, ImmutableArray<SetData>>();
                        builder.Add(pair.Key, pair.Value);
                    }
                }
            }
            return new StartSet(builder?.ToImmutable()
                ?? ImmutableDictionary<int, ImmutableArray<SetData>>.Empty);
        }


        /// <summary>
        /// IEnumerable is there only so collection-initializer syntax can call Add, and enumerating
        /// yields nothing.
        /// </summary>
        public struct Builder : IEnumerable
        {
            static IEnumerator emptyEnumerator;

            ImmutableDictionary<int, ImmutableArray<SetData>>.Builder builder;
            /// <summary>
            /// Set once a default set is added, and then the conversion returns default and drops
            /// every collected entry.
            /// </summary>
            bool matchesAll;
            internal Builder(ImmutableDictionary<int, ImmutableArray<SetData>>.Builder builder) => this.builder = builder;

            /// <summary>
            /// Created lazily, so a default Builder can be used directly.
            /// </summary>
            ImmutableDictionary<int, ImmutableArray<SetData>>.Builder GetBuilder() => builder
                ?? (builder = ImmutableDictionary.CreateBuilder<int, ImmutableArray<SetData>>());

            public void Add(int tokenKind) => Add(tokenKind, (int[])null);

            /// <summary>
            /// Each call appends one more alternative for tokenKind, with no check for duplicates.
            /// Add(X, Y, Z) requires Y and then Z after X.
            /// </summary>
            public void Add(int tokenKind, params int[] next)
            {
                // A null or empty next gives an alternative that SetData.Match accepts on the
                // first token alone.
                var setData = new SetData(next == null ? ImmutableArray<int>.Empty : ImmutableArray.Create(next));

                var setBuilder = GetBuilder();
                if (setBuilder.TryGetValue(tokenKind, out var setDataList))
                    setBuilder[tokenKind] = setDataList.Add(setData);
                else
                    setBuilder.Add(tokenKind, ImmutableArray.Create(setData));
            }

            public void Add(StartSet set)
            {
                // A default set matches every token, so the built set does too, as with operator
                // +. Adding to an empty builder copies the whole set, choices and all.
                if (set.set == null) matchesAll = true;
                else if (builder == null) builder = set.set.ToBuilder();
                else
                {
                    var localBuilder = GetBuilder();
                    foreach (var setDataEntry in set.set)
                        if (localBuilder.TryGetValue(setDataEntry.Key, out var arraySetData))
                            localBuilder[setDataEntry.Key] = arraySetData.AddRange(setDataEntry.Value);
                        else
                            localBuilder.Add(setDataEntry.Key, setDataEntry.Value);
                }
            }

            public void Remove(IEnumerable<int> set)
            {
                var localBuilder = GetBuilder();
                localBuilder.RemoveRange(set);
            }

            IEnumerator IEnumerable.GetEnumerator() => emptyEnumerator ?? (emptyEnumerator = ImmutableDictionary<int, ImmutableArray<SetData>>.Empty.GetEnumerator());

            /// <summary>
            /// A builder with no Add calls converts to an empty dictionary, which matches nothing,
            /// not to default.
            /// </summary>
            public static implicit operator StartSet(Builder builder)
                => builder.matchesAll ? default : new StartSet(builder.GetBuilder().ToImmutable());
        }


        /// <summary>
        /// The kinds required after the first token, in order. A kind carrying the OptMask bit
        /// accepts any token in its place.
        /// </summary>
        internal readonly struct SetData : IEquatable<SetData>
        {
            internal readonly ImmutableArray<int> Next;
            internal SetData(ImmutableArray<int> next) => Next = next;


            /// <summary>
            /// Element-wise comparison of the follow lists, so order matters.
            /// </summary>
            public bool Equals(SetData other)
            {
                var end = this.Next.Length;
                if (end != other.Next.Length) return false;
                for (var i = 0; i < end; i++)
                    if (this.Next[i] != other.Next[i]) return false;
                return true;
            }

            /// <summary>
            /// Index 0 of the start sequence is the first token already used as the key, so
            /// checking starts at index 1. Example: with Next [B, C|Opt], start sequence [A, B] and
            /// fragment [X], B matches B, then X fails against C but is accepted as optional, so
            /// the result is true.
            /// </summary>
            internal bool Match<TStart>(TStart startSequence, in Fragment parsingSequence)
                where TStart : struct, IStartSequence
            {
                if (Next.IsEmpty) return true;

                var nextListIndex = 0;
                var nextListCount = Next.Length;

                var sequenceStartIndex = 1;
                var sequenceCount = startSequence.Length;

                int requiredKind;
                while (nextListIndex < nextListCount)
                {
                    // Once the start sequence runs out, the remaining required kinds are checked
                    // against the fragment.
                    if (sequenceStartIndex >= sequenceCount)
                    {
                        break;
                    }
                    var sequenceTokenKind = startSequence[sequenceStartIndex++].kind;
                    requiredKind = Next[nextListIndex++];
                    if (!(MatchesKind<TStart>(sequenceTokenKind, requiredKind) || IsOptional<TStart>(requiredKind)))
                        return false;
                }

                // When the start sequence is empty, fragment[0] was the first token, so the
                // fragment is read from index 1.
                var fragmentStartIndex = sequenceCount == 0 ? 1 : 0;
                while (nextListIndex < nextListCount)
                {
                    requiredKind = Next[nextListIndex++];

                    var startCountPlusOne = fragmentStartIndex + 1;
                    // A token is read only when GetCount(k) reaches k, where k is the index plus
                    // one. Otherwise only an optional kind lets the match go on.
                    if (parsingSequence.GetCount(startCountPlusOne) >=  startCountPlusOne)
                    {
                        var fragmentTokenKind = parsingSequence[fragmentStartIndex++].kind;
                        if (!(MatchesKind<TStart>(fragmentTokenKind, requiredKind) || IsOptional<TStart>(requiredKind)))
                            return false;
                    }
                    else if (!IsOptional<TStart>(requiredKind))
                        return false;
                }
                return true;
            }
            internal static bool MatchesKind<TStart>(int tokenKind, int requiredKind)
                where TStart : struct, IStartSequence
                => tokenKind == requiredKind || IsOptional<TStart>(requiredKind);

            /// <summary>
            /// Any value with the OptMask bit counts as optional, and its kind bits are then not
            /// compared.
            /// </summary>
            internal static bool IsOptional<TStart>(int requiredKind)
                where TStart : struct, IStartSequence
                => (requiredKind & SelectorCode.OptMask) != 0;
        }
    }
}
