/*
 * Base classes that adapt untyped visitor interface calls into overridable hooks typed on the
 * concrete node TDelegator. Each hook runs only when its slot in the inherited requests table is
 * nonzero, and any exception it throws is offered to HandleException, which decides whether it is
 * swallowed. The three-parameter variant also hands each hook a ref to a local context held in one
 * static Storage per TLocalContext, addressed by the hLocalCtx handle and released on Cleanup.
 * ExceptionExtensions stamps an exception with the failing hook's name and node type.
 */
using Zenletia.Common.Visitor;
using Miberia.Common.Collections;
using Miberia.Common.Tools;
using System;
using System.Runtime.CompilerServices;

namespace Zenletia.Common.Tools.Composition
{
    public abstract class ExtensibleAstDelegate<TDelegator, TContext> : ExtensibleAstDelegateBase<TDelegator, TContext>,
        IAstDelegate<TContext>, IVisitorDelegate<AST.IAst, TContext>, IDelegate<AST.IAst, TContext>, IWellKnownDelegate, IDumpableDelegate
        where TDelegator : class, AST.IAst
        where TContext : IExtensibleAstDelegateContext
    {
        protected static readonly object AnyKey = ExtensibleDelegateConstants.KeyedDelegateAnyKeyValue;

        internal abstract void Action(Common.AST.IAst obj, TContext ctx);

        /// <summary>
        /// The handle is dropped because this variant has no local context.
        /// </summary>
        void IDelegate<AST.IAst, TContext>.Action(AST.IAst obj, TContext ctx, uint hLocalCtx) => Action(obj, ctx);

        void IVisitorDelegate<AST.IAst, TContext>.BeforeChildren(AST.IAst node, TContext ctx, uint hLocalCtx)
        {
            // Reads the inherited requests field through a reference rather than a copy.
            ref var requests = ref this.requests;
            if (requests[ExtensibleDelegateConstants.BeforeChildrenMethod] != 0)
            {
                // The filter runs before unwinding: when HandleException returns true the
                // exception is swallowed and the visit goes on, otherwise it propagates to the
                // caller.
                try
                {
                    BeforeChildren(this.GetNode(node), ctx);
                }
                catch (Exception e) when (HandleException(nameof(BeforeChildren), e, node, ctx)) { }

            }
        }

        void IVisitorDelegate<AST.IAst, TContext>.AfterChildren(AST.IAst node, TContext ctx, uint hLocalCtx)
        {
            ref var requests = ref this.requests;
            if (requests[ExtensibleDelegateConstants.AfterChildrenMethod] != 0)
            {
                try
                {
                    AfterChildren(this.GetNode(node), ctx);
                }
                catch (Exception e) when (HandleException(nameof(AfterChildren), e, node, ctx)) { }
            }
        }

        uint IVisitorDelegate<AST.IAst, TContext>.EnterNode(AST.IAst node, TContext ctx, uint hLocalCtx)
        {
            ref var requests = ref this.requests;
            if (requests[ExtensibleDelegateConstants.EnterMethod] != 0)
            {
                try
                {
                    EnterNode(this.GetNode(node), ctx);
                }
                catch (Exception e) when (HandleException(nameof(EnterNode), e, node, ctx)) { }
            }
            // The incoming handle is returned unchanged; this variant never allocates a local
            // context.
            return hLocalCtx;
        }

        void IVisitorDelegate<AST.IAst, TContext>.ExitNode(AST.IAst node, TContext ctx, uint hLocalCtx)
        {
            ref var requests = ref this.requests;
            if (requests[ExtensibleDelegateConstants.ExitMethod] != 0)
            {
                try
                {
                    ExitNode(this.GetNode(node), ctx);
                }
                catch (Exception e) when (HandleException(nameof(ExitNode), e, node, ctx)) { }
            }
        }

        void IVisitorDelegate<AST.IAst, TContext>.Cleanup(AST.IAst node, TContext ctx, uint hLocalCtx)
        {
            // Unlike the other hooks, Cleanup runs without consulting the requests table.
            Cleanup();
        }

        /// <summary>
        /// Calls reach this override only when the matching requests slot is nonzero, so overriding
        /// alone does not make it run.
        /// </summary>
        [Request(0x80000003u)]
        protected virtual void BeforeChildren(TDelegator node, TContext ctx) { }

        [Request(0x80000004u)]
        protected virtual void AfterChildren(TDelegator node, TContext ctx) { }

        [Request(0x80000001u)]
        protected virtual void EnterNode(TDelegator node, TContext ctx) { }

        [Request(0x80000005u)]
        protected virtual void ExitNode(TDelegator node, TContext ctx) { }

        void IDumpableDelegate.Dump(System.IO.TextWriter output)
        {
            output.Write(this.GetType().FullName);
        }
    }

    /// <summary>
    /// One static Storage per T, shared by every delegate using that local context type; handles
    /// index into it.
    /// </summary>
    public static class LocalContext<T>
    {
        public readonly static Storage<T> Values = new Storage<T>();
    }

