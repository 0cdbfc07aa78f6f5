/*
 * Serves AST visitor delegates: the type-based base provider is asked once per language and node
 * kind, and its answer is kept in a jagged cache. That cache is indexed first by language id and
 * then by node index, both decoded from each node's dispatch data. The outer array grows under a
 * lock, and each row grows without locking through compare-exchange. A sentinel delegate marks
 * lookups that found nothing so they are not repeated. The TContext-only subclass supplies that
 * sentinel as a private object whose members all throw, because GetDelegate turns it into null
 * before returning.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Visitor;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Zenletia.Common.Tools
{
    public class AstDelegateProvider<TDelegate, TContext> : TypeDelegateProvider<IAst, TDelegate>, IDelegateProvider<AstKey, TDelegate>
        where TDelegate : class, IWellKnownDelegate
    {
        /// <summary>
        /// Stored in a cache slot when the base lookup returned null, unlike an empty slot, which
        /// means the node kind has not been looked up yet.
        /// </summary>
        private readonly TDelegate nullDelegate;
        private volatile TDelegate[][] cache = Array.Empty<TDelegate[]>();
        private readonly object lck = new byte[0];

        public AstDelegateProvider(IEnumerable<TDelegate> delegates, TDelegate nullDelegate) : base(delegates)
        {
            if (nullDelegate is null)
                throw new ArgumentNullException(nameof(nullDelegate));
            this.nullDelegate = nullDelegate;
        }

        private protected AstDelegateProvider(IDelegateComposer<TDelegate> composer, IEnumerable<TDelegate> delegates, TDelegate nullDelegate) : base(composer, delegates)
        {
            if (nullDelegate is null)
                throw new ArgumentNullException(nameof(nullDelegate));
            this.nullDelegate = nullDelegate;
            saveNullTargets = false;
        }

        public override TDelegate GetDelegate(IAst key)
        {
            key.GetDispatchData().Decode(out int languageId, out int nodeIndex, out int nodeCount);
            var languageCache = GetLanguageCache(languageId);
            // Framework nodes (comments, commented nodes, empty atoms) carry indexes past the
            // language's node count, so the row must reach the index too.
            TDelegate del = GetCachedDelegate(nodeIndex, Math.Max(nodeCount, nodeIndex + 1), ref languageCache[languageId]);
            // A sentinel hit means an earlier lookup found nothing, so null is returned without
            // asking the base provider again.
            if (del == nullDelegate)
            {
                del = null;
            }
            else if (del is null)
            {
                // Reread after GetCachedDelegate, which may have replaced this row through the ref
                // with a longer array.
                var delegates = languageCache[languageId];
                del = base.GetDelegate(key);
                delegates[nodeIndex] = del ?? nullDelegate;
            }
            return del;
        }

        TDelegate[][] GetLanguageCache(int languageId)
        {
            // Fast path without the lock: in the code shown, the outer array is only ever replaced
            // by a longer copy.
            var _cache = cache;
            if (languageId < _cache.Length)
                return _cache;


            lock(lck)
            {
                _cache = cache;
                // Checked again under the lock because another thread may have grown the array
                // meanwhile. For example, length 2 and languageId 4 give a length-5 array whose
                // slots 2 to 4 are null and whose rows 0 and 1 are the same row objects as before.
                if (languageId >= _cache.Length)
                {
                    var newCache = new TDelegate[languageId + 1][];
                    Array.Copy(_cache, newCache, _cache.Length);
                    cache = newCache;
                    _cache = newCache;
                }

                return _cache;
            }
        }

        TDelegate GetCachedDelegate(int nodeIndex, int nodeCount, ref TDelegate[] delegates)
        {
            TDelegate[] prev = null; TDelegate[] actual = null;
            // Loops until the row exists and is long enough. A null row is swapped in directly; a
            // short row is replaced by a new array of nodeCount slots, and the old entries are
            // copied in once the swap wins. A lost race rereads the row and retries, reusing the
            // array already allocated.
            while (delegates is null || (prev = delegates).Length < nodeCount)
            {
                if(actual is null) actual = new TDelegate[nodeCount];
                if (Interlocked.CompareExchange(ref delegates, actual, prev) == prev)
                {
                    if (prev != null)
                        Array.Copy(prev, actual, prev.Length);
                }
            }
            return delegates[nodeIndex];
        }

        public TDelegate GetDelegate(AstKey key) => GetDelegate(key.Node);
    }

    public class AstDelegateProvider<TContext> : AstDelegateProvider<IAstDelegate<TContext>, TContext>
    {
        public AstDelegateProvider(IEnumerable<IAstDelegate<TContext>> delegates) : base(delegates, Null.Instance)
        {
        }

        private class Null : IAstDelegate<TContext>
        {
            private Null() { }

            void IVisitorDelegate<IAst, TContext>.BeforeChildren(IAst obj, TContext ctx, uint hLocalCtx) => throw new NotImplementedException();

            void IVisitorDelegate<IAst, TContext>.AfterChildren(IAst obj, TContext ctx, uint hLocalCtx) => throw new NotImplementedException();

            uint IVisitorDelegate<IAst, TContext>.EnterNode(IAst obj, TContext ctx, uint hLocalCtx) => throw new NotImplementedException();

            void IVisitorDelegate<IAst, TContext>.ExitNode(IAst obj, TContext ctx, uint hLocalCtx) => throw new NotImplementedException();

            void IVisitorDelegate<IAst, TContext>.Cleanup(IAst obj, TContext ctx, uint hLocalCtx) => throw new NotImplementedException();

            void IDelegate<IAst, TContext>.Action(IAst obj, TContext ctx, uint hLocalCtx) => throw new NotImplementedException();

            Type IWellKnownDelegate.Delegator => throw new NotImplementedException();

            internal static readonly Null Instance = new Null();
        }

    }
}
