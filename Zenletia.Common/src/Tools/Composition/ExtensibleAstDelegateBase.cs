/*
 * Provides the shared base for AST delegates that act on one node type within a given context
 * type. A derived class sees each node through GetNode, which casts it to the delegator type and
 * caches it until Cleanup. It reports its keys through GetSelectionKeys. Errors go through
 * HandleException. The requests table, built once per runtime type, decides which optional members
 * are consulted. When an EventAggregator is injected, the derived class can publish its events.
 */
using System;
using Zenletia.Common.AST;
using Zenletia.Common.Visitor;
using Miberia.Common.Events;
using Miberia.Common.Tools;

namespace Zenletia.Common.Tools.Composition;

public abstract class ExtensibleAstDelegateBase<TDelegator, TContext>:
    IWellKnownDelegate,
    IExtensibleAstDelegate
    where TDelegator : class, IAst
    where TContext : IExtensibleAstDelegateContext
{
    /// <summary>
    /// Per-type table of requested methods, indexed by Method; a nonzero entry means the member is
    /// consulted.
    /// </summary>
    private protected MethodRequests requests;
    private TDelegator last;
     
    protected abstract object SelectionKey { get; }
    protected abstract object[] GetSelectionKeys();
    protected abstract void PublishEvents(EventAggregator events);

    public virtual Type Delegator => typeof(TDelegator);

    Type IExtensibleAstDelegate.ContextType => typeof(TContext);

    protected ExtensibleAstDelegateBase() => requests = MethodRequests.Create(GetType(), 4);

    /// <summary>
    /// Casts only when the node differs by reference from the cached one, so repeated calls for the
    /// same node skip the cast; a node that is not a TDelegator throws InvalidCastException.
    /// </summary>
    private protected TDelegator GetNode(IAst node)
    {
        var last = this.last;
        if (last != node)
            this.last = last = (TDelegator)node;
        return last;
    }
    protected void Cleanup()
    {
        this.last = default;
    }

    /// <summary>
    /// A handler on the context takes precedence and receives the exception tagged with method name
    /// and node; otherwise the virtual overload decides. Callers use the result in an exception
    /// filter, so false lets the exception propagate.
    /// </summary>
    private protected bool HandleException(string methodName, Exception exception, IAst node, TContext ctx)
    {
        var handler = ctx.ExceptionHandler;

        return handler is not null?
            handler(this, exception.SetData(methodName, node)):
            HandleException(node, ctx, methodName, exception);
    }

    protected virtual bool HandleException(IAst node, TContext ctx, string methodName, Exception exception)
    {
        return false;
    }

    /// <summary>
    /// Returns how many keys apply: a non-null SelectionKey wins and gives 1; a one-element array
    /// is moved into key and gives 1; an array of 3 gives 3 with keys set. Null, empty or
    /// unrequested keys still give 1 with key left null.
    /// </summary>
    private protected int GetSelectionKeys(out object key, out object[] keys)
    {
        key = null;
        keys = null;

        if (requests[Method.SelectionKey] != 0)
        {
            if ((key = SelectionKey) is not null)
                return 1;
        }

        if (requests[Method.GetSelectionKeys] != 0)
        {
            if ((keys = GetSelectionKeys()) is not null)
            {
                var length = keys.Length;
                if (length == 1)
                {
                    key = keys[0];
                    return 1;
                }
                if (length > 1)
                    return length;
            }
        }
        return 1;
    }

    [System.ComponentModel.Composition.Import(AllowDefault = true)]
    public EventAggregator Events
    {
        // Setter only: a null import is ignored, otherwise the derived class publishes its events
        // into the aggregator.
        set
        {
            if (value is not null)
                this.PublishEvents(value);
        }
    }
}
