using Zenletia.Common.AST;
using Zenletia.Common.Visitor;

namespace Zenletia.Common.Tools;

/// <summary>
/// Visitor delegate for AST nodes, tied to the node type it handles (its delegator).
/// </summary>
public interface IAstDelegate<in TContext> : IVisitorDelegate<IAst, TContext>, IWellKnownDelegate
{
}
