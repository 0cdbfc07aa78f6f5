/*
 * Sequence matchers form right-nested chains: each node checks elements at a given index and hands
 * the next index to its continuation, and every chain ends in EmptySeqMatcher, which requires the
 * index to have reached the sequence end. Match returns a single result by folding head and rest
 * results with Combine. MultiMatch is a lazy backtracking search that threads an accumulated
 * result through the chain and yields every complete solution. The wildcards try each possible
 * split point, and the binding one records the elements it absorbed. GenerateMatchinePattern
 * renders a chain in braces and calls GeneratingMatchinePatterm on its continuation, which renders
 * the remaining elements comma-separated without braces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Zenletia.Common.AST;

namespace Zenletia.Common.Tools.Matching
{
    /// <summary>
    /// Terminates every sequence chain and succeeds only when the index equals the sequence end, so
    /// trailing unmatched elements fail.
    /// </summary>
    class EmptySeqMatcher<T> : ISeqMatcher<T> where T : class, IAst
    {
        /// <summary>
        /// Index is the position just after the last element the chain has consumed.
        /// </summary>
        public IMatchResult Match(int index, ISequence<T> sequence)
        {
            // Compares for equality only, so an index beyond Count also fails here.
            if (index == sequence.Count)
            {
                // A new success object is built on each call; the binding wildcard calls
                // SetBinding on the success it gets back from its rest, which can be this one.
                return new MatchResult(true);
            }
            else
            {
                // Elements remain unconsumed at this point, so the chain as a whole fails.
                return MatchResult.Fail;
            }
        }

        /// <summary>
        /// Reached only when the whole chain is empty, giving "{}" for a pattern with no elements.
        /// </summary>
        public void GenerateMatchinePattern(StringBuilder builder)
        {
            builder.Append("{}");
        }

        /// <summary>
        /// Renders nothing when used as a continuation, so the enclosing braces stay empty.
        /// </summary>
        public void GeneratingMatchinePatterm(StringBuilder builder)
        {
        }

        public IEnumerable<IMatchResult> MultiMatch(int index, ISequence<T> sequence, IMatchResult current, IMatchContext ctxt)
        {
            // The accumulated result passes through unchanged, carrying every binding made along
            // the chain; otherwise nothing is yielded, which prunes this branch of the search.
            if (index == sequence.Count)
            {
                yield return current;
            }
        }
    }

    /// <summary>
    /// Unnamed wildcard matching zero or more elements, tried shortest first.
    /// </summary>
    public class SimpleMultiElementWildcardMatcher<T> : ISeqMatcher<T> where T : class, IAst
    {
        /// <summary>
        /// Continuation for the elements after the ones the wildcard absorbs.
        /// </summary>
        private ISeqMatcher<T> restMatcher;

        public SimpleMultiElementWildcardMatcher(ISeqMatcher<T> restMatcher)
        {
            this.restMatcher = restMatcher;
        }

        /// <summary>
        /// Returns the first skip count that lets the rest succeed; for example, with 3 elements it
        /// tries indices 0 through 3.
        /// </summary>
        public IMatchResult Match(int index, ISequence<T> sequence)
        {
            // The first attempt absorbs nothing.
            var tmp = restMatcher.Match(index, sequence);
            // The loop stops at index == Count, so the last attempt gives the rest an empty
            // remainder, and if that also fails its failure is returned. Example: pattern {..., B}
            // against [A, B]: the rest fails at 0 because A is not B, then matches B at 1 and
            // reaches the end at 2.
            while (!tmp.Success && index < sequence.Count)
            {
                index++;
                tmp = restMatcher.Match(index, sequence);
            }
            return tmp;
        }

        public void GenerateMatchinePattern(StringBuilder builder)
        {
            builder.Append("{");

            // Example: a wildcard followed by B renders "{... ,B}"; a wildcard alone renders
            // "{...}".
            if (!(restMatcher is EmptySeqMatcher<T>))
            {
                builder.Append("... ,");
                restMatcher.GeneratingMatchinePatterm(builder);
            }
            else
            {
                builder.Append("...");
            }
            builder.Append("}");
        }

        public void GeneratingMatchinePatterm(StringBuilder builder)
        {
            // As a continuation it renders the rest of the chain too.
            builder.Append("...");
            if (!(restMatcher is EmptySeqMatcher<T>))
            {
                builder.Append(" ,");
                restMatcher.GeneratingMatchinePatterm(builder);
            }
        }

        /// <summary>
        /// Yields all solutions; index runs to Count inclusive so the wildcard can take every
        /// remaining element.
        /// </summary>
        public IEnumerable<IMatchResult> MultiMatch(int initialIndex, ISequence<T> sequence, IMatchResult current, IMatchContext ctxt)
        {
            int index = initialIndex;
            // A do-while runs at least once, so when initialIndex equals Count the rest is still
            // tried with zero elements absorbed.
            do
            {
                // Solutions come out shortest absorption first, since index only grows from
                // initialIndex.
                foreach (IMatchResult continuationResult in restMatcher.MultiMatch(index, sequence, current, ctxt))
                {
                    yield return continuationResult;
                }
                index++;
            } while (index <= sequence.Count);
        }
    }

    /// <summary>
    /// Like the unnamed wildcard, but binds the skipped elements under varName.
    /// </summary>
    public class SimpleMultiBindingElementWildcardMatcher<T> : ISeqMatcher<T> where T : class, IAst
    {
        private ISeqMatcher<T> restMatcher;
        /// <summary>
        /// Name under which the absorbed elements are recorded in the result.
        /// </summary>
        private string varName;

        public SimpleMultiBindingElementWildcardMatcher(string varName, ISeqMatcher<T> restMatcher)
        {
            this.restMatcher = restMatcher;
            this.varName = varName;
        }

        public IMatchResult Match(int initialIndex, ISequence<T> sequence)
        {
            int index = initialIndex;

            var tmp = restMatcher.Match(index, sequence);
            // Same shortest-first scan as the unnamed wildcard; index ends at the split point that
            // succeeded, or at Count when none did.
            while (!tmp.Success && index < sequence.Count)
            {
                index++;
                tmp = restMatcher.Match(index, sequence);
            }
            // The binding is attached to the result the rest produced, and only on success.
            // Example: initialIndex 1 and success at index 3 binds elements 1 and 2.
            if (tmp.Success)
            {
                ((MatchResult)tmp).SetBinding(varName, CreateResultsIterator(initialIndex, index, sequence));
            }
            return tmp;
        }

        /// <summary>
        /// Lazy iterator: elements are read from the sequence when the binding is enumerated, not
        /// when it is set; from == to yields nothing.
        /// </summary>
        private IEnumerable<T> CreateResultsIterator(int from, int to, ISequence<T> sequence)
        {
            for (int i = from; i < to; i++)
            {
                yield return sequence[i];
            }
        }

        public void GenerateMatchinePattern(StringBuilder builder)
        {
            builder.Append("{");

            // Example: with name x and a following B this renders "{x... ,B}".
            if (!(restMatcher is EmptySeqMatcher<T>))
            {
                builder.Append(varName + "... ,");
                restMatcher.GeneratingMatchinePatterm(builder);
            }
            else
            {
                builder.Append(varName + "...");
            }
            builder.Append("}");
        }

        public void GeneratingMatchinePatterm(StringBuilder builder)
        {
            builder.Append(varName + "...");
            if (!(restMatcher is EmptySeqMatcher<T>))
            {
                builder.Append(" ,");
                restMatcher.GeneratingMatchinePatterm(builder);
            }
        }

        /// <summary>
        /// Each candidate length gets a fresh copy of current, so a binding for one length never
        /// leaks into another.
        /// </summary>
        public IEnumerable<IMatchResult> MultiMatch(int initialIndex, ISequence<T> sequence, IMatchResult current, IMatchContext ctxt)
        {
            int index = initialIndex;
            do
            {
                var tmp = current.Combine(new MatchResult(true));
                ((MatchResult)tmp).SetBinding(varName, CreateResultsIterator(initialIndex, index, sequence));
                // The binding covers initialIndex up to but not including index, so the first
                // candidate binds an empty run and the last binds everything up to the end.
                foreach (IMatchResult continuationResult in restMatcher.MultiMatch(index, sequence, tmp, ctxt))
                {
                    yield return continuationResult;
                }
                index++;
            } while (index <= sequence.Count);
        }
    }

    /// <summary>
    /// Matches one compound at index, then delegates the remainder starting at index + 1.
    /// </summary>
    class SingleCompoundAndContinuationMatcher : ISeqMatcher<ICompound>
    {
        /// <summary>
        /// Matcher for the single element at the current index.
        /// </summary>
        IMatcher innerMatcher;
        /// <summary>
        /// Continuation for the elements from index + 1 onward.
        /// </summary>
        ISeqMatcher<ICompound> restMatcher;

        public SingleCompoundAndContinuationMatcher(IMatcher innerMatcher, ISeqMatcher<ICompound> restMatcher)
        {
            this.innerMatcher = innerMatcher;
            this.restMatcher = restMatcher;
        }

        public IMatchResult Match(int index, ISequence<ICompound> sequence)
        {
            // Running past the end fails instead of matching nothing.
            if (sequence.Count > index)
            {
                var matchRes = innerMatcher.MatchCompound(sequence[index]) ?? MatchResult.Fail;
                // A matcher reports no match as null, which counts as a failed head. The rest is
                // evaluated even if the head failed; Combine then folds in the failure.
                var restRes = restMatcher.Match(index + 1, sequence);
                matchRes = matchRes.Combine(restRes);
                return matchRes;
            }
            else
            {
                return MatchResult.Fail;
            }
        }

        public void GenerateMatchinePattern(StringBuilder builder)
        {
            // Example: a chain of A then B renders "{A,B}": A here, then the continuation adds B
            // without braces and the end matcher adds nothing.
            builder.Append("{");

            if (!(restMatcher is EmptySeqMatcher<ICompound>))
            {
                innerMatcher.GenerateMatchinePattern(builder);
                builder.Append(",");
                restMatcher.GeneratingMatchinePatterm(builder);
            }
            else
            {
                innerMatcher.GenerateMatchinePattern(builder);
            }
            builder.Append("}");
        }

        /// <summary>
        /// Continuation form: no braces, since the first node of the chain already opened them.
        /// </summary>
        public void GeneratingMatchinePatterm(StringBuilder builder)
        {
            innerMatcher.GenerateMatchinePattern(builder);
            if (!(restMatcher is EmptySeqMatcher<ICompound>))
            {
                builder.Append(",");
                restMatcher.GeneratingMatchinePatterm(builder);
            }
        }

        /// <summary>
        /// Backtracking: each result from the head seeds a separate continuation search.
        /// </summary>
        public IEnumerable<IMatchResult> MultiMatch(int index, ISequence<ICompound> sequence, IMatchResult current, IMatchContext ctxt)
        {
            // Past the end nothing is yielded, so this branch produces no solutions.
            if (sequence.Count > index)
            {
                // current goes into the head matcher so its results extend the bindings gathered
                // so far.
                var recursiveMatchRes = innerMatcher.MultiMatchCompound(sequence[index], current, ctxt);
                foreach (IMatchResult currentMatchResult in recursiveMatchRes)
                {
                    // Nested loops make the search depth-first: all solutions from the first head
                    // result are yielded before the second head result is tried, and nothing runs
                    // until the caller enumerates.
                    var continuationResults = restMatcher.MultiMatch(index + 1, sequence, currentMatchResult, ctxt);

                    foreach (IMatchResult continuationResult in continuationResults)
                    {
                        yield return continuationResult;                        
                    }
                }
            }
        }
    }

    /// <summary>
    /// Atom counterpart of the compound continuation matcher, with the same index rules.
    /// </summary>
    class SingleAtomAndContinuationMatcher : ISeqMatcher<Atom>
    {
        IMatcher innerMatcher;
        ISeqMatcher<Atom> restMatcher;

        public SingleAtomAndContinuationMatcher(IMatcher innerMatcher, ISeqMatcher<Atom> restMatcher)
        {
            this.innerMatcher = innerMatcher;
            this.restMatcher = restMatcher;
        }

        public IMatchResult Match(int index, ISequence<Atom> sequence)
        {
            if (sequence.Count > index)
            {
                // As with compounds, a null from MatchAtom counts as a failed head, and the rest
                // is still matched and combined.
                var matchRes = innerMatcher.MatchAtom(sequence[index]) ?? MatchResult.Fail;
                var restRes = restMatcher.Match(index + 1, sequence);
                matchRes = matchRes.Combine(restRes);
                return matchRes;
            }
            else
            {
                return MatchResult.Fail;
            }
        }

        public void GenerateMatchinePattern(StringBuilder builder)
        {
            builder.Append("{");

            if (!(restMatcher is EmptySeqMatcher<Atom>))
            {
                innerMatcher.GenerateMatchinePattern(builder);
                builder.Append(",");
                restMatcher.GeneratingMatchinePatterm(builder);
            }
            else
            {
                innerMatcher.GenerateMatchinePattern(builder);
            }
            builder.Append("}");
        }

        public void GeneratingMatchinePatterm(StringBuilder builder)
        {
            innerMatcher.GenerateMatchinePattern(builder);
            if (!(restMatcher is EmptySeqMatcher<Atom>))
            {
                builder.Append(",");
                restMatcher.GeneratingMatchinePatterm(builder);
            }
        }

        /// <summary>
        /// Same depth-first backtracking as the compound version, with the head tried through
        /// MultiMatchAtom.
        /// </summary>
        public IEnumerable<IMatchResult> MultiMatch(int index, ISequence<Atom> sequence, IMatchResult current, IMatchContext ctxt)
        {
            if (sequence.Count > index)
            {
                var recursiveMatchRes = innerMatcher.MultiMatchAtom(sequence[index], current, ctxt);
                foreach (IMatchResult currentMatchResult in recursiveMatchRes)
                {
                    var continuationResults = restMatcher.MultiMatch(index + 1, sequence, currentMatchResult, ctxt);

                    foreach (IMatchResult continuationResult in continuationResults)
                    {
                        yield return continuationResult;                        
                    }
                }
            }
        }
    }

    /// <summary>
    /// Works on mixed sequences and dispatches on node kind; any kind other than compound is
    /// treated as an atom.
    /// </summary>
    class SingleAstAndContinuationMatcher : ISeqMatcher<IAst>
    {
        /// <summary>
        /// Head matcher; it must answer both MatchCompound and MatchAtom, since the element kind is
        /// known only at match time.
        /// </summary>
        IMatcher innerMatcher;
        ISeqMatcher<IAst> restMatcher;

        public SingleAstAndContinuationMatcher(IMatcher innerMatcher, ISeqMatcher<IAst> restMatcher)
        {
            this.innerMatcher = innerMatcher;
            this.restMatcher = restMatcher;
        }

        public IMatchResult Match(int index, ISequence<IAst> sequence)
        {
            // An index past the end fails, as in the other element matchers.
            if (sequence.Count > index)
            {
                var ast = sequence[index];
                // A non-compound that is not an Atom becomes null through the cast and is passed
                // on as null.
                var matchRes = (ast.Kind == AstKind.Compound ? innerMatcher.MatchCompound(ast as ICompound) : innerMatcher.MatchAtom(ast as Atom)) ?? MatchResult.Fail;
                var restRes = restMatcher.Match(index + 1, sequence);
                matchRes = matchRes.Combine(restRes);
                return matchRes;
            }
            else
            {
                return MatchResult.Fail;
            }
        }

        public void GenerateMatchinePattern(StringBuilder builder)
        {
            builder.Append("{");

            if (!(restMatcher is EmptySeqMatcher<IAst>))
            {
                innerMatcher.GenerateMatchinePattern(builder);
                builder.Append(",");
                restMatcher.GeneratingMatchinePatterm(builder);
            }
            else
            {
                innerMatcher.GenerateMatchinePattern(builder);
            }
            builder.Append("}");
        }

        public void GeneratingMatchinePatterm(StringBuilder builder)
        {
            innerMatcher.GenerateMatchinePattern(builder);
            if (!(restMatcher is EmptySeqMatcher<IAst>))
            {
                builder.Append(",");
                restMatcher.GeneratingMatchinePatterm(builder);
            }
        }

        public IEnumerable<IMatchResult> MultiMatch(int index, ISequence<IAst> sequence, IMatchResult current, IMatchContext ctxt)
        {
            if (sequence.Count > index)
            {
                var ast = sequence[index];
                // Same kind dispatch as Match; each alternative from the head seeds its own
                // continuation search below.
                var recursiveMatchRes = ast.Kind == AstKind.Compound ? innerMatcher.MultiMatchCompound(ast as ICompound, current, ctxt) : innerMatcher.MultiMatchAtom(ast as Atom, current, ctxt);
                foreach (IMatchResult currentMatchResult in recursiveMatchRes)
                {
                    var continuationResults = restMatcher.MultiMatch(index + 1, sequence, currentMatchResult, ctxt);

                    foreach (IMatchResult continuationResult in continuationResults)
                    {
                        yield return continuationResult;
                    }
                }
            }
        }
    }


}
