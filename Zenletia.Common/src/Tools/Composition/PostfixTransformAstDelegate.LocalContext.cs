/*
 * Runs a postfix transform on one node type, carrying per-node local state from selection into the
 * transform. Selection calls IsApplicable, which stores the local context that the derived class
 * produced and returns a handle. Action later uses that handle to retrieve the stored local
 * context by ref. It then calls whichever Transform overload is requested and writes the outcome
 * into the shared PostfixResult. Failures are reported to the context with a fallback value and
 * published as events.
 */
using System;
using Zenletia.Common.AST;
using Zenletia.Common.Tools.Composition;
using Zenletia.Common.Tools.Transform;
using Zenletia.Common.Visitor;
using Miberia.Common.Events;
using Miberia.Common.Tools;

namespace Zenletia.Common.Tools.Composition;

public abstract class PostfixTransformAstDelegate<TDelegator, TContext, TLocalContext>
    : ExtensibleAstDelegate<TDelegator, TContext, TLocalContext>,
      ISelectableAstDelegate<TContext>, IApplicableAstDelegate<TContext>,
      IOrderableAstDelegate<TContext>
    where TDelegator : class, IAst
    where TContext : IPostfixTransformContext
{
    private EventPublisher<NodeTransformed> nodeTransformed;
    private EventPublisher<NodeTransformFailed> nodeTransformFailed;

    public abstract int Priority { get; }

    protected abstract ICompound DefaultValue { get; }

    protected abstract bool IsApplicable(TDelegator delegator, TContext context, out TLocalContext localCtx);

    protected override void PublishEvents(EventAggregator events)
    {
        var type = GetType();
        // The publishers stay null until an aggregator is injected, which is why each invocation
        // below uses null-conditional access.
        events.Publish(out this.nodeTransformed, type);
        events.Publish(out this.nodeTransformFailed, type);
    }
    internal override void Action(IAst node, TContext ctx, uint hLocalCtx)
    {
        ref var result = ref ctx.PostfixTransformContext.Result;
        var current = this.GetNode(node);
        // The handle is the one returned by IsApplicable, so a node must have been selected before
        // Action runs.
        ref var localCtx = ref this.GetContextStorage().GetRef(hLocalCtx);
        
        try
        {
            // The single-result overload is checked first; when it is requested, the array
            // overload is never called.
            if (requests[Method.GetTransform] != 0)
            {
                // N to 1
                var succeeded = this.Transform(current, ref result, ctx, ref localCtx, out ICompound outcome);
                // A null outcome is treated as an error even on success. It passes through the
                // exception filter like any other exception.
                if (outcome == null)
                    throw new NullReferenceException("Transform outcome cannot be null.");

                if (succeeded)
                {
                    // Writing through the ref changes the context's own PostfixResult, not a copy.
                    result.Value = outcome;
                    nodeTransformed?.Handler?.Invoke(this, node, ctx);
                    return;
                }

                // The outcome is non-null here, so the delegate's own replacement is reported
                // rather than DefaultValue.
                ctx.PostfixTransformContext.FailedTransformation(node, null, outcome ?? DefaultValue);
                return;
            }

            if (requests[Method.GetTransforms] != 0)
            {
                // N to N
                var succeeded = this.Transform(current, ref result, ctx, ref localCtx, out ICompound[] outcomes);
                if (outcomes == null || outcomes.Length == 0)
                    throw new NullReferenceException("Transform outcome cannot be null.");

                if (succeeded)
                {
                    result.Values = outcomes;
                    nodeTransformed?.Handler?.Invoke(this, node, ctx);
                    return;
                }

                // Unlike the single-result case, the returned array is discarded and DefaultValue
                // is reported.
                ctx.PostfixTransformContext.FailedTransformation(node, null, DefaultValue);
                return;
            }
        }
        catch (Exception ex) when (HandleException("Transform", ex, node, ctx))
        {
            ctx.PostfixTransformContext.FailedTransformation(node, ex, DefaultValue);
            nodeTransformFailed?.Handler?.Invoke(this, node, ctx);
        }
    }

    [Request(Method.GetTransform)]
    protected virtual bool Transform(TDelegator node, ref PostfixResult postfixResult, TContext context, ref TLocalContext localContext, out ICompound result)
    {
        result = null;
        return false;
    }

    [Request(Method.GetTransforms)]

    protected virtual bool Transform(TDelegator node, ref PostfixResult postfixResult, TContext context, ref TLocalContext localContext, out ICompound[] result)
    {
        result = null;
        return false;
    }

    bool ISelectableAstDelegate<TContext>.Select(IAst node, TContext context, out uint hLocalCtx)
        => ((IApplicableAstDelegate<TContext>)this).IsApplicable(node, context, out hLocalCtx);

    bool IApplicableAstDelegate<TContext>.IsApplicable(IAst node, TContext context, out uint hLocalCtx)
    {
        hLocalCtx = 0;
        TLocalContext scratch;
        bool result = false;

        try
        {
            // An exception here leaves scratch unused and no storage slot is allocated.
            result = this.IsApplicable(this.GetNode(node), context, out scratch);
        }
        catch (Exception ex) when (HandleException("IsApplicable", ex, node, context))
        {
            return false;
        }

        if (result)
        {
            // Local context is stored only for applicable nodes, and the handle travels through
            // the selector back into Action.
            hLocalCtx = GetContextStorage().Save(scratch);
            return true;
        }
        return false;
    }

    /// <summary>
    /// A delegate counts as keyed as soon as either key member is requested, even if that member
    /// returns null.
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
