using Zenletia.Common.AST;
using Zenletia.Common.Tools.Composition;
using Zenletia.Common.Tools.Transform;
using Miberia.Common;
using Miberia.Common.Events;
using Miberia.Common.Tools;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Zenletia.Common.Tools.Composition;

/// <summary>
/// Base class for replace delegates that depends only on the node state.
/// </summary>
/// <typeparam name="TDelegator">
/// The type of nodes the delegate applies to.
/// </typeparam>
/// <typeparam name="TResult">
/// The type of nodes the delegate can return.
/// </typeparam>
/// <typeparam name="TContext">
/// The type of the visit context.
/// </typeparam>
/// <seealso cref="SearchAstDelegate{TDelegator, TContext}"/>
/// <seealso cref="ReplaceAstDelegate{TDelegator, TResult, TContext, TLocalContext}"/>
public abstract class ReplaceAstDelegate<
    TDelegator,
    TResult,
    TContext> :
    ExtensibleAstDelegate<TDelegator, TContext>,
    ISelectableAstDelegate<TContext>,
    IApplicableAstDelegate<TContext>
    where TDelegator : class, IAst
    where TResult : class, IAst
    where TContext : IReplaceContext, IExtensibleAstDelegateContext {
    /// <summary>
    /// Provides the <see cref="NodeReplaced"/> event publisher.
    /// </summary>
    private EventPublisher<NodeReplaced>? nodeReplaced;

    /// <summary>
    /// Provides the <see cref="NodeReplaceFailed"/> event publisher.
    /// </summary>
    private EventPublisher<NodeReplaceFailed>? nodeReplaceFailed;

    /// <summary>
    /// See <see cref="IOrderableAstDelegate{TContext}.Priority"/>.
    /// </summary>
    public abstract int Priority { get; }

    /// <summary>
    /// Determines if the delegate can be applied to a node.
    /// </summary>
    /// <param name="node">The node to replace.</param>
    /// <param name="context">The context to replace under.</param>
    /// <returns>
    /// <see langword="true"/> if this delegate can be applied to
    /// <paramref name="node"/> in <paramref name="context"/> and
    /// <see langword="false"/> otherwise.
    /// </returns>
    protected abstract bool IsApplicable(
        TDelegator node,
        TContext context);

    /// <summary>
    /// See <see cref="ExtensibleAstDelegate{TDelegator, TContext, TLocalContext}.PublishEvents(EventAggregator)"/>.
    /// </summary>
    protected override void PublishEvents(EventAggregator events) {
        // The runtime type is used, so each concrete delegate publishes under its own type rather
        // than under this base class.
        Type thisType = GetType();

        // The publishers may stay null. Every raise below goes through ?. so a delegate whose
        // events were never published still runs.
        events.Publish(out nodeReplaced, thisType);
        events.Publish(out nodeReplaceFailed, thisType);
    }

    /// <summary>
    /// See <see cref="Zenletia.Common.Tools.Composition.ISelectableAstDelegate{TContext}.Select(Zenletia.Common.AST.IAst, TContext, out uint)"/>.
    /// </summary>
    bool ISelectableAstDelegate<TContext>.Select(
        IAst node,
        TContext context,
        out uint hLocalCtx) => ((IApplicableAstDelegate<TContext>)this).IsApplicable(
            GetNode(node),
            context,
            out hLocalCtx);

    /// <summary>
    /// See <see cref="IApplicableAstDelegate{TContext}.IsApplicable(IAst, TContext, out uint)"/>.
    /// </summary>
    bool IApplicableAstDelegate<TContext>.IsApplicable(
        IAst node,
        TContext context,
        out uint hLocalCtx) {
        
        // A delegate without local state never stores anything, so the handle it gives the visitor
        // is always 0.
        hLocalCtx = 0;

        // If HandleException returns false, the filter does not match and the exception leaves
        // this method. It is not turned into false.
        try {
            return IsApplicable(GetNode(node), context);
        }
        catch (Exception ex) when (HandleException(
            nameof(IsApplicable),
            ex,
            node,
            context)) {
            return false;
        }
    }

    /// <summary>
    /// See <see cref="Visitor.IDelegate{TNode, TContext}.Action(TNode, TContext)"/>.
    /// </summary>
    internal override void Action(IAst node, TContext ctx) {
        // The typed node is fetched before the try so the catch filter can pass the same typed
        // node to the failure handling.
        var node_ = GetNode(node);

        try {
            // Check if the overload returning a single node was requested.
            if (requests[ExtensibleDelegateConstants.SingleReplaceMethod] != 0) {
                if (Replace(node_, ctx, out TResult result)) {
                    // ReplaceState and the NodeReplaced event are touched only when Replace
                    // returns true. Returning false leaves the node as it was and raises nothing.
                    ctx.ReplaceState.NewNode = result;

                    nodeReplaced?.Handler?.Invoke(this, new(
                        node,
                        ctx,
                        result));
                }
            }
            // Otherwise check the overload returning several nodes.
            else if (requests[ExtensibleDelegateConstants.MultiReplaceMethod] != 0) {
                // This must stay the else branch. Running both overloads would set both NewNode
                // and NewNodes for one node.
                if (Replace(
                    GetNode(node),
                    ctx,
                    out TResult[]? results)) {
                    ctx.ReplaceState.NewNodes = results;

                    nodeReplaced?.Handler?.Invoke(this, new(
                        node,
                        ctx,
                        results));
                }
            }
        }
        catch (Exception ex) when (HandleException(ex, node_, ctx)) {
            // The filter runs before this body, so OnFailedReplace has already run by the time
            // NodeReplaceFailed is raised.
            nodeReplaceFailed?.Handler?.Invoke(this, node, ctx);
        }
    }

    /// <summary>
    /// Handles an exception in the <see cref="Replace(TDelegator, TContext, out TResult)"/>
    /// overloads.
    /// </summary>
    /// <param name="ex">
    /// The exception to check.
    /// </param>
    /// <param name="node">
    /// The node was visited when the exception was thrown.
    /// </param>
    /// <param name="ctx">
    /// The context the node was visited under.
    /// </param>
    /// <returns>
    /// <see langword="true"/> if <c>try</c>/<c>catch</c>/<c>when</c> blocks
    /// should handle the exception as a failed replace and
    /// <see langword="false"/> if they should treat the exception as though
    /// the delegate could not be applied.
    /// </returns>
    private bool HandleException(
        Exception ex,
        TDelegator node,
        TContext ctx) {

        // The callback on the replace context takes precedence: when it is set, the virtual
        // OnFailedReplace is never called. An exception from either one goes through the same
        // filter. If that filter rejects it, the exception escapes from inside the outer filter;
        // .NET swallows it there, the outer filter counts as false, and the original exception
        // propagates.
        if (HandleException(nameof(Replace), ex, node, ctx)) {
            try {
                if (ctx.ReplaceContext.OnFailedReplace is { } onFailedReplace)
                    onFailedReplace(node);
                else
                    OnFailedReplace(node, ctx);
            }
            catch (Exception onFailedException) when (HandleException(
                nameof(OnFailedReplace),
                onFailedException,
                node,
                ctx)) {
            }

            // This returns true even when the failure handler threw, as long as that second
            // exception was accepted by HandleException.
            return true;
        }
        else {
            return false;
        }
    }

    /// <summary>
    /// Handles a failed replace.
    /// </summary>
    /// <param name="node">
    /// The node that triggered the failed replace.
    /// </param>
    /// <param name="ctx">
    /// The context the <paramref name="node"/> was replaced under.
    /// </param>
    /// <seealso cref="HandleException(Exception, TDelegator, TContext)"/>
    protected virtual void OnFailedReplace(
        TDelegator node,
        TContext ctx) {}


    /// <summary>
    /// Perform a replace operation on a node, in the current context.
    /// </summary>
    /// <param name="node">The node to replace.</param>
    /// <param name="ctx">The current context.</param>
    /// <param name="result">
    /// The replacement node or <see langword="null"/> if a replacement was not
    /// requested.
    /// </param>
    [Request(1073741830u)]
    protected virtual bool Replace(
        TDelegator node,
        TContext ctx,
        out TResult result)
        => throw new NotSupportedException();

    /// <summary>
    /// Perform a replace operation on a node, in the current context.
    /// </summary>
    /// <param name="node">The node to replace.</param>
    /// <param name="ctx">The current context.</param>
    /// <param name="result">
    /// The replacement node or <see langword="null"/> if a replacement was not
    /// requested.
    /// </param>
    [Request(1073741831u)]
    protected virtual bool Replace(
        TDelegator node,
        TContext ctx,
        out TResult[]? result)
        => throw new NotSupportedException();

    /// <summary>
    /// See <see cref="ISelectableAstDelegate{TContext}.IsKeyed"/>.
    /// </summary>
    bool IApplicableAstDelegate<TContext>.IsKeyed =>
        requests[ExtensibleDelegateConstants.SelectionKey] != 0 ||
            requests[ExtensibleDelegateConstants.MultiSelectionKeys] != 0;

    /// <summary>
    /// See <see cref="ISelectableAstDelegate{TContext}.GetSelectionKeys(out object, out object[])"/>.
    /// </summary>
    int IApplicableAstDelegate<TContext>.GetSelectionKeys(
        out object key,
        out object[] keys) => GetSelectionKeys(out key, out keys);

    // For now, using defaults means there is no way to not select a replace
    // delegate based on a key. Use a SearchAstDelegate if this is required.
    [Request(Method.SelectionKey)]
    protected override object? SelectionKey => null;
    [Request(Method.GetSelectionKeys)]
    protected override object?[]? GetSelectionKeys() => null;
}

