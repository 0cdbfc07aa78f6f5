/*
 * A visitor that can be steered during its Traversal by stopping it or by skipping children,
 * siblings or the current node. The wider form adds a context and a provider that maps keys to
 * delegates.
 */
namespace Zenletia.Common.Visitor;

public interface IDelegatorVisitor<in TVisitable>
	: IVisitor<TVisitable>
	where TVisitable : class, IVisitable<TVisitable>
{
	Traversal Traversal { get; }
	void Stop(bool skipCurrent = true);
	void SkipChildren(bool skipCurrent = true);
	/// <summary>
	/// Unlike Stop and SkipChildren, this method defaults skipCurrent to false.
	/// </summary>
	void SkipSiblings(bool skipCurrent = false);
	void SkipCurrent();
	bool IsStopped { get; }
}

public interface IDelegatorVisitor<in TVisitable, out TDelegate, in TKey, TContext>
	: IVisitorWithContext<TVisitable, TContext>,
	IDelegatorVisitor<TVisitable>
	where TVisitable : class, IVisitable<TVisitable>
	where TDelegate : class, IVisitorDelegate<TVisitable, TContext>
{
	IDelegateProvider<TKey, TDelegate> Provider { get; }
}
