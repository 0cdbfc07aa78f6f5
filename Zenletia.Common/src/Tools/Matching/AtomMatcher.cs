/*
 * Matches an atom by comparing its Text with the Text of the atom captured at construction. The
 * one-shot form returns a fresh result. The multi-match form passes the incoming result through
 * unchanged on equality and yields nothing otherwise.
 */
using System.Collections.Generic;
using System.Text;

using Zenletia.Common.AST;

namespace Zenletia.Common.Tools.Matching
{
    public class AtomMatcher : BaseMatcher
    {
        public Atom atom;

        public AtomMatcher(Atom atom)
        {
            this.atom = atom;
        }

        public override IMatchResult MatchAtom(Atom atom)
        {
            return new MatchResult(this.atom.Text == atom.Text);
        }

        public override void GenerateMatchinePattern(StringBuilder builder)
        {
            // For example, an atom with text foo emits @`_.Text == "foo"`.
            builder.Append(string.Format("@`_.Text == \"{0}\"`", atom.Text));
        }

        public override IEnumerable<IMatchResult> MultiMatchAtom(Atom atom, IMatchResult current, IMatchContext ctxt)

        {
            if (this.atom.Text == atom.Text)
            {
                yield return current;
            }
        }
    }
}
