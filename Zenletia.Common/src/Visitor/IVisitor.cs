/*
 * A visitor that handles nodes of a self-referencing visitable type.
 */
namespace Zenletia.Common.Visitor;

public interface IVisitor<in TVisitable>
	where TVisitable : class, IVisitable<TVisitable>
{
	void Visit(TVisitable node);
}
