/*
 * Three single-element matchers. The placeholder accepts any atom or compound and adds nothing.
 * The bind matcher accepts any compound and records it under its name. The bound matcher accepts
 * only a compound that SEquals the node already bound under its name. In multi-match, the
 * placeholder and bound matchers pass the current result through, while the bind matcher yields a
 * new result. Neither bind nor bound overrides MultiMatchAtom, so for atoms they yield nothing
 * through BaseMatcher.
 */
using System.Collections.Generic;
using System.Text;

using Zenletia.Common.AST;

namespace Zenletia.Common.Tools.Matching
{

    public class SingleElementPlaceHolderMatcher : BaseMatcher
    {
        public override IMatchResult MatchAtom(Atom atom)
        {
            return new MatchResult(true);
        }

        public override IMatchResult MatchCompound(ICompound compound)
        {
            return new MatchResult(true);
        }

        public override IEnumerable<IMatchResult> MultiMatchCompound(ICompound compound, IMatchResult current, IMatchContext ctxt)
        {
            yield return current;
        }

        public override IEnumerable<IMatchResult> MultiMatchAtom(Atom atom, IMatchResult current, IMatchContext ctxt)
        {
            yield return current;
        }

        public override void GenerateMatchinePattern(StringBuilder builder)
        {
            builder.Append(" _ ");
        }
    }

    public class SingleElementBindMatcher : BaseMatcher
    {
        string Name { get; set; }
        public SingleElementBindMatcher(string name)
        {
            Name = name;
        }
        public override IMatchResult MatchAtom(Atom atom)
        {
            // The one-shot forms start from an empty result, so the returned match holds this
            // single binding.
            var res = new MatchResult(true);
            res.SetBinding(Name, atom);
            return res;
        }

        public override IMatchResult MatchCompound(ICompound compound)
        {
            var res = new MatchResult(true);
            res.SetBinding(Name, compound);
            return res;
        }

        /// <summary>
        /// Combine copies current's bindings into a fresh result, so the SetBinding below leaves
        /// current untouched for other branches that share it. An earlier binding with the same
        /// name is overwritten. Success follows current.Success.
        /// </summary>
        public override IEnumerable<IMatchResult> MultiMatchCompound(ICompound compound, IMatchResult current, IMatchContext ctxt)
        {
            var match = (MatchResult)new MatchResult(true).Combine(current);
            match.SetBinding(Name, compound);
            yield return match;
        }

        public override void GenerateMatchinePattern(StringBuilder builder)
        {
            builder.Append(Name);
        }
    }


    public class SingleElementBoundMatcher : BaseMatcher
    {
        string Name { get; set; }
        public SingleElementBoundMatcher(string name)
        {
            Name = name;
        }
        /// <summary>
        /// The one-shot forms receive no earlier result, so there is no binding to compare with.
        /// </summary>
        public override IMatchResult MatchAtom(Atom atom)
        {
            throw new System.NotSupportedException();
        }

        public override IMatchResult MatchCompound(ICompound compound)
        {
            throw new System.NotSupportedException();
        }

        public override IEnumerable<IMatchResult> MultiMatchCompound(ICompound compound, IMatchResult current, IMatchContext ctxt)
        {
            // A bound value that is not an IAst fails the match. With a MatchResult, an unbound
            // name throws KeyNotFoundException rather than failing.
            IAst bind = current[Name] as IAst;
            if (bind != null && bind.SEquals(compound))
            {
                yield return current;
            }
        }

        public override void GenerateMatchinePattern(StringBuilder builder)
        {
            builder.Append(Name);
        }
    }
}
