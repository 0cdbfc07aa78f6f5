namespace Zenletia.Common.AST.Interfaces;

using Zenletia.Common.Visitor;

/// <summary>
/// A node of a language that stands for an identifier; it is visited and located like any node.
/// </summary>
[CLSCompliant(true)]
public interface IIdentifier : IAst, IVisitable<IAst>, ILocatable
{
}
