namespace Zenletia.Common.AST.Interfaces;

using Zenletia.Common.Visitor;

/// <summary>
/// A node of a language that stands for a type; it is visited and located like any node.
/// </summary>
[CLSCompliant(true)]
public interface IType : IAst, IVisitable<IAst>, ILocatable
{
}
