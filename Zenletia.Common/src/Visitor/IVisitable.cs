/*
 * A visitable node accepts a visitor that is typed over its own node type.
 */
namespace Zenletia.Common.Visitor;

public interface IVisitable<out TVisitable> where TVisitable : class, IVisitable<TVisitable>
{
	void Accept(IVisitor<TVisitable> visitor);
}
