/*
 * A visitor that also exposes a context, and is covariant in the context's type.
 */
namespace Zenletia.Common.Visitor;

public interface IVisitorWithContext<in TVisitable, out TContext> : IVisitor<TVisitable>
	where TVisitable : class, IVisitable<TVisitable>
{
	TContext Context { get; }
}
