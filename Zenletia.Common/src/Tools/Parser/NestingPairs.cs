/*
 * Maps an opening token kind to the token sequences that may close it, and finds the longest
 * closing sequence at a position. Builder collects sequences per opener in mutable lists in
 * insertion order, and its implicit conversion freezes them into the immutable table read by
 * IsOpen and TryMatchClose.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using Zenletia.Matchine.Runtime.Collections;
using Zenletia.Parsers.Coco;

namespace Zenletia.Common.Tools.Parser
{
    public struct NestingPairs
    {
        /// <summary>
        /// Null only in a default-constructed value, which IsOpen and TryMatchClose both treat as
        /// having no openers.
        /// </summary>
        internal readonly ImmutableDictionary<int, ImmutableArray<ImmutableArray<int>>> CloseSequences;

        private NestingPairs(ImmutableDictionary<int, ImmutableArray<ImmutableArray<int>>> closeSequences)
            => this.CloseSequences = closeSequences ?? ImmutableDictionary<int, ImmutableArray<ImmutableArray<int>>>.Empty;

        internal bool IsOpen(int tokenKind)
            => this.CloseSequences?.ContainsKey(tokenKind) ?? false;

        /// <summary>
        /// Tries every close sequence of openKind at index and keeps the longest; on equal lengths
        /// the first added wins. Example: with sequences [R] and [R, S] and tokens R S at index,
        /// both match and matchedLength is 2. It stays 0 when nothing matches.
        /// </summary>
        internal bool TryMatchClose(int openKind, in Fragment<Token> parsingSequence, int index, out int matchedLength)
        {
            matchedLength = 0;

            if (this.CloseSequences is null || !this.CloseSequences.TryGetValue(openKind, out ImmutableArray<ImmutableArray<int>> sequences))
                return false;

            int bestLength = 0;

            foreach (ImmutableArray<int> sequence in sequences)
            {
                if (MatchesCloseSequence(in parsingSequence, index, sequence, out int sequenceLength)
                    && sequenceLength > bestLength)
                {
                    bestLength = sequenceLength;
                }
            }

            if (bestLength > 0)
            {
                matchedLength = bestLength;
                return true;
            }

            return false;
        }

        private static bool MatchesCloseSequence(in Fragment<Token> parsingSequence, int index, ImmutableArray<int> sequence, out int matchedLength)
        {
            matchedLength = 0;

            // An empty sequence, which AddSequence with no kinds can register, never matches.
            if (sequence.IsEmpty)
                return false;

            int endIndex = index + sequence.Length;

            // Fails before indexing when fewer than index + sequence.Length tokens are available.
            if (parsingSequence.GetCount(endIndex) < endIndex)
                return false;

            for (int i = 0; i < sequence.Length; i++)
            {
                if (parsingSequence[index + i].kind != sequence[i])
                    return false;
            }

            matchedLength = sequence.Length;
            return true;
        }

        public struct Builder : IEnumerable
        {
            private static IEnumerator? emptyEnumerator;
            private ImmutableDictionary<int, List<ImmutableArray<int>>>.Builder? builder;

            private ImmutableDictionary<int, List<ImmutableArray<int>>>.Builder GetBuilder() => builder ??= ImmutableDictionary.CreateBuilder<int, List<ImmutableArray<int>>>();

            public void Add(int open, int close)
            {
                AddCloseSequence(open, ImmutableArray.Create(close));
            }
            /// <summary>
            /// Each kind becomes its own one-token alternative, not one multi-token sequence;
            /// AddSequence builds that.
            /// </summary>
            public void Add(int open, params int[] close)
            {
                foreach (int closeKind in close)
                {
                    AddCloseSequence(open, ImmutableArray.Create(closeKind));
                }
            }
            public void Add(int open, IEnumerable<int> close)
            {
                foreach (int closeKind in close)
                {
                    AddCloseSequence(open, ImmutableArray.Create(closeKind));
                }
            }

            /// <summary>
            /// Registers the kinds as one sequence that must appear consecutively to close open.
            /// </summary>
            public void AddSequence(int open, params int[] closeSequence)
            {
                AddCloseSequence(open, ImmutableArray.Create(closeSequence));
            }

            private void AddCloseSequence(int open, ImmutableArray<int> sequence)
            {
                ImmutableDictionary<int, List<ImmutableArray<int>>>.Builder builder = GetBuilder();

                if (!builder.TryGetValue(open, out List<ImmutableArray<int>>? sequences))
                {
                    sequences = new List<ImmutableArray<int>>();
                    builder.Add(open, sequences);
                }

                sequences.Add(sequence);
            }

            /// <summary>
            /// Snapshots each list, so later Adds through this builder or a copy of it, which
            /// shares the lists, leave the result unchanged.
            /// </summary>
            public static implicit operator NestingPairs(Builder builder)
            {
                if (builder.builder is null)
                {
                    return new NestingPairs(ImmutableDictionary<int, ImmutableArray<ImmutableArray<int>>>.Empty);
                }

                ImmutableDictionary<int, ImmutableArray<ImmutableArray<int>>>.Builder closeBuilder = ImmutableDictionary.CreateBuilder<int, ImmutableArray<ImmutableArray<int>>>();

                foreach (KeyValuePair<int, List<ImmutableArray<int>>> pair in builder.builder)
                {
                    closeBuilder.Add(pair.Key, pair.Value.ToImmutableArray());
                }

                return new NestingPairs(closeBuilder.ToImmutable());
            }

            /// <summary>
            /// Exists only so collection-initializer syntax can call Add; enumerating yields
            /// nothing.
            /// </summary>
            IEnumerator IEnumerable.GetEnumerator() => emptyEnumerator ??= ImmutableDictionary<int, List<ImmutableArray<int>>>.Empty.GetEnumerator();
        }
    }
}
