/*
 * Routes compound matching to the abstract Match, so a subclass implements one method. Atoms and
 * sequences still fail through BaseMatcher.
 */
using Zenletia.Common.AST;

namespace Zenletia.Common.Tools.Matching
{
    public abstract class BaseTypeMatcher : BaseMatcher
    {
        public abstract IMatchResult Match(ICompound c);

        public override IMatchResult MatchCompound(ICompound compound)
        {
            return Match(compound);
        }
    }
}
