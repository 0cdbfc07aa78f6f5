/*
 * Provides visitor delegates keyed by a node's exact runtime type, calling the subclass's
 * CreateDelegate on a cache miss and keeping non-null results; also declares two DelegatorVisitor
 * variants that use the node itself as the provider key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Zenletia.Common.Visitor
{
    public abstract class DefaultDelegateProvider<TVisitable, TContext> : IDelegateProvider<TVisitable, IVisitorDelegate<TVisitable, TContext>>
    {
        readonly IDictionary<Type, IVisitorDelegate<TVisitable, TContext>> cache;
        protected readonly bool throwOnMissingDelegate;
        protected abstract IVisitorDelegate<TVisitable, TContext> CreateDelegate(TVisitable node);

        /// <summary>
        /// A null dictionary is replaced by a new, empty Dictionary, so cache is never null
        /// afterwards.
        /// </summary>
        protected DefaultDelegateProvider(IDictionary<Type, IVisitorDelegate<TVisitable, TContext>> cache, bool throwOnMissingDelegate)
        {
            if (cache == null)
                cache = new Dictionary<Type, IVisitorDelegate<TVisitable, TContext>>();
            this.cache = cache;
            this.throwOnMissingDelegate = throwOnMissingDelegate;
        }

        public void AddDelegate(Type nodeType, IVisitorDelegate<TVisitable, TContext> del)
        {
            // With the default Dictionary, adding a type that is already present throws
            // ArgumentException.
            cache.Add(nodeType, del);
        }

        public IVisitorDelegate<TVisitable, TContext> GetDelegate(TVisitable node)
        {
            // A null node throws NullReferenceException here. Lookups use the exact runtime type,
            // so a subclass of a cached type gets its own CreateDelegate call.
            Type nodeType = node. GetType();
            if(cache.ContainsKey(nodeType))
            {
                return cache[nodeType];
            }
            else
            {
                IVisitorDelegate<TVisitable, TContext> del = CreateDelegate(node);
                // A null result is not cached, so CreateDelegate runs again on every later request
                // for that type. When throwOnMissingDelegate is set, the method throws instead of
                // returning null.
                if (del != null)
                {
                    AddDelegate(nodeType, del);
                }
                else if (throwOnMissingDelegate)
                    throw new InvalidOperationException(
                        string.Format(CultureInfo.CurrentCulture, "Delegate not found for node:{0}", nodeType.FullName));
                return del;
            }
        }
    }
    
    public class DelegatorVisitor<TVisitable, TDelegate, TContext> : DelegatorVisitor<TVisitable, TDelegate, TVisitable, TContext>
        where TDelegate : class, IVisitorDelegate<TVisitable, TContext>
        where TVisitable : class, IVisitable<TVisitable>
    {
        public DelegatorVisitor(IDelegateProvider<TVisitable, TDelegate> provider, Traversal traversal) : base(provider, traversal)
        {
        }
        public DelegatorVisitor(IDelegateProvider<TVisitable, TDelegate> provider, TContext ctx, Traversal traversal) : base(provider, ctx, traversal)
        {
        }

        /// <summary>
        /// The node is its own key, so the provider receives the node unchanged.
        /// </summary>
        protected override void SetKey(TVisitable node, ref TVisitable nodeKey) => nodeKey = node;
    }
    /// <summary>
    /// Fixes the delegate type to the plain visitor delegate interface.
    /// </summary>
    public class DelegatorVisitor<TVisitable, TContext> : DelegatorVisitor<TVisitable, IVisitorDelegate<TVisitable, TContext>, TContext>
        where TVisitable : class, IVisitable<TVisitable>
    {
        public DelegatorVisitor(IDelegateProvider<TVisitable, IVisitorDelegate<TVisitable, TContext>> provider, Traversal traversal) : base(provider, traversal)
        {
        }

        public DelegatorVisitor(IDelegateProvider<TVisitable, IVisitorDelegate<TVisitable, TContext>> provider, TContext context, Traversal traversal) : base(provider, context, traversal)
        {
        }
    }
}
