/*
 * Records, for each token kind, the lookahead patterns that may follow it, and tests a token
 * position against them. A mutable Builder collects patterns, each with a FollowKind, optional
 * next token kinds and the builder's soft separator, and converts implicitly into the immutable
 * set. The +, - and & operators combine sets. During parsing, Match looks up the current token's
 * kind and tries its patterns in insertion order, and the first one that fits decides the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using Zenletia.Matchine.Runtime.Collections;
using Zenletia.Parsers.Coco;

namespace Zenletia.Common.Tools.Parser
{
    /// <summary>
    /// Immutable mapping from a token kind to the token kinds that may follow it.
    /// </summary>
    public readonly struct FollowSet
    {
        /// <summary>
        /// Each key can carry several patterns in insertion order; a default FollowSet leaves this
        /// null.
        /// </summary>
        private readonly ImmutableDictionary<int, ImmutableArray<SetData>> set;
        private FollowSet(ImmutableDictionary<int, ImmutableArray<SetData>> set) => this.set = set;
        internal bool IsEmpty => this.set is null || this.set.IsEmpty;

        internal bool Match(int tokenKind, bool nestingIsBalanced, in Fragment<Token> parsingSequence, int currentIndex) => Match(tokenKind, nestingIsBalanced, in parsingSequence, currentIndex, out _);
        /// <summary>
        /// Default patterns always take part, UnNested ones only when nesting is balanced, and any
        /// other kind is skipped. matchedTokenCount is 0 on failure, otherwise the first matching
        /// pattern's count, which includes the token at currentIndex.
        /// </summary>
        internal bool Match(int tokenKind, bool nestingIsBalanced, in Fragment<Token> parsingSequence, int currentIndex, out int matchedTokenCount)
        {
            matchedTokenCount = 0;

            if (this.set.TryGetValue(tokenKind, out ImmutableArray<SetData> followData))
            {
                foreach (SetData itemSet in followData)
                {
                    if ((itemSet.Kind == FollowKind.Default || itemSet.Kind == FollowKind.UnNested && nestingIsBalanced)
                        && itemSet.Match(in parsingSequence, currentIndex, out matchedTokenCount))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Copies left into a fresh builder, so left is unchanged, then appends right; keys in both
        /// end with left's patterns followed by right's.
        /// </summary>
        public static Builder operator +(FollowSet left, FollowSet right) => new Builder(left.set?.ToBuilder()) { right };
        /// <summary>
        /// Removes each key of right from left as a whole, whatever patterns right holds; keys
        /// missing from left are ignored.
        /// </summary>
        public static Builder operator -(FollowSet left, FollowSet right)
        {
            Builder result = new Builder(left.set?.ToBuilder());
            if (right.set is not null)
                result.Remove(right.set.Keys);
            return result;
        }
        /// <summary>
        /// Keeps only keys whose pattern arrays are equal in both sets, element by element and in
        /// order. Example: left {5: [A, B]} and right {5: [A, B], 7: [C]} give {5: [A, B]}, but
        /// right {5: [B, A]} gives an empty set.
        /// </summary>
        public static FollowSet operator &(FollowSet left, FollowSet right)
        {
            if (left.set is null || right.set is null)
                return new FollowSet(ImmutableDictionary<int, ImmutableArray<SetData>>.Empty);
            ImmutableDictionary<int, ImmutableArray<SetData>>.Builder? builder = null;
            int count;
            foreach (KeyValuePair<int, ImmutableArray<SetData>> pair in left.set)
            {
                if (right.set.TryGetValue(pair.Key, out ImmutableArray<SetData> array) && pair.Value.Length == (count = array.Length))
                {
                    for (int i = 0; i < count; i++)
                        if (!pair.Value[i].Equals(array[i]))
                        {
                            count = -1;
                            break;
                        }

                    if (count >= 0)
                    {
                        (builder ??= ImmutableDictionary.CreateBuilder<int, ImmutableArray<SetData>>()).Add(pair.Key, pair.Value);
                    }
                }
            }

            return new FollowSet(builder?.ToImmutable() ?? ImmutableDictionary<int, ImmutableArray<SetData>>.Empty);
        }

        /// <summary>
        /// Add overloads serve collection initializers, which require IEnumerable; enumerating
        /// yields nothing. As a struct, copies made after the dictionary exists share it.
        /// </summary>
        public struct Builder : IEnumerable
        {
            private static IEnumerator? emptyEnumerator;
            private ImmutableDictionary<int, ImmutableArray<SetData>>.Builder? builder;
            /// <summary>
            /// Stamped into patterns made by this builder's Add calls; patterns merged from another
            /// FollowSet keep their own value.
            /// </summary>
            private readonly int? softSeparatorKind;

            internal Builder(ImmutableDictionary<int, ImmutableArray<SetData>>.Builder builder)
            {
                this.builder = builder;
                this.softSeparatorKind = null;
            }
            public Builder(int softSeparatorKind) => (builder, this.softSeparatorKind) = (null, softSeparatorKind);

            private ImmutableDictionary<int, ImmutableArray<SetData>>.Builder GetBuilder() => builder ??= ImmutableDictionary.CreateBuilder<int, ImmutableArray<SetData>>();

            public void Add(int tokenKind)
            {
                Add(tokenKind, FollowKind.Default);
            }

            /// <summary>
            /// Passes a null array, which the next overload turns into an empty Next, so the
            /// pattern matches on the key token alone.
            /// </summary>
            public void Add(int tokenKind, FollowKind followKind) => Add(tokenKind, followKind, null!);
            /// <summary>
            /// next lists kinds expected right after the key token, each optionally flagged with
            /// SelectorCode.OptMask. Adding a kind again appends another pattern rather than
            /// replacing it.
            /// </summary>
            public void Add(int tokenKind, FollowKind followKind, params int[] next)
            {
                ImmutableArray<int> immutableNext;
                if (next is null)
                {
                    immutableNext = ImmutableArray<int>.Empty;
                }
                else
                {
                    immutableNext = ImmutableArray.Create(next);
                }
                SetData setData = new SetData(followKind, immutableNext, softSeparatorKind);
                ImmutableDictionary<int, ImmutableArray<SetData>>.Builder builder = GetBuilder();

                if (builder.TryGetValue(tokenKind, out ImmutableArray<SetData> array))
                {
                    builder[tokenKind] = array.Add(setData);
                }
                else
                {
                    builder.Add(tokenKind, ImmutableArray.Create(setData));
                }
            }

            public void Add(ImmutableHashSet<int> set)
            {
                foreach (int item in set)
                    Add(item);
            }

            public void Add(FollowKind followKind, ImmutableHashSet<int> set)
            {
                foreach (int item in set)
                    Add(item, followKind);
            }

            /// <summary>
            /// With nothing added yet the builder becomes a copy of set's dictionary, or stays null
            /// for a default set; otherwise shared keys get set's patterns appended.
            /// </summary>
            public void Add(FollowSet set)
            {
                if (builder is null)
                {
                    builder = set.set?.ToBuilder();
                }
                else if (set.set is not null)
                {
                    ImmutableDictionary<int, ImmutableArray<SetData>>.Builder builder = GetBuilder();
                    foreach (KeyValuePair<int, ImmutableArray<SetData>> item in set.set)
                    {
                        if (builder.TryGetValue(item.Key, out ImmutableArray<SetData> array))
                            builder[item.Key] = array.AddRange(item.Value);
                        else
                            builder.Add(item.Key, item.Value);
                    }
                }
            }

            public void Remove(IEnumerable<int> set)
            {
                var builder = GetBuilder();
                builder.RemoveRange(set);
            }

            IEnumerator IEnumerable.GetEnumerator() => emptyEnumerator ??= ImmutableDictionary<int, ImmutableArray<SetData>>.Empty.GetEnumerator();

            /// <summary>
            /// An untouched builder converts to an empty, non-null set; the result is a snapshot
            /// unaffected by later Adds.
            /// </summary>
            public static implicit operator FollowSet(Builder builder) => new FollowSet(builder.GetBuilder().ToImmutable());
        }

        internal readonly struct SetData : IEquatable<SetData>
        {
            internal readonly FollowKind Kind;
            internal readonly ImmutableArray<int> Next;
            internal readonly int? SoftSeparatorKind;

            internal SetData(FollowKind kind, ImmutableArray<int> next, int? softSeparatorKind)
            {
                this.Kind = kind;
                this.Next = next;
                this.SoftSeparatorKind = softSeparatorKind;
            }

            public bool Equals(SetData other)
            {
                int count;
                if (this.Kind != other.Kind || this.SoftSeparatorKind != other.SoftSeparatorKind || this.Next.Length != (count = other.Next.Length))
                    return false;

                for (int i = 0; i < count; i++)
                    if (this.Next[i] != other.Next[i])
                        return false;

                return true;
            }

            /// <summary>
            /// Counts the key token as 1, then walks Next. A required entry must match, or match
            /// after one soft separator, consuming both; an absent optional entry consumes nothing.
            /// Matching is greedy with no backtracking. Example: Next [X, Y optional, Z], separator
            /// S, tokens T X S Z: X gives 2, Y is skipped, S Z gives 4.
            /// </summary>
            internal bool Match(in Fragment<Token> parsingSequence, int currentIndex, out int matchedTokenCount)
            {
                matchedTokenCount = 1;
                if (this.Next.IsEmpty)
                    return true;

                int localIndex = currentIndex + 1;

                foreach (int nextEntry in this.Next)
                {
                    bool optional = (nextEntry & SelectorCode.OptMask) != 0;
                    int expected = nextEntry & ~SelectorCode.OptMask;

                    // No token exists at localIndex when the fragment reports no more than
                    // localIndex tokens; this fails a required entry and skips an optional one.
                    if (parsingSequence.GetCount(localIndex + 1) <= localIndex)
                    {
                        if (!optional)
                        {
                            matchedTokenCount = 0;
                            return false;
                        }

                        continue;
                    }

                    if (parsingSequence[localIndex].kind == expected)
                    {
                        localIndex++;
                        matchedTokenCount++;
                        continue;
                    }

                    // Separator skipping applies only to required entries, and the GetCount check
                    // ensures a token follows the separator before indexing it.
                    if (!optional
                        && this.SoftSeparatorKind.HasValue
                        && parsingSequence[localIndex].kind == this.SoftSeparatorKind.Value
                        && parsingSequence.GetCount(localIndex + 2) >= localIndex + 2
                        && parsingSequence[localIndex + 1].kind == expected)
                    {
                        localIndex += 2;
                        matchedTokenCount += 2;
                        continue;
                    }

                    if (optional)
                        continue;

                    matchedTokenCount = 0;
                    return false;
                }

                return true;
            }
            internal bool Match(in Fragment<Token> parsingSequence, int currentIndex) => Match(in parsingSequence, currentIndex, out _);
        }
    }
}
