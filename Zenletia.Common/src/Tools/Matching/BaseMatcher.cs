/*
 * Supplies default IMatcher behaviour in which every match fails. Single-element methods return
 * the shared MatchResult.Fail, and multi-match methods yield an empty sequence. Subclasses
 * override only the element kinds they handle, and pattern generation is the one member they must
 * supply.
 */
using System.Collections.Generic;
using System.Text;

using Zenletia.Common.AST;

namespace Zenletia.Common.Tools.Matching
{

    public abstract class BaseMatcher : IMatcher
    {
        public abstract void GenerateMatchinePattern(StringBuilder builder);

        public virtual IMatchResult MatchAtom(Atom atom)
        {
            return MatchResult.Fail;
        }

        public virtual IMatchResult MatchCompound(ICompound compound)
        {
            return MatchResult.Fail;
        }

        public virtual IMatchResult MatchSequence(ISequence<ICompound> sequence)
        {
            return MatchResult.Fail;
        }

        /// <summary>
        /// An empty sequence means there is no way to continue, which is the multi-match form of
        /// failure.
        /// </summary>
        public virtual IEnumerable<IMatchResult> MultiMatchAtom(Atom atom, IMatchResult current, IMatchContext ctxt)
        {
            yield break;
        }

        public virtual IEnumerable<IMatchResult> MultiMatchCompound(ICompound compound, IMatchResult current, IMatchContext ctxt)
        {
            yield break;
        }
    }
}