    public abstract class ExtensibleAstDelegate<TDelegator, TContext, TLocalContext> : ExtensibleAstDelegateBase<TDelegator, TContext>,
        IAstDelegate<TContext>, IVisitorDelegate<AST.IAst, TContext>, IDelegate<AST.IAst, TContext>, IWellKnownDelegate
        where TDelegator : class, AST.IAst
        where TContext : IExtensibleAstDelegateContext
    {
        protected static readonly object AnyKey = ExtensibleDelegateConstants.KeyedDelegateAnyKeyValue;

        internal abstract void Action(Common.AST.IAst obj, TContext ctx, uint hLocalCtx);
        /// <summary>
        /// Every instance with the same TLocalContext gets the same static storage.
        /// </summary>
        protected Storage<TLocalContext> GetContextStorage() => LocalContext<TLocalContext>.Values;

        /// <summary>
        /// The handle is passed through so Action can reach the node's local context.
        /// </summary>
        void IDelegate<AST.IAst, TContext>.Action(AST.IAst obj, TContext ctx, uint hLocalCtx) => Action(obj, ctx, hLocalCtx);

        void IVisitorDelegate<AST.IAst, TContext>.BeforeChildren(AST.IAst node, TContext ctx, uint hLocalCtx)
        {
            ref var requests = ref this.requests;
            if (requests[ExtensibleDelegateConstants.BeforeChildrenMethod] != 0)
            {
                try
                {
                    // GetRef gives the hook a reference into the storage slot, so changes it makes
                    // to localCtx persist for later hooks using the same handle.
                    BeforeChildren(GetNode(node), ctx, ref GetContextStorage().GetRef(hLocalCtx));
                }
                catch (Exception e) when (HandleException(nameof(BeforeChildren), e, node, ctx)) { }

            }
        }

        void IVisitorDelegate<AST.IAst, TContext>.AfterChildren(AST.IAst node, TContext ctx, uint hLocalCtx)
        {
            ref var requests = ref this.requests;
            if (requests[ExtensibleDelegateConstants.AfterChildrenMethod] != 0)
            {
                try
                {
                    AfterChildren(GetNode(node), ctx, ref GetContextStorage().GetRef(hLocalCtx));
                }
                catch (Exception e) when (HandleException(nameof(AfterChildren), e, node, ctx)) { }
            }
        }

        uint IVisitorDelegate<AST.IAst, TContext>.EnterNode(AST.IAst node, TContext ctx, uint hLocalCtx)
        {
            ref var requests = ref this.requests;
            if (requests[ExtensibleDelegateConstants.EnterMethod] != 0)
            {
                try
                {
                    EnterNode(GetNode(node), ctx, ref GetContextStorage().GetRef(hLocalCtx));
                }
                catch (Exception e) when (HandleException(nameof(EnterNode), e, node, ctx)) { }
            }
            // The handle is returned unchanged; this class does not allocate a slot itself.
            return hLocalCtx;
        }

        void IVisitorDelegate<AST.IAst, TContext>.ExitNode(AST.IAst node, TContext ctx, uint hLocalCtx)
        {
            ref var requests = ref this.requests;
            if (requests[ExtensibleDelegateConstants.ExitMethod] != 0)
            {
                try
                {
                    ExitNode(GetNode(node), ctx, ref GetContextStorage().GetRef(hLocalCtx));
                }
                catch (Exception e) when (HandleException(nameof(ExitNode), e, node, ctx)) { }
            }
        }

        void IVisitorDelegate<AST.IAst, TContext>.Cleanup(AST.IAst node, TContext ctx, uint hLocalCtx)
        {
            Cleanup();
            // Handle 0 is treated as holding no slot and is skipped; any other handle is released
            // here after Cleanup, so it must not be used afterwards.
            if (hLocalCtx != 0)
                GetContextStorage().Release(hLocalCtx);
        }

        [Request(0x80000003u)]
        protected virtual void BeforeChildren(TDelegator node, TContext ctx, ref TLocalContext localCtx) { }

        [Request(0x80000004u)]
        protected virtual void AfterChildren(TDelegator node, TContext ctx, ref TLocalContext localCtx) { }

        [Request(0x80000001u)]
        protected virtual void EnterNode(TDelegator node, TContext ctx, ref TLocalContext localCtx) { }

        [Request(0x80000005u)]
        protected virtual void ExitNode(TDelegator node, TContext ctx, ref TLocalContext localCtx) { }
    }

    public static class ExceptionExtensions
    {
        public const string Method = "Method";
        public const string Node = "Node";

        /// <summary>
        /// Writes the hook name and the node's type name into Exception.Data under the Method and
        /// Node keys, overwriting earlier values, and returns the same exception so it can be
        /// thrown inline. A null node makes node.GetType() throw NullReferenceException.
        /// </summary>
        public static Exception SetData(this Exception exception, string method, AST.IAst node)
        {
            var data = exception.Data;
            data[Method] = method;
            data[Node] = node.GetType().FullName;
            return exception;
        }
    }
}
