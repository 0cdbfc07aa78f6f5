/*
 * Internal contracts for composing AST delegates. Applicable delegates report, per node, whether
 * they apply, along with a uint local context and optional selection keys. Composable delegates
 * merge in a new delegate or a whole composed set, with an option to mutate, and finish through a
 * key comparer. Composed delegates expose their count and their indexed parts.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Visitor;
using Miberia.Common.Events;

namespace Zenletia.Common.Tools.Composition;

internal interface IApplicableAstDelegate<in TContext>
	: IOrderableAstDelegate<TContext>
{
	bool IsApplicable(IAst node, TContext context, out uint hLocalCtx);
	bool IsKeyed { get; }
	int GetSelectionKeys(out object key, out object[] keys);
}

internal interface IComposableDelegate<out T>
{
	T CompositionComplete(IEqualityComparer<object> keyComparer);
}

internal interface IComposableDelegate<out TDelegate, in TDelegate2>
	: IComposableDelegate<TDelegate>
{
	TDelegate Compose(TDelegate2 newDelegate, bool mayMutate);
	TDelegate Compose(IComposedDelegate<TDelegate2> composed, bool mayMutate);
}

internal interface IComposedDelegate<out TDelegate>
{
	bool IsKeyed { get; }
	int Count { get; }
	TDelegate this[int index] { get; }
	TDelegate[] Parts { get; }
}
