/*
 * Builds the per-node-type delegate table for selector-style AST delegates by folding each newly
 * registered delegate into whatever is already stored for the same type key. SelectorComposer
 * picks a wrapper by shape and keyedness: a lone unkeyed delegate stays as is, two become a
 * SelectorOf2, a stored delegate plus a group of two a SelectorOf3, bigger groups a SelectorOfN,
 * with a WithKey variant when a part is keyed. New wrappers are recorded per key until Complete
 * finalizes them through CompositionComplete, writes changed results back to the provider and
 * clears the record. ComposeInterfaceTargets merges interface-bound delegates and caches which
 * interface types each result already holds.
 */
using System;
using System.Collections.Generic;
using Zenletia.Common.Visitor;
using Miberia.Common.Collections;

namespace Zenletia.Common.Tools.Composition
{
    public class AstSelectorDelegateProvider<TContext> : AstDelegateProvider<ISelectableAstDelegate<TContext>, TContext>
        where TContext : ICompositeAwareContext
    {
        /// <summary>
        /// The optional comparer goes to the composer, which passes it to CompositionComplete when
        /// recorded composites are finalized; null falls back to
        /// EqualityComparer&lt;object&gt;.Default.
        /// </summary>
        public AstSelectorDelegateProvider(IEnumerable<ISelectableAstDelegate<TContext>> delegates, IEqualityComparer<object> keyComparer = null)
            : this(new SelectorComposer(keyComparer), delegates)
        {

        }

        /// <summary>
        /// Receives the composer built by the public constructor and forwards it, the delegates and
        /// Null.Instance to the base provider.
        /// </summary>
        private AstSelectorDelegateProvider(SelectorComposer composer, IEnumerable<ISelectableAstDelegate<TContext>> delegates) :base(composer, delegates, Null.Instance)
        {

        }

        private class SelectorComposer : IDelegateComposer<ISelectableAstDelegate<TContext>>
        {
            /// <summary>
            /// Never null after construction; it is only used when finished composites are
            /// completed.
            /// </summary>
            private IEqualityComparer<object> keyComparer;
            /// <summary>
            /// Composites created or replaced under a non-null key since the last Complete; created
            /// lazily by the first Save and set back to null by Complete.
            /// </summary>
            private Dictionary<Type, IComposableDelegate<ISelectableAstDelegate<TContext>>> composed;

            public SelectorComposer(IEqualityComparer<object> keyComparer)
            {
                this.keyComparer = keyComparer ?? EqualityComparer<Object>.Default;
            }

            /// <summary>
            /// Dispatches on what is already stored for the key: nothing, an open composite, or a
            /// single applicable delegate; any other stored type cannot be extended and raises an
            /// exception naming both types. A null key gives a result that is returned but not
            /// recorded for Complete.
            /// </summary>
            public ISelectableAstDelegate<TContext> Compose(Type key, ISelectableAstDelegate<TContext> current, ISelectableAstDelegate<TContext> newDelegate, bool mayMutate)
            {
                if (current == null)
                    return FirstCall(key, newDelegate);
                else if (current is IComposableDelegate<ISelectableAstDelegate<TContext>, IApplicableAstDelegate<TContext>> composableAst)
                    return AddToComposable(key, composableAst, newDelegate, mayMutate);
                else if (current is IApplicableAstDelegate<TContext> singleAst)
                    return StartComposition(key, singleAst, newDelegate);
                else
                    throw CreateException(current, newDelegate);
            }

            /// <summary>
            /// A first delegate must be applicable. A keyed one is wrapped at once in a
            /// SelectorOf2WithKeyDelegate whose second slot is null, so even a lone keyed delegate
            /// is recorded and finalized in Complete; an unkeyed one is returned unwrapped.
            /// </summary>
            private ISelectableAstDelegate<TContext> FirstCall(Type key, ISelectableAstDelegate<TContext> newDelegate)
            {
                if (!(newDelegate is IApplicableAstDelegate<TContext> applicableDelegate))
                    throw new InvalidOperationException(newDelegate.GetType().FullName + " must implements " + typeof(IApplicableAstDelegate<TContext>).FullName + ".");

                if (applicableDelegate.IsKeyed)
                    return Save<SelectorOf2WithKeyDelegate<TContext>>(key, new SelectorOf2WithKeyDelegate<TContext>(applicableDelegate, null), true);
                else
                    return newDelegate;
            }

            private ISelectableAstDelegate<TContext> AddToComposable(Type key, IComposableDelegate<ISelectableAstDelegate<TContext>, IApplicableAstDelegate<TContext>> current, ISelectableAstDelegate<TContext> newDelegate, bool mayMutate)
            {
                ISelectableAstDelegate<TContext> composed;
                // The open composite can absorb either one applicable delegate or a whole composed
                // group; any other kind leaves composed null and ends in the exception below.
                if (newDelegate is IApplicableAstDelegate<TContext> applicableDelegate)
                    composed = current.Compose(applicableDelegate, mayMutate);
                else if (newDelegate is IComposedDelegate<IApplicableAstDelegate<TContext>> composedDelegate)
                    composed = current.Compose(composedDelegate, mayMutate);
                else
                    composed = null;

                if (composed != null)
                {
                    // The composite may hand back itself or a new object; only a new object needs
                    // recording, and the indexer overwrites any earlier entry for the key instead
                    // of throwing.
                    if (!ReferenceEquals(composed, current))
                        Save<IComposableDelegate<ISelectableAstDelegate<TContext>>>(key, (IComposableDelegate<ISelectableAstDelegate<TContext>>)composed, false);

                    return composed;
                }
                else
                    throw CreateException(current, newDelegate);
            }

            private ISelectableAstDelegate<TContext> StartComposition(Type key, IApplicableAstDelegate<TContext> current, ISelectableAstDelegate<TContext> newDelegate)
            {
                // Example: stored A and new B, both unkeyed, give SelectorOf2Delegate(A, B); if
                // either is keyed, SelectorOf2WithKeyDelegate(A, B). useAdd is true here, so
                // Dictionary.Add throws if the key was already recorded in this batch.
                if (newDelegate is IApplicableAstDelegate<TContext> applicableDelegate)
                    return current.IsKeyed || applicableDelegate.IsKeyed
                        ? Save<SelectorOf2WithKeyDelegate<TContext>>(key, new SelectorOf2WithKeyDelegate<TContext>(current, applicableDelegate), true)
                        : Save<SelectorOf2Delegate<TContext>>(key, new SelectorOf2Delegate<TContext>(current, applicableDelegate), true);
                else if (newDelegate is IComposedDelegate<IApplicableAstDelegate<TContext>> composedDelegate)
                {
                    if (current.IsKeyed || composedDelegate.IsKeyed)
                        switch (composedDelegate.Count)
                        {
                            // A group of one plus the stored delegate makes two parts, so the
                            // two-part keyed selector suffices.
                            case 1: return Save<SelectorOf2WithKeyDelegate<TContext>>(key, new SelectorOf2WithKeyDelegate<TContext>(current, composedDelegate[0]), true);
                            // Group parts come first and the stored delegate last: group [B, C]
                            // with stored A gives parts B, C, A.
                            case 2: return Save<SelectorOf3WithKeyDelegate<TContext>>(key, SelectorOf3WithKeyDelegate<TContext>.Create(composedDelegate[0], composedDelegate[1], current), false);
                            default: return Save<SelectorOfNWithKeyDelegate<TContext>>(key, SelectorOfNWithKeyDelegate<TContext>.Create(composedDelegate, current, null), false);
                        }
                    else
                        switch (composedDelegate.Count)
                        {
                            // Without any keyed part, only a group of two maps to SelectorOf3;
                            // every other count, including one, goes to SelectorOfN.
                            case 2: return Save<SelectorOf3Delegate<TContext>>(key, SelectorOf3Delegate<TContext>.Create(composedDelegate[0], composedDelegate[1], current), false);
                            default: return Save<SelectorOfNDelegate<TContext>>(key, SelectorOfNDelegate<TContext>.Create(composedDelegate, current, null, null), false);
                        }
                }
                else
                    throw CreateException(current, newDelegate);
            }

            /// <summary>
            /// Either argument may be null; the null-conditional access then leaves that type name
            /// empty in the message.
            /// </summary>
            private Exception CreateException(object a, object b)
                => new Exception(a?.GetType().FullName + " and " + b?.GetType().FullName + " cannot be composed.");

            private T Save<T>(Type key, T newComposed, bool useAdd) where T : IComposableDelegate<ISelectableAstDelegate<TContext>>
            {
                // Null keys come from ComposeInterfaceTargets; such results are returned without
                // tracking, so Complete never sees them.
                if (key == null) return newComposed;
                var map = composed ?? (composed = new Dictionary<Type, IComposableDelegate<ISelectableAstDelegate<TContext>>>());
                // Newly started compositions use Add, which throws on an existing key;
                // replacements use the indexer, which overwrites.
                if (useAdd)
                    map.Add(key, newComposed);
                else
                    map[key] = newComposed;
                return newComposed;
            }

            void IDelegateComposer<ISelectableAstDelegate<TContext>>.Complete(TypeDelegateProvider<ISelectableAstDelegate<TContext>> provider)
            {
                if (composed != null)
                {
                    // Each recorded composite is finalized with the key comparer, and the
                    // provider's entry for that type is replaced only when finalization yields a
                    // different object.
                    foreach (var combination in composed)
                    {
                        var completed = combination.Value.CompositionComplete(keyComparer);
                        if (!ReferenceEquals(completed, combination.Value))
                            provider.UpdateDelegate(combination.Key, completed);
                    }
                    // Clearing the record lets the next registration batch start empty, so its Add
                    // calls cannot collide with keys from an earlier batch.
                    composed = null;
                }
            }

            /// <summary>
            /// Maps each composed result to the set of interface types already folded into it, so a
            /// later call starting from that result skips them; created on first use, the null!
            /// initializer only suppresses the nullable warning.
            /// </summary>
            Dictionary<ISelectableAstDelegate<TContext>, HashSet<Type>> interfaceCompositionMap = null!;
            /// <summary>
            /// Example: initial null, targets [(IA, a), (IB, b)] start from a with set {IA},
            /// compose b, and cache the completed result with {IA, IB}. A later call with that
            /// result as initial and targets [(IA, a), (IC, c)] skips IA and composes only c.
            /// </summary>
            ISelectableAstDelegate<TContext> IDelegateComposer<ISelectableAstDelegate<TContext>>.ComposeInterfaceTargets(ISelectableAstDelegate<TContext> initial, ArrayList<(Type, ISelectableAstDelegate<TContext>)> targets)
            {
                var cacheMap = interfaceCompositionMap ??= (new Dictionary<ISelectableAstDelegate<TContext>, HashSet<Type>>());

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
                // A cache hit borrows the stored set with ownedSet false; AlreadyComposed copies
                // it before the first addition, so the cached entry is not altered.
                if (!cacheMap.TryGetValue(composedDelegate, out var composedInterfaces))
                {
                    ownedSet = true;
                    composedInterfaces = new HashSet<Type>();

                    if (i == 1)
                    {
                        composedInterfaces.Add(targets[0].Item1);
                        // Starting from a target's own delegate yields a result that is not yet
                        // cached, so the flag forces caching below even if nothing else is
                        // composed.
                        alreadyExists = true;
                    }
                }

                bool hasMutated = false;

                int count = targets.Count;
                while (i < count)
                {
                    ref var target = ref targets.GetRef(i++);

                    if(!AlreadyComposed(ref composedInterfaces, target.Item1, ref ownedSet))
                    {
                        // The null key keeps these compositions out of the per-key record.
                        // hasMutated is false only on the first call, so the incoming delegate,
                        // which may be initial or a cached result, is composed with mayMutate
                        // false; later calls pass true and extend the result built earlier in this
                        // loop.
                        composedDelegate = Compose(null, composedDelegate, target.Item2, hasMutated);
                        hasMutated = true;
                    }
                }

                // Only newly built results are completed and cached; an unchanged initial is
                // returned as is. Completion happens here because null-key results never reach
                // Complete, and Dictionary.Add throws if the completed delegate is already a key.
                if(alreadyExists || (initial != null && !ReferenceEquals(composedDelegate, initial)))
                {
                    if (composedDelegate is IComposableDelegate<ISelectableAstDelegate<TContext>> composableDelegate)
                    {
                        composedDelegate = composableDelegate.CompositionComplete(keyComparer);
                    }

                    cacheMap.Add(composedDelegate, composedInterfaces);
                }

                return composedDelegate;
            }
        }

        /// <summary>
        /// Reports whether delegatee is already in the set, adding it otherwise. While the set is
        /// borrowed, a hit answers without copying and a miss copies the set and marks it owned
        /// before adding.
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
        /// Object handed to the base provider as its third argument; its Select, Priority,
        /// EnterNode, Cleanup, Action and Delegator throw NotImplementedException.
        /// </summary>
        private class Null : ISelectableAstDelegate<TContext>
        {
            internal static readonly Null Instance = new Null();
            private Null() { }
            bool ISelectableAstDelegate<TContext>.Select(Common.AST.IAst node, TContext context, out uint hLocalCtx)
            {
                throw new NotImplementedException();
            }

            int IOrderableAstDelegate<TContext>.Priority => throw new NotImplementedException();

            void IVisitorDelegate<Common.AST.IAst, TContext>.BeforeChildren(Common.AST.IAst obj, TContext ctx, uint hLocalCtx)
            {
                new NotImplementedException();
            }

            void IVisitorDelegate<Common.AST.IAst, TContext>.AfterChildren(Common.AST.IAst obj, TContext ctx, uint hLocalCtx)
            {
                new NotImplementedException();
            }

            uint IVisitorDelegate<Common.AST.IAst, TContext>.EnterNode(Common.AST.IAst obj, TContext ctx, uint hLocalCtx)
            {
                throw new NotImplementedException();
            }

            void IVisitorDelegate<Common.AST.IAst, TContext>.ExitNode(Common.AST.IAst obj, TContext ctx, uint hLocalCtx)
            {
                new NotImplementedException();
            }

            void IVisitorDelegate<Common.AST.IAst, TContext>.Cleanup(Common.AST.IAst obj, TContext ctx, uint hLocalCtx)
            {
                throw new NotImplementedException();
            }

            void IDelegate<Common.AST.IAst, TContext>.Action(Common.AST.IAst obj, TContext ctx, uint hLocalCtx)
            {
                throw new NotImplementedException();
            }

            Type IWellKnownDelegate.Delegator => throw new NotImplementedException();
        }
    }
}
