/*
 * Requires two matchers to both match the same compound, and supports only the multi-match form;
 * every other member throws NotSupportedException. Each result from the first matcher becomes the
 * starting result of the second, so bindings made by the first are visible to the second. The
 * output is every continuation produced this way, computed lazily. If the first matcher yields
 * nothing, the second is never run.
 */
using System.Collections.Generic;
using System.Text;

using Zenletia.Common.AST;

namespace Zenletia.Common.Tools.Matching
{
    public class ConjunctionMatcher : IMatcher
    {
        IMatcher matcher1;
        IMatcher matcher2;

        public ConjunctionMatcher(IMatcher matcher1, IMatcher matcher2)
        {
            this.matcher1 = matcher1;
            this.matcher2 = matcher2;
        }

        public IMatchResult MatchAtom(Atom atom)
        {
            throw new System.NotSupportedException();
        }

        public IMatchResult MatchCompound(ICompound compound)
        {
            throw new System.NotSupportedException();
        }

        public IMatchResult MatchSequence(ISequence<ICompound> sequence)
        {
            throw new System.NotSupportedException();
        }

        public IEnumerable<IMatchResult> MultiMatchAtom(Atom atom, IMatchResult current, IMatchContext ctxt)
        {
            throw new System.NotSupportedException();
        }

        public IEnumerable<IMatchResult> MultiMatchCompound(ICompound compound, IMatchResult current, IMatchContext ctxt)
        {
            // For example, if the first matcher yields r1 and r2, and the second yields one result
            // for r1 and none for r2, the conjunction yields exactly one result.
            foreach (IMatchResult currentResult in matcher1.MultiMatchCompound(compound, current, ctxt))
            {
                foreach (IMatchResult innerCurrentResult in matcher2.MultiMatchCompound(compound, currentResult, ctxt))
                {
                    yield return innerCurrentResult;
                }
            }
        }

        public void GenerateMatchinePattern(StringBuilder builder)
        {
            throw new System.NotSupportedException();
        }
    }
}
