/*
 * Defines an abstract top-down transform step whose per-node state is stored between the
 * applicability check and the transform. The explicit IsApplicable runs the derived check and, on
 * success, saves the produced local state in context storage and hands back a handle. Action later
 * finds the node's target slot, reads that state by ref through the handle and calls Transform. An
 * exception accepted by the shared handler runs OnFailedTransform, records a failed transformation
 * and raises the failure event; a clean run raises the success event.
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
/// Top-down variant with per-node state saved by IsApplicable and passed by ref to Transform and
/// OnFailedTransform.
/// </summary>
public abstract class PrefixTransformAstDelegate<TDelegator, TContext, TLocalContext>
    : ExtensibleAstDelegate<TDelegator, TContext, TLocalContext>,
      ISelectableAstDelegate<TContext>, IApplicableAstDelegate<TContext>,
      IOrderableAstDelegate<TContext>
    where TDelegator : class, IAst
    where TContext : IPrefixTransformContext
{
    /// <summary>
    /// Set in PublishEvents; the null-conditional invokes mean no event is raised if publishing
    /// never ran or no handler is attached.
    /// </summary>
    private EventPublisher<NodeTransformed> nodeTransformed;
    private EventPublisher<NodeTransformFailed> nodeTransformFailed;

    public abstract int Priority { get; }

    [Request(Method.Transform)]
    protected abstract void Transform(TDelegator node, IBuilderSlot target, TContext ctx, ref TLocalContext localCtx);

    protected abstract bool IsApplicable(TDelegator delegator, TContext context, out TLocalContext localCtx);

    protected override void PublishEvents(EventAggregator events)
    {
        Type type = GetType();
        events.Publish(out this.nodeTransformed, type);
        events.Publish(out this.nodeTransformFailed, type);
    }

    internal override void Action(IAst node, TContext ctx, uint hLocalCtx)
    {
        // When no target exists for the node, nothing runs and no event is raised.
        if (ctx.PrefixTransformContext.GetTarget(node, out var target))
        {
            var current = this.GetNode(node);
            // The handle must come from this node's IsApplicable call; the state is read by ref so
            // changes persist in storage.
            ref var localCtx = ref this.GetContextStorage().GetRef(hLocalCtx);
            // The handling runs inside the exception filter, before the stack unwinds, so
            // OnFailedTransform still sees the live localCtx; an exception the filter rejects
            // leaves Action with no event raised.
            try
            {
                this.Transform(current, target.Slot, ctx, ref localCtx);
                // Raised only when Transform returns without throwing.
                nodeTransformed?.Handler?.Invoke(this, node, ctx);
            }
            catch (Exception ex) when (HandleException(ex, current, target.Slot, ctx, ref localCtx))
            {
                // Reached only after OnFailedTransform has already run for this failure.
                ctx.PrefixTransformContext.FailedTransformation((Compound)node, in target, ex);
                nodeTransformFailed?.Handler?.Invoke(this, node, ctx);
            }
        }
    }

    /// <summary>
    /// OnFailedTransform sees the same local state that Transform may have modified before
    /// throwing.
    /// </summary>
    private bool HandleException(Exception ex, TDelegator node, IBuilderSlot target, TContext ctx, ref TLocalContext localCtx)
    {
        // Returning false lets the original Transform exception propagate out of Action.
        if (HandleException("Transform", ex, node, ctx))
        {
            try
            {
                this.OnFailedTransform(node, target, ctx, ref localCtx);
            }
            catch (Exception ex1) when (HandleException("OnFailedTransform", ex1, node, ctx))
            {
            }
            // A handled exception from OnFailedTransform is swallowed, so the step still counts as
            // a handled failure; an unhandled one escapes the filter, which C# then treats as
            // false.
            return true;
        }
        return false;
    }

    protected virtual void OnFailedTransform(TDelegator node, IBuilderSlot target, TContext ctx, ref TLocalContext localCtx)
    {
    }

    /// <summary>
    /// Selection is the applicability check itself, so the handle it returns is the one Action
    /// later receives.
    /// </summary>
    bool ISelectableAstDelegate<TContext>.Select(IAst node, TContext context, out uint hLocalCtx)
        => ((IApplicableAstDelegate<TContext>)this).IsApplicable(node, context, out hLocalCtx);

    /// <summary>
    /// Saves the local state only when the step applies. A handled exception returns false with
    /// handle 0.
    /// </summary>
    bool IApplicableAstDelegate<TContext>.IsApplicable(IAst node, TContext context, out uint hLocalCtx)
    {
        // Every false path, including a handled exception, leaves the handle at 0.
        hLocalCtx = 0;
        TLocalContext scratch;
        bool result = false;

        try
        {
            result = this.IsApplicable(this.GetNode(node), context, out scratch);
        }
        catch (Exception ex) when (HandleException("IsApplicable", ex, node, context))
        {
            return false;
        }

        if (result)
        {
            // Action reads this saved state back with GetRef using the returned handle.
            hLocalCtx = GetContextStorage().Save(scratch);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Keyed when either selection-key member has a nonzero entry in requests.
    /// </summary>
    bool IApplicableAstDelegate<TContext>.IsKeyed =>
        this.requests[Method.SelectionKey] != 0 || this.requests[Method.GetSelectionKeys] != 0;

    int IApplicableAstDelegate<TContext>.GetSelectionKeys(out object key, out object[] keys)
        => GetSelectionKeys(out key, out keys);

    [Request(Method.SelectionKey)]
    protected override object SelectionKey => null;

    [Request(Method.GetSelectionKeys)]
    protected override object[] GetSelectionKeys() => null;
}
