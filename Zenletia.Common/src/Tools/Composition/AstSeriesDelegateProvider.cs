/*
 * Builds the per-node-type delegate table for orderable AST delegates by chaining each newly
 * registered delegate with the one already stored for the same type. SeriesComposer fills an empty
 * slot with the delegate as is, lets an open composite absorb it, and turns a single stored
 * delegate into a SeriesOf2, SeriesOf3 or SeriesOfN. No keys are tracked, so Complete does nothing
 * and interface compositions are completed with a null comparer. ComposeInterfaceTargets folds
 * interface-bound delegates and caches which interface types each result already holds.
 */
using Zenletia.Common.Visitor;
using Miberia.Common.Collections;
using System;
using System.Collections.Generic;

namespace Zenletia.Common.Tools.Composition
{
    public class AstSeriesDelegateProvider<TContext> : AstDelegateProvider<IOrderableAstDelegate<TContext>, TContext>
        where TContext : ICompositeAwareContext
    {
        /// <summary>
        /// The base receives the composer, the delegates and Null.Instance; there is no key
        /// comparer because series composites are completed with null.
        /// </summary>
        public AstSeriesDelegateProvider(IEnumerable<IOrderableAstDelegate<TContext>> delegates) : base(new SeriesComposer(), delegates, Null.Instance)
        {

        }

        private class SeriesComposer : IDelegateComposer<IOrderableAstDelegate<TContext>>
        {
            /// <summary>
            /// key is ignored. Example: stored A plus new B gives SeriesOf2(A, B); stored A plus
            /// group [B, C] gives SeriesOf3(B, C, A), group parts first; any other group size goes
            /// to SeriesOfN.
            /// </summary>
            public IOrderableAstDelegate<TContext> Compose(Type key, IOrderableAstDelegate<TContext> current, IOrderableAstDelegate<TContext> newDelegate, bool mayMutate)
            {
                if (current == null) return newDelegate;

                // An open composite takes either a group or a single delegate; mayMutate is passed
                // on to let it decide whether it may change in place.
                if (current is IComposableDelegate<IOrderableAstDelegate<TContext>, IOrderableAstDelegate<TContext>> composable)
                {
                    if (newDelegate is IComposedDelegate<IOrderableAstDelegate<TContext>> composed)
                        return composable.Compose(composed, mayMutate);
                    else return composable.Compose(newDelegate, mayMutate);
                }

                if (newDelegate is IComposedDelegate<IOrderableAstDelegate<TContext>> newComposed)
                {
                    if(newComposed.Count == 2)
                        return new SeriesOf3Delegate<TContext>(newComposed[0], newComposed[1], current);
                    else
                        return SeriesOfNDelegate<TContext>.Create(newComposed, current, null, null);
                }


                return new SeriesOf2Delegate<TContext>(current, newDelegate);
            }

            /// <summary>
            /// Maps each composed result to the interface types already inside it, so later calls
            /// starting from that result skip them; created on first use.
            /// </summary>
            Dictionary<IOrderableAstDelegate<TContext>, HashSet<Type>> interfaceCompositionMap = null!;

            /// <summary>
            /// Starts from initial or the first target, skips interfaces the start already
            /// contains, composes the rest with mayMutate false only on the first step, then
            /// completes and caches a newly built result. Example: initial A cached with {IA} and
            /// targets [(IA, a), (IB, b)] skip a, compose b, and cache the result with {IA, IB}.
            /// </summary>
            IOrderableAstDelegate<TContext> IDelegateComposer<IOrderableAstDelegate<TContext>>.ComposeInterfaceTargets(IOrderableAstDelegate<TContext> initial, ArrayList<(Type, IOrderableAstDelegate<TContext>)> targets)
            {
                var cacheMap = interfaceCompositionMap ??= (new Dictionary<IOrderableAstDelegate<TContext>, HashSet<Type>>());

                // Walk the list from the lowest to the highest type in the class hierarchy.
                int i = 0;
                var composedDelegate = initial;
                if (composedDelegate == null)
                {
                    composedDelegate = targets[0].Item2;
                    i = 1;
                }

                bool alreadyExists = false;
                bool ownedSet = false;
                // A cache hit borrows the stored set; AlreadyComposed copies it before the first
                // addition so the cached set is not altered.
                if (!cacheMap.TryGetValue(composedDelegate, out var composedInterfaces))
                {
                    ownedSet = true;
                    composedInterfaces = new HashSet<Type>();

                    if (i == 1)
                    {
                        composedInterfaces.Add(targets[0].Item1);
                        // A result started from a target's delegate is not yet cached even if
                        // nothing else gets composed, so the flag forces caching below.
                        alreadyExists = true;
                    }
                }

                bool hasMutated = false;

                int count = targets.Count;
                while (i < count)
                {
                    ref var target = ref targets.GetRef(i++);

                    if (!AlreadyComposed(ref composedInterfaces, target.Item1, ref ownedSet))
                    {
                        composedDelegate = Compose(null, composedDelegate, target.Item2, hasMutated);
                        hasMutated = true;
                    }
                }

                // An unchanged initial is returned without caching; Dictionary.Add throws if the
                // completed delegate is already a key.
                if (alreadyExists || (initial != null && !ReferenceEquals(composedDelegate, initial)))
                {
                    if (composedDelegate is IComposableDelegate<IOrderableAstDelegate<TContext>> composableDelegate)
                    {
                        composedDelegate = composableDelegate.CompositionComplete(null);
                    }

                    cacheMap.Add(composedDelegate, composedInterfaces);
                }

                return composedDelegate;
            }

            /// <summary>
            /// Copy-on-write membership test: while the set is borrowed, a hit returns true without
            /// copying and a miss clones the set before adding.
            /// </summary>
            static bool AlreadyComposed(ref HashSet<Type> composedInterfaces, Type delegatee, ref bool ownSet)
            {
                if (!ownSet)
                {
                    // Clone the reference set
                    if (composedInterfaces.Contains(delegatee)) return true;
                    composedInterfaces = new HashSet<Type>(composedInterfaces);
                    ownSet = true;
                }
                return !composedInterfaces.Add(delegatee);
            }

            /// <summary>
            /// Nothing is recorded per key, so there is nothing to finalize.
            /// </summary>
            void IDelegateComposer<IOrderableAstDelegate<TContext>>.Complete(TypeDelegateProvider<IOrderableAstDelegate<TContext>> provider) { }
        }

        /// <summary>
        /// Object handed to the base provider as its third argument; every member throws
        /// NotImplementedException.
        /// </summary>
        private class Null : IOrderableAstDelegate<TContext>
        {
            internal static readonly Null Instance = new Null();
            private Null() { }
            int IOrderableAstDelegate<TContext>.Priority => throw new NotImplementedException();
            void IVisitorDelegate<Common.AST.IAst, TContext>.BeforeChildren(Common.AST.IAst obj, TContext ctx, uint hLocalCtx) => throw new NotImplementedException();
            void IVisitorDelegate<Common.AST.IAst, TContext>.AfterChildren(Common.AST.IAst obj, TContext ctx, uint hLocalCtx) => throw new NotImplementedException();
            uint IVisitorDelegate<Common.AST.IAst, TContext>.EnterNode(Common.AST.IAst obj, TContext ctx, uint hLocalCtx) => throw new NotImplementedException();
            void IVisitorDelegate<Common.AST.IAst, TContext>.ExitNode(Common.AST.IAst obj, TContext ctx, uint hLocalCtx) => throw new NotImplementedException();
            void IVisitorDelegate<Common.AST.IAst, TContext>.Cleanup(Common.AST.IAst obj, TContext ctx, uint hLocalCtx) => throw new NotImplementedException();
            void IDelegate<Common.AST.IAst, TContext>.Action(Common.AST.IAst obj, TContext ctx, uint hLocalCtx) => throw new NotImplementedException();
            Type IWellKnownDelegate.Delegator => throw new NotImplementedException();
        }
    }
}
