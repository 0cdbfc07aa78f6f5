using Zenletia.Common.AST;
using Zenletia.Common.Tools.Transform;
using Miberia.Common;
using Miberia.Common.Events;
using Miberia.Common.Tools;
using System;

namespace Zenletia.Common.Tools.Composition;

/// <summary>
/// Base class for search delegates that maintains no state.
/// </summary>
/// <typeparam name="TDelegator">
/// The type of nodes the delegate applies to.
/// </typeparam>
/// <typeparam name="TContext">
/// The type of the visit context.
/// </typeparam>
/// <seealso cref="ReplaceAstDelegate{TDelegator, TResult, TContext, TLocalContext}"/>
public abstract class SearchAstDelegate<
    TDelegator,
    TContext>
    : ExtensibleAstDelegate<TDelegator, TContext>
    , IOrderableAstDelegate<TContext>, IDumpableDelegate
    where TDelegator : class, IAst
    where TContext : ISearchContext, IExtensibleAstDelegateContext {

    /// <summary>
    /// See <see cref="IOrderableAstDelegate{TContext}.Priority"/>.
    /// </summary>
    public abstract int Priority { get; }

    /// <summary>
    /// See <see cref="ExtensibleAstDelegate{TDelegator, TContext, TLocalContext}.PublishEvents(EventAggregator)"/>.
    /// </summary>
    protected override void PublishEvents(EventAggregator events) { }

    /// <summary>
    /// See <see cref="Visitor.IDelegate{TNode, TContext}.Action(TNode, TContext)"/>.
    /// </summary>
    internal override void Action(IAst node, TContext ctx) {
        // The default Visit does nothing. When requests[2u] is 0, both the node conversion and the
        // try block are skipped.
        if (this.requests[ExtensibleDelegateConstants.VisitMethod] != 0) {
            var node_ = GetNode(node);

            try {
                // The catch filter decides the outcome: when HandleException returns false, the
                // exception propagates to the visitor.
                Visit(node_, ctx);
            }
            catch (Exception ex) when (HandleException(ex, node_, ctx)) {
            }
        }
    }

    /// <summary>
    /// Handles an exception in the <see cref="Visit(TDelegator, TContext)"/>
    /// overloads.
    /// </summary>
    /// <param name="ex">
    /// The exception to check.
    /// </param>
    /// <param name="node">
    /// The curren node being visited when the exception was raised.
    /// </param>
    /// <param name="ctx">
    /// The context in which the <paramref name="node"/> was being visited.
    /// </param>
    /// <returns>
    /// <see langword="true"/> if <c>try</c>/<c>catch</c>/<c>when</c> blocks
    /// should handle the exception and <see langword="false"/> if it should
    /// be treated as though the delegate could not be applied.
    /// </returns>
    /// <seealso cref="OnFailedVisit(TDelegator, TContext)"/>
    private bool HandleException(
        Exception ex,
        TDelegator node,
        TContext ctx) {

        // The context callback takes precedence over the virtual OnFailedVisit. An exception
        // thrown by either one is filtered with the OnFailedVisit name.
        if (HandleException(nameof(Visit), ex, node, ctx)) {
            try {
                if (ctx.SearchContext.OnFailedVisit is { } onFailedVisit)
                    onFailedVisit(node);
                else
                    OnFailedVisit(node, ctx);
            }
            catch (Exception onFailedException) when (HandleException(
                nameof(OnFailedVisit),
                onFailedException,
                node,
                ctx)) {
            }
            // A failed visit is swallowed after handling. Search delegates raise no failure event,
            // since PublishEvents publishes nothing.
            return true;
        }
        else {
            return false;
        }
    }

    /// <summary>
    /// Handles a failed visit.
    /// </summary>
    /// <param name="node">
    /// The node that triggered the failed visit.
    /// </param>
    /// <param name="ctx">
    /// The context the <paramref name="node"/> was being visited under.
    /// </param>
    /// <seealso cref="HandleException(Exception, TDelegator, TContext)"/>
    protected virtual void OnFailedVisit(
        TDelegator node,
        TContext ctx) {}

    /// <summary>
    /// Visits a node in a given context.
    /// </summary>
    /// <param name="node">The node to visit.</param>
    /// <param name="ctx"> The context the node is being visited in.</param>
    [Request(2147483650u)]
    protected virtual void Visit(
        TDelegator node,
        TContext ctx) {}

    // For now, using defaults means there is no way to have a search delegate
    // not key or shared based on a key. Use a ReplaceDelegate if this is
    // required.
    protected sealed override object? SelectionKey => null;
    /// <summary>
    /// Both members are sealed and return null, so a search delegate can never take part in
    /// key-based selection.
    /// </summary>
    protected sealed override object?[]? GetSelectionKeys() => null;

    #region IDumpableDelegate

    /// <summary>
    /// See <see cref="Miberia.Common.Tools.IDumpableDelegate.Dump(System.IO.TextWriter)"/>.
    /// </summary>
    void IDumpableDelegate.Dump(System.IO.TextWriter output) {
        output.Write(GetType().FullName);
    }

    #endregion
}
