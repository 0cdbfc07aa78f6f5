/*
 * Runs one top-down rewrite step: Action asks the prefix context for the node's target slot, casts
 * the node through the base class's cached GetNode and hands both to the subclass's Transform.
 * Success raises the transformed event. On an exception, the filter first asks the context handler
 * or the virtual override whether to handle it, and if so runs OnFailedTransform before the catch
 * records the failure and raises the failed event. Selection goes through IsApplicable, and keys
 * come from the base class's key resolution.
 */
using System;
using Zenletia.Common.AST;
using Zenletia.Common.Tools.Composition;
using Zenletia.Common.Tools.Transform;
using Zenletia.Common.Visitor;
using Miberia.Common.Events;
using Miberia.Common.Tools;

namespace Zenletia.Common.Tools.Composition;

/// <summary>
/// Top-down step: writes its output into the target slot obtained for the node before the node's
/// children are visited.
/// </summary>
public abstract class PrefixTransformAstDelegate<TDelegator, TContext>
    : ExtensibleAstDelegate<TDelegator, TContext>,
      ISelectableAstDelegate<TContext>, IApplicableAstDelegate<TContext>,
      IOrderableAstDelegate<TContext>
    where TDelegator : class, IAst
    where TContext : IPrefixTransformContext
{
    /// <summary>
    /// Both publishers stay null until a non-null EventAggregator is injected through Events, which
    /// is why every raise uses null-conditional calls.
    /// </summary>
    private EventPublisher<NodeTransformed> nodeTransformed;
    private EventPublisher<NodeTransformFailed> nodeTransformFailed;

    public abstract int Priority { get; }
    
    [Request(Method.Transform)]
    protected abstract void Transform(TDelegator node, IBuilderSlot target, TContext ctx);

    protected override void PublishEvents(EventAggregator events)
    {
        var type = this.GetType();
        events.Publish(out this.nodeTransformed, type);
        events.Publish(out this.nodeTransformFailed, type);
    }
    internal override void Action(IAst node, TContext ctx)
    {
        // Nodes with no target slot are skipped without calling Transform or raising either event.
        if (ctx.PrefixTransformContext.GetTarget(node, out var target))
        {
            var current = this.GetNode(node);
            try
            {
                this.Transform(current, target.Slot, ctx);
                nodeTransformed?.Handler?.Invoke(this, node, ctx);
            }
            catch (Exception ex) when (HandleException(ex, current, target.Slot, ctx))
            {
                // The cast assumes every node that reaches this point is a Compound.
                ctx.PrefixTransformContext.FailedTransformation((Compound)node, in target, ex);
                nodeTransformFailed?.Handler?.Invoke(this, node, ctx);
            }
        }
    }

    /// <summary>
    /// Recovery errors in OnFailedTransform go through the same handler; an unhandled one escapes
    /// from within the exception filter.
    /// </summary>
    private bool HandleException(Exception ex, TDelegator node, IBuilderSlot target, TContext ctx)
    {
        // Because this runs inside the exception filter, recovery in OnFailedTransform finishes
        // before FailedTransformation is recorded. If the handler declines, recovery is skipped
        // and the original exception propagates.
        if (HandleException("Transform", ex, node, ctx))
        {
            try
            {
                this.OnFailedTransform(node, target, ctx);
            }
            catch (Exception ex1) when (HandleException("OnFailedTransform", ex1, node, ctx))
            {
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// The default does nothing, so a handled failure only records the exception and raises the
    /// failed event.
    /// </summary>
    protected virtual void OnFailedTransform(TDelegator node, IBuilderSlot target, TContext ctx)
    {
    }

    /// <summary>
    /// GetNode's result is the same node reference, so the second GetNode inside IsApplicable
    /// reuses the cached cast.
    /// </summary>
    bool ISelectableAstDelegate<TContext>.Select(IAst node, TContext context, out uint hLocalCtx)
        => ((IApplicableAstDelegate<TContext>)this).IsApplicable(this.GetNode(node), context, out hLocalCtx);

    bool IApplicableAstDelegate<TContext>.IsApplicable(IAst node, TContext context, out uint hLocalCtx)
    {
        hLocalCtx = 0;
        try
        {
            return this.IsApplicable(this.GetNode(node), context);
        }
        catch (Exception ex) when (HandleException("IsApplicable", ex, node, context))
        {
            return false;
        }
    }

    protected virtual bool IsApplicable(TDelegator delegator, TContext context) => true;

    /// <summary>
    /// This is true only when the concrete type overrides a key member, because the constructor
    /// records overrides rather than these null defaults.
    /// </summary>
    bool IApplicableAstDelegate<TContext>.IsKeyed => this.requests[Method.SelectionKey] != 0
        || this.requests[Method.GetSelectionKeys] != 0;

    int IApplicableAstDelegate<TContext>.GetSelectionKeys(out object key, out object[] keys)
        => GetSelectionKeys(out key, out keys);

    [Request(Method.SelectionKey)]
    protected override object SelectionKey => null;

    [Request(Method.GetSelectionKeys)]
    protected override object[] GetSelectionKeys() => null;
}
