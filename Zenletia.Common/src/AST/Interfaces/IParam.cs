/*
 * A parameter node exposes its type and its name as child nodes.
 */
namespace Zenletia.Common.AST.Interfaces;

using Zenletia.Common.Visitor;

[CLSCompliant(true)]
public interface IParam : IAst, IVisitable<IAst>, ILocatable
{
    IType Type { get; }
    IIdentifier Name { get; }
}
