namespace Zenletia.Common.Tools.Search;

using Zenletia.Common.AST;
using Zenletia.Common.Visitor;
using System;

/// <summary>
/// Base of the search delegates: a visitor delegate whose hooks run only for the requested stages,
/// keyed by the node type <typeparamref name="T"/>.
/// </summary>
/// <typeparam name="T">Type of the handled node</typeparam>
/// <typeparam name="TContext">Context of the walk</typeparam>
public abstract class AstDelegate<T, TContext> : VisitorDelegate<IAst, TContext, T>, IAstDelegate<TContext>
    where T : class, IAst
{
    protected AstDelegate(VisitorRequest request)
        : base(request)
    { }

    /// <summary>
    /// Providers key the delegate on this type.
    /// </summary>
    public Type Delegator => typeof(T);
}
