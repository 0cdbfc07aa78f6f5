/*
 * Runs a postfix transform on one node type without local state. It is chosen through Select or
 * IsApplicable, which returns handle 0. Action calls the requested Transform overload on the
 * cached node. On success it stores the outcome in the context's PostfixResult and raises
 * NodeTransformed. On failure or a handled exception it reports DefaultValue, or the delegate's
 * own outcome for a single result, to the context.
 */
using System;
using Zenletia.Common.AST;
using Zenletia.Common.Tools.Composition;
using Zenletia.Common.Tools.Transform;
using Zenletia.Common.Visitor;
using Miberia.Common.Events;
using Miberia.Common.Tools;

namespace Zenletia.Common.Tools.Composition;

public abstract class PostfixTransformAstDelegate<TDelegator, TContext>
    : ExtensibleAstDelegate<TDelegator, TContext>,
      ISelectableAstDelegate<TContext>, IApplicableAstDelegate<TContext>,
      IOrderableAstDelegate<TContext>
    where TDelegator : class, IAst
    where TContext : IPostfixTransformContext
{
    private EventPublisher<NodeTransformed> nodeTransformed;
    private EventPublisher<NodeTransformFailed> nodeTransformFailed;

    public abstract int Priority { get; }

    protected abstract ICompound DefaultValue { get; }

    protected override void PublishEvents(EventAggregator events)
    {
        var type = this.GetType();
        events.Publish(out this.nodeTransformed, type);
        events.Publish(out this.nodeTransformFailed, type);
    }
    internal override void Action(IAst node, TContext ctx)
    {
        ref var result = ref ctx.PostfixTransformContext.Result;
        var current = this.GetNode(node);

        try
        {
            // When both overloads are requested, only the single-result one runs.
            if (requests[Method.GetTransform] != 0)
            {
                // N to 1
                var succeeded = this.Transform(current, ref result, ctx, out ICompound outcome);
                // A null outcome raises an exception that the filter below can turn into a
                // recorded failure.
                if (outcome == null)
                    throw new NullReferenceException("Transform outcome cannot be null.");

                if (succeeded)
                {
                    result.Value = outcome;
                    nodeTransformed?.Handler?.Invoke(this, node, ctx);
                    return;
                }

                ctx.PostfixTransformContext.FailedTransformation(node, null, outcome ?? DefaultValue);
                return;
            }

            if (requests[Method.GetTransforms] != 0)
            {
                // N to N
                var succeeded = this.Transform(current, ref result, ctx, out ICompound[] outcomes);
                // An empty array is rejected just like null.
                if (outcomes == null || outcomes.Length == 0)
                    throw new NullReferenceException("Transform outcome cannot be null.");

                if (succeeded)
                {
                    result.Values = outcomes;
                    nodeTransformed?.Handler?.Invoke(this, node, ctx);
                    return;
                }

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
    protected virtual bool Transform(TDelegator node, ref PostfixResult postfixResult, TContext context, out ICompound result)
    {
        result = null;
        return false;
    }

    [Request(Method.GetTransforms)]

    protected virtual bool Transform(TDelegator node, ref PostfixResult postfixResult, TContext context, out ICompound[] result)
    {
        result = null;
        return false;
    }

    bool ISelectableAstDelegate<TContext>.Select(IAst node, TContext context, out uint hLocalCtx)
        => ((IApplicableAstDelegate<TContext>)this).IsApplicable(this.GetNode(node), context, out hLocalCtx);

    bool IApplicableAstDelegate<TContext>.IsApplicable(IAst node, TContext context, out uint hLocalCtx)
    {
        hLocalCtx = 0;
        try
        {
            // No local context exists, so hLocalCtx stays 0 whether or not the node applies.
            return this.IsApplicable(this.GetNode(node), context);
        }
        catch (Exception ex) when (HandleException("IsApplicable", ex, node, context))
        {
        }
        return false;
    }

    /// <summary>
    /// Every node applies unless a derived class narrows this.
    /// </summary>
    protected virtual bool IsApplicable(TDelegator delegator, TContext context) => true;

    /// <summary>
    /// True when either key member is requested, regardless of what that member returns.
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
