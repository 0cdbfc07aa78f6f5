/*
 * An IAst delegator visitor that adds a settable LevelsToSkip and a read-only CurrentIndex.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Visitor;

namespace Zenletia.Common.Tools;

internal interface IReplacerVisitor : IDelegatorVisitor<IAst>
{
	int LevelsToSkip { get; set; }

	int CurrentIndex { get; }
}