/// <summary>
/// Base class for replace delegates that maintains state.
/// </summary>
/// <typeparam name="TDelegator">
/// The type of nodes the delegate applies to.
/// </typeparam>
/// <typeparam name="TResult">
/// The type of nodes the delegate can return.
/// </typeparam>
/// <typeparam name="TContext">
/// The type of the visit context.
/// </typeparam>
/// <typeparam name="TLocalContext">
/// The type of the state maintained by the delegate.
/// </typeparam>
/// <seealso cref="SearchAstDelegate{TDelegator, TContext}"/>
/// <seealso cref="ReplaceAstDelegate{TDelegator, TResult, TContext}"/>
public abstract class ReplaceAstDelegate<
    TDelegator,
    TResult,
    TContext,
    TLocalContext> :
    ExtensibleAstDelegate<TDelegator, TContext, TLocalContext>,
    ISelectableAstDelegate<TContext>,
    IApplicableAstDelegate<TContext>,
    IDumpableDelegate
    where TDelegator : class, IAst
    where TResult : class, IAst
    where TContext : IReplaceContext, IExtensibleAstDelegateContext
    where TLocalContext : struct {
    /// <summary>
    /// Provides the <see cref="NodeReplaced"/> event publisher.
    /// </summary>
    private EventPublisher<NodeReplaced>? nodeReplaced;

    /// <summary>
    /// Provides the <see cref="NodeReplaceFailed"/> event publisher.
    /// </summary>
    private EventPublisher<NodeReplaceFailed>? nodeReplaceFailed;

    /// <summary>
    /// See <see cref="IOrderableAstDelegate{TContext}.Priority"/>.
    /// </summary>
    public abstract int Priority { get; }

    /// <summary>
    /// Determines if the delegate can be applied to a node.
    /// </summary>
    /// <param name="node">The node to replace.</param>
    /// <param name="context">The context to replace under.</param>
    /// <param name="localCtx">
    /// If the delegate can be applied, this is the local context that will
    /// maintain the state the delegate uses to implement the Replace method(s).
    /// </param>
    /// <returns>
    /// <see langword="true"/> if this delegate can be applied to
    /// <paramref name="node"/> in <paramref name="context"/> and
    /// <see langword="false"/> otherwise.
    /// </returns>
    protected abstract bool IsApplicable(
        TDelegator node,
        TContext context,
        out TLocalContext localCtx);

    /// <summary>
    /// See <see cref="ExtensibleAstDelegate{TDelegator, TContext, TLocalContext}.PublishEvents(EventAggregator)"/>.
    /// </summary>
    protected override void PublishEvents(EventAggregator events) {
        Type thisType = GetType();

        events.Publish(out nodeReplaced, thisType);
        events.Publish(out nodeReplaceFailed, thisType);
    }

    /// <summary>
    /// See <see cref="Zenletia.Common.Tools.Composition.ISelectableAstDelegate{TContext}.Select(Zenletia.Common.AST.IAst, TContext, out uint)"/>.
    /// </summary>
    bool ISelectableAstDelegate<TContext>.Select(
        IAst node,
        TContext context,
        out uint hLocalCtx) => ((IApplicableAstDelegate<TContext>)this).IsApplicable(
            node,
            context,
            out hLocalCtx);

    /// <summary>
    /// See <see cref="IApplicableAstDelegate{TContext}.IsApplicable(IAst, TContext, out uint)"/>.
    /// </summary>
    bool IApplicableAstDelegate<TContext>.IsApplicable(
        IAst node,
        TContext context,
        out uint hLocalCtx) {
        
        // The handle is 0 whenever the delegate is not applicable or IsApplicable throws. A handle
        // is only created for an applicable node.
        hLocalCtx = 0;

        bool isApplicable = false;
        // This is assigned only by a call that completed. It is read only on the isApplicable
        // path, after such a call.
        TLocalContext localCtx;
        
        try {
            isApplicable = IsApplicable(GetNode(node), context, out localCtx);
        }
        catch (Exception ex) when (HandleException(
            nameof(IsApplicable),
            ex,
            node,
            context)) {
            return false;
        }

        if (isApplicable) {
            // The local state is copied into context storage. The visitor must pass this handle
            // back unchanged to Action so GetRef reaches the same slot.
            hLocalCtx = GetContextStorage().Save(in localCtx);

            return true;
        }
        else {
            return false;
        }
    }

    /// <summary>
    /// See <see cref="Visitor.IDelegate{TNode, TContext}.Action(TNode, TContext)"/>.
    /// </summary>
    internal override void Action(IAst node, TContext ctx, uint hLocalCtx) {
        var node_ = GetNode(node);
        // This is a ref into storage, not a copy. Changes Replace makes to localCtx stay in the
        // slot and are seen by OnFailedReplace through the catch filter.
        ref var localCtx = ref GetContextStorage().GetRef(hLocalCtx);

        // The slot is resolved before the try, so the filter can hand the same ref to
        // HandleException.
        try {
            // Check if the overload returning a single node was requested.
            if (requests[ExtensibleDelegateConstants.SingleReplaceMethod] != 0) {
                // The single-node overload is preferred; the array overload runs only when
                // requests[6u] is 0.
                if (Replace(node_, ctx, ref localCtx, out TResult result)) {
                    ctx.ReplaceState.NewNode = result;

                    nodeReplaced?.Handler?.Invoke(this, new(
                        node,
                        ctx,
                        result));
                }
            }
            // Otherwise check the overload returning several nodes.
            else if (requests[ExtensibleDelegateConstants.MultiReplaceMethod] != 0) {
                // GetRef is called again with the same handle, so it addresses the same slot as
                // localCtx.
                if (Replace(
                    GetNode(node),
                    ctx,
                    ref GetContextStorage().GetRef(hLocalCtx),
                    out TResult[]? results)) {
                    // As with NewNode, NewNodes is set and the event raised only when Replace
                    // returns true.
                    ctx.ReplaceState.NewNodes = results;

                    nodeReplaced?.Handler?.Invoke(this, new(
                        node,
                        ctx,
                        results));
                }
            }
        }
        catch (Exception ex) when (HandleException(ex, node_, ctx, ref localCtx)) {
            // OnFailedReplace, or the context callback, has already run in the filter before this
            // event is raised.
            nodeReplaceFailed?.Handler?.Invoke(this, node, ctx);
        }
    }

    /// <summary>
    /// Handles an exception in the <see cref="Replace(TDelegator, TContext, ref TLocalContext, out TResult)"/>
    /// overloads.
    /// </summary>
    /// <param name="ex">
    /// The exception to check.
    /// </param>
    /// <param name="node">
    /// The node was visited when the exception was thrown.
    /// </param>
    /// <param name="ctx">
    /// The context the node was visited under.
    /// </param>
    /// <param name="localCtx">
    /// The local context that was in use while visiting the node.
    /// </param>
    /// <returns>
    /// <see langword="true"/> if <c>try</c>/<c>catch</c>/<c>when</c> blocks
    /// should handle the exception as a failed replace and
    /// <see langword="false"/> if they should treat the exception as though
    /// the delegate could not be applied.
    /// </returns>
    private bool HandleException(
        Exception ex,
        TDelegator node,
        TContext ctx,
        ref TLocalContext localCtx) {

        // The callback on the replace context wins over the virtual method. Note that the callback
        // receives only the node and never sees localCtx.
        if (HandleException(nameof(Replace), ex, node, ctx)) {
            try {
                if (ctx.ReplaceContext.OnFailedReplace is { } onFailedReplace)
                    onFailedReplace(node);
                else
                    OnFailedReplace(node, ctx, ref localCtx);
            }
            catch (Exception onFailedException) when (HandleException(
                nameof(OnFailedReplace),
                onFailedException,
                node,
                ctx)) {
            }

            // This returns true even when the failure handler threw and that exception was
            // accepted.
            return true;
        }
        else {
            return false;
        }
    }

    /// <summary>
    /// Handles a failed replace.
    /// </summary>
    /// <param name="node">
    /// The node that triggered the failed replace.
    /// </param>
    /// <param name="ctx">
    /// The context the <paramref name="node"/> was replaced under.
    /// </param>
    /// <param name="localCtx">
    /// The local context that was in use while trying to replace
    /// <paramref name="node"/>.
    /// </param>
    /// <seealso cref="HandleException(Exception, TDelegator, TContext, ref TLocalContext)"/>
    protected virtual void OnFailedReplace(
        TDelegator node,
        TContext ctx,
        ref TLocalContext localCtx) {}


    /// <summary>
    /// Perform a replace operation on a node, in the current context.
    /// </summary>
    /// <param name="node">The node to replace.</param>
    /// <param name="ctx">The current context.</param>
    /// <param name="localCtx">TState state to use while visiting the node.</param>
    /// <param name="result">
    /// The replacement node or <see langword="null"/> if a replacement was not
    /// requested.
    /// </param>
    [Request(1073741830u)]
    protected virtual bool Replace(
        TDelegator node,
        TContext ctx,
        ref TLocalContext localCtx,
        out TResult result)
        => throw new NotSupportedException();

    /// <summary>
    /// Perform a replace operation on a node, in the current context.
    /// </summary>
    /// <param name="node">The node to replace.</param>
    /// <param name="ctx">The current context.</param>
    /// <param name="localCtx">TState state to use while visiting the node.</param>
    /// <param name="result">
    /// The replacement node or <see langword="null"/> if a replacement was not
    /// requested.
    /// </param>
    [Request(1073741831u)]
    protected virtual bool Replace(
        TDelegator node,
        TContext ctx,
        ref TLocalContext localCtx,
        [MaybeNullWhen(false)] out TResult[] result)
        => throw new NotSupportedException();

    /// <summary>
    /// See <see cref="ISelectableAstDelegate{TContext}.IsKeyed"/>.
    /// </summary>
    bool IApplicableAstDelegate<TContext>.IsKeyed =>
        requests[ExtensibleDelegateConstants.SelectionKey] != 0 ||
            requests[ExtensibleDelegateConstants.MultiSelectionKeys] != 0;

    /// <summary>
    /// See <see cref="ISelectableAstDelegate{TContext}.GetSelectionKeys(out object, out object[])"/>.
    /// </summary>
    int IApplicableAstDelegate<TContext>.GetSelectionKeys(
        out object key,
        out object[] keys) => GetSelectionKeys(out key, out keys);

    // For now, using defaults means there is no way to not select a replace
    // delegate based on a key. Use a SearchAstDelegate if this is required.
    [Request(Method.SelectionKey)]
    protected override object? SelectionKey => null;
    [Request(Method.GetSelectionKeys)]
    protected override object?[]? GetSelectionKeys() => null;

    #region IDumpableDelegate

    /// <summary>
    /// See <see cref="Miberia.Common.Tools.IDumpableDelegate.Dump(System.IO.TextWriter)"/>.
    /// </summary>
    void IDumpableDelegate.Dump(System.IO.TextWriter output) {
        // Only the concrete type name is written. Local state and keys are not part of the dump.
        output.Write(GetType().FullName);
    }

    #endregion
}
