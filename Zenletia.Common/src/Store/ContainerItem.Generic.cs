/*
 * Holds a container's child items and hands them out either from its finished state (when
 * IsComplete is true, via GetRelationItems and GetCount) or from a lazily created ItemRefProducer
 * that streams item references while it is still running. Enumeration, counting, deferred
 * completion and CompleteAsync all go through GetProducer, which creates that producer once and
 * starts it. When production ends, OnCompleteAsync receives the producer, optionally loads every
 * non-fixed reference in parallel, disposes the host pinned by the constructor, and then hands the
 * producer to StoreProducerData. The repository set through SetRepository is passed to every item
 * load, and typed relation arrays are upcast and cached for the non-generic IItemContainer view.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zenletia.Common.Tools;
using Zenletia.Common.Threading.Tasks;

namespace Zenletia.Common.Store
{
    public abstract class ContainerItem<TRelation> : TextItem, IItemContainer<TRelation>, IItemContainer, IRepositoryItem, IAsyncItem, IRepositoryAwareObject, IProducerOwner
        where TRelation: ItemRelation, IEquatable<TRelation>
    {
        /// <summary>
        /// Stays null until an incomplete container is asked for items, counts or completion, and
        /// is set at most once. GetCurrentCount, GetSetIndex and GetCount read null as "nothing
        /// produced yet" and do not create it.
        /// </summary>
        private ItemRefProducer producer;
        protected Repository repo;
        /// <summary>
        /// Caches the task from the first CompleteAsync call so later calls return the same task
        /// instead of asking the producer again.
        /// </summary>
        private Task completedTask;
        /// <summary>
        /// Only the constructor that takes a host sets this; the other constructors leave it null,
        /// which is why OnCompleteAsync disposes it with a null check.
        /// </summary>
        protected readonly LoaderHost host;

        public abstract ImmutableArray<TRelation> Relations { get; }
        public abstract ImmutableArray<TRelation> ChildItemRelations { get; }
        public abstract ImmutableArray<TRelation> ChildContainerRelations { get; }
        public abstract bool IsComplete { get; }

        protected abstract ItemRefProducer CreateProducer(ExceptionHandler exceptionHandler, CancellationToken cancellationToken);
        protected abstract Task StoreProducerData(ItemRefProducer producer);
        protected abstract LoaderHost GetChildrenHost(bool mustPinIt, LoaderHost currentHost);

        protected ContainerItem() { }
        protected ContainerItem(string? name, Encoding? encoding, string? indentStr, LoaderHost host) : base(name, encoding, indentStr)
        {
            this.host = host;
            // The pin taken here is matched by the host Dispose in OnCompleteAsync.
            host.Pin();
        }

        protected ContainerItem(string? name, Encoding? encoding, string? indentStr) : base(name, encoding, indentStr) { }

        protected abstract IEnumerable<IItemRef> GetRelationItems(ItemRelation relation);
        protected abstract int GetCount(TRelation relation);

        CompletionLockToken IAsyncItem.RequestDeferredCompletion()
        {
            // A complete container answers with a default token and never creates a producer.
            if (IsComplete) return default;

            return GetProducer(null, default).RequestDeferredCompletion();
        }

        public Task CompleteAsync(ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
        {
            // Two threads may both pass this check; CompareExchange keeps whichever task is stored
            // first, and both get the shared producer from GetProducer.
            if (completedTask is null)
            {
                if (IsComplete) completedTask = Task.CompletedTask;
                else Interlocked.CompareExchange(ref completedTask, GetProducer(exceptionHandler, cancellationToken).CompleteAsync(), null);
            }
            return completedTask;
        }

        public override bool IsContainer => true;

        /// <summary>
        /// Builds a new array by upcasting each element, for the non-generic IItemContainer
        /// properties below.
        /// </summary>
        private static ImmutableArray<ItemRelation> Convert(ImmutableArray<TRelation> array) => ImmutableArray.CreateRange(array, x => (ItemRelation)x);

        private ImmutableArray<ItemRelation> relations;
        private ImmutableArray<ItemRelation> childItemRelations;
        private ImmutableArray<ItemRelation> childContainerRelations;

        /// <summary>
        /// A default (uninitialised) ImmutableArray marks "not converted yet"; the first read
        /// converts the typed array and later reads return the stored copy.
        /// </summary>
        ImmutableArray<ItemRelation> IItemContainer.Relations => !relations.IsDefault ? relations : relations = Convert(Relations);
        ImmutableArray<ItemRelation> IItemContainer.ChildItemRelations => !childItemRelations.IsDefault ? childItemRelations : childItemRelations = Convert(ChildItemRelations);
        ImmutableArray<ItemRelation> IItemContainer.ChildContainerRelations => !childContainerRelations.IsDefault ? childContainerRelations : childContainerRelations = Convert(ChildContainerRelations);

        protected ItemRefProducer GetProducer(ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
        {
            // Several threads may each create a producer here, but only the one that wins the
            // CompareExchange is published and started; the others are dropped without
            // ProduceAsync being called. Owner is set before publishing, and the handler and token
            // only matter on the call that creates the producer.
            if (producer is null)
            {
                var newProducer = CreateProducer(exceptionHandler, cancellationToken);
                newProducer.Owner = this;
                if (Interlocked.CompareExchange(ref producer, newProducer, null) is null) producer.ProduceAsync();
            }
            return producer;
        }

        async Task IProducerOwner.OnCompleteAsync(Task deferredCompletionTask, ItemRefProducer producer, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
        {
            var sets = producer.Sets;
            var setCount = sets.Length;

            // Items are loaded eagerly only if at least one set asks for it; otherwise only the
            // host is disposed and the data stored.
            var forceItems = false;
            for (var i = 0; i < setCount; i++)
            {
                if (sets[i].ForceItems)
                {
                    forceItems = true;
                    break;
                }
            }

            try
            {
                if (forceItems)
                {
                    // Items are forced only after the deferred completion task has finished.
                    await deferredCompletionTask.ConfigureAwait(false);
                    for (var i = 0; i < setCount; i++)
                    {
                        // Gives the lambda its own copy of the set index.
                        var tmp = i;
                        // Parallel.For blocks until the whole set is processed, so sets are loaded
                        // one after another with the items of each set in parallel. Cancellation
                        // throws out of the try: the host is still disposed, but StoreProducerData
                        // is skipped.
                        Parallel.For(0, sets[i].Count, new ParallelOptions { CancellationToken = cancellationToken, MaxDegreeOfParallelism = Environment.ProcessorCount }, j =>
                        {
                            var itemRef = sets[tmp].Refs[j];
                            // References that are already fixed need no load.
                            if (!itemRef.IsFixed)
                            {
                                try
                                {
                                    // The loaded item is discarded and any load error is
                                    // swallowed, so one failing item does not stop the others.
                                    itemRef.GetItem(repo, exceptionHandler, cancellationToken, host);
                                }
                                catch { }
                            }
                        });
                    }
                }
            }
            finally
            {
                // Runs whether forcing succeeded, failed or was cancelled.
                host?.Dispose();
            }
            // Reached only when no exception escaped the forcing step.
            await StoreProducerData(producer).ConfigureAwait(false);
        }

        void IRepositoryAwareObject.SetRepository(Repository repo) => this.repo = repo;

        protected int GetCurrentCount(int setIndex)
        {
            // Reports 0 when no producer exists yet.
            return producer?.GetCurrentCount(setIndex) ?? 0;
        }

        /// <summary>
        /// Every GetItems and GetRelatedItems overload routes to FilterItems or FilterItemsAsync.
        /// Single-relation overloads wrap the relation in a one-element array; filter1 filters by
        /// name only, filter2 by name and relation.
        /// </summary>
        public IEnumerable<ItemProxy> GetItems(Func<string, bool>? filter = null, ExceptionHandler? exceptionHandler = null, CancellationToken cancellationToken = default) => FilterItems(((IItemContainer)this).ChildItemRelations, filter, default, exceptionHandler, cancellationToken);
        public IAsyncEnumerable<ItemProxy> GetItemsAsync(Func<string, bool>? filter = null, ExceptionHandler? exceptionHandler = null, CancellationToken cancellationToken = default) => FilterItemsAsync(((IItemContainer)this).ChildItemRelations, filter, default, exceptionHandler, cancellationToken);
        public IEnumerable<ItemProxy> GetRelatedItems(TRelation relation, Func<string, bool>? filter = null, ExceptionHandler? exceptionHandler = null, CancellationToken cancellationToken = default) => FilterItems(ImmutableArray.Create<ItemRelation>(relation), filter, default, exceptionHandler, cancellationToken);
        public IAsyncEnumerable<ItemProxy> GetRelatedItemsAsync(TRelation relation, Func<string, bool>? filter = null, ExceptionHandler? exceptionHandler = null, CancellationToken cancellationToken = default) => FilterItemsAsync(ImmutableArray.Create<ItemRelation>(relation), filter, default, exceptionHandler, cancellationToken);
        public IEnumerable<ItemProxy> GetRelatedItems(ItemRelation relation, Func<string, bool>? filter = null, ExceptionHandler? exceptionHandler = null, CancellationToken cancellationToken = default) => FilterItems(ImmutableArray.Create(relation), filter, default, exceptionHandler, cancellationToken);
        public IAsyncEnumerable<ItemProxy> GetRelatedItemsAsync(ItemRelation relation, Func<string, bool>? filter = null, ExceptionHandler? exceptionHandler = null, CancellationToken cancellationToken = default) => FilterItemsAsync(ImmutableArray.Create(relation), filter, default, exceptionHandler, cancellationToken);
        public IEnumerable<ItemProxy> GetRelatedItems(ImmutableArray<ItemRelation> relations, Func<string, ItemRelation, bool>? filter = null, ExceptionHandler? exceptionHandler = null, CancellationToken cancellationToken = default) => FilterItems(relations, default, filter, exceptionHandler, cancellationToken);
        public IAsyncEnumerable<ItemProxy> GetRelatedItemsAsync(ImmutableArray<ItemRelation> relations, Func<string, ItemRelation, bool>? filter = null, ExceptionHandler? exceptionHandler = null, CancellationToken cancellationToken = default) => FilterItemsAsync(relations, default, filter, exceptionHandler, cancellationToken);
        /// <summary>
        /// Unlike GetItems, this walks every relation, not only the child-item relations.
        /// </summary>
        public IEnumerable<ItemProxy> GetRelatedItems(Func<string, TRelation, bool> filter, ExceptionHandler? exceptionHandler = null, CancellationToken cancellationToken = default) => FilterItems(Relations, default, filter, exceptionHandler, cancellationToken);

        protected int GetSetIndex(ItemRelation relation)
        {
            var index = relation.Index;
            // A relation that carries a non-negative Index uses it directly; otherwise the
            // producer maps it, and -1 is returned when there is no producer yet.
            if (index >= 0) return index;

            return producer is null ? -1 : producer.GetSetIndex(relation);
        }

        /// <summary>
        /// Yields one load task per matching reference. With a null store it reads set setIndex
        /// from the producer (creating it if needed); otherwise it walks the given references under
        /// a pinned children host.
        /// </summary>
        protected IEnumerable<Task<TItem>> List<TItem, TRef>(Func<string, bool> filter, int setIndex, IEnumerable<TRef> store, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
            where TItem : class, IRepositoryItem where TRef : ItemRef<TItem>
        {
            if (store is null)
            {
                var producer = GetProducer(exceptionHandler, cancellationToken);
                using var enumerators = producer.GetEnumerators();
                var e = enumerators.GetEnumerator(setIndex);
                while (e.MoveNext())
                {
                    if (filter != null)
                    {
                        var name = e.Current.Name;
                        // Entries without a name are never filtered out.
                        if (name != null && !filter(name))
                        {
                            // Each producer entry is released exactly once: here when skipped, or
                            // in the finally once its load has been started.
                            e.Current.Release();
                            continue;
                        }
                    }

                    Task<IRepositoryItem> itemTask;
                    try
                    {
                        itemTask = e.Current.Ref.GetItemAsync(repo, exceptionHandler, cancellationToken, producer.Host);
                    }
                    finally
                    {
                        e.Current.Release();
                    }

                    // Rethrows the faulted task's AggregateException and casts the loaded item to
                    // TItem; an item of another type makes the cast throw InvalidCastException.
                    yield return itemTask.ContinueWith(task =>
                    {
                        if (task.IsFaulted) throw task.Exception;
                        return (TItem)task.Result;
                    }, TaskContinuationOptions.ExecuteSynchronously);
                }
            }
            else
            {
                // The host is disposed when iteration ends or the enumerator is disposed.
                using var host = GetChildrenHost(true, this.host);

                foreach (var itemRef in store)
                {
                    // References without a name always pass the filter.
                    if (filter is not null && itemRef is INamedItemRef namedRef && !filter(namedRef.Filename)) continue;

                    yield return itemRef.GetItemAsync(repo, exceptionHandler, cancellationToken, host);
                }
            }
        }

        /// <summary>
        /// On a complete container, yields proxies over GetRelationItems for each relation in
        /// order; otherwise it reads the producer's entries for the requested relations as they
        /// become available.
        /// </summary>
        IEnumerable<ItemProxy> FilterItems<T>(ImmutableArray<T> relations, Func<string, bool>? filter1, Func<string, T, bool>? filter2, ExceptionHandler? exceptionHandler, CancellationToken cancellationToken) where T : ItemRelation
        {
            if (IsComplete)
            {
                // This pinned host lives only as long as the enumeration.
                using var host = GetChildrenHost(true, this.host);
                foreach (var r in relations)
                {
                    foreach (var item in GetRelationItems(r))
                    {
                        if (filter1 != null || filter2 != null)
                        {
                            // Unnamed items are yielded without filtering.
                            if (item is INamedItemRef namedItem)
                            {
                                // If both filters are given, only filter1 is used.
                                var succeed = filter1 != null ? filter1(namedItem.Filename) : filter2!(namedItem.Filename, r);
                                if (!succeed) continue;
                            }
                        }
                        yield return new ItemProxy(item, repo, host, r);
                    }
                }
                yield break;
            }

            var producer = GetProducer(exceptionHandler, cancellationToken);
            using var enumerators = producer.GetEnumerators();
            // One enumerator covers all requested relations; ArrayIndex maps each entry back to
            // its position in relations.
            var e = enumerators.GetEnumerator(relations);
            while (e.MoveNext())
            {
                var r = relations[e.Current.ArrayIndex];
                if (filter1 != null || filter2 != null)
                {
                    var name = e.Current.Name;
                    if (name != null && !(filter1 != null ? filter1(name) : filter2!(name, r)))
                    {
                        e.Current.Release();
                        continue;
                    }
                }
                // Kept entries pass their release to the proxy through GetRelease instead of being
                // released here; skipped entries are released at once.
                yield return new ItemProxy(e.Current.Ref, repo, producer.Host, r, e.Current.GetRelease());
            }
        }

        /// <summary>
        /// Same logic as FilterItems, but MoveNextAsync waits for the producer instead of blocking
        /// the caller.
        /// </summary>
        async IAsyncEnumerable<ItemProxy> FilterItemsAsync<T>(ImmutableArray<T> relations, Func<string, bool>? filter1, Func<string, T, bool>? filter2, ExceptionHandler? exceptionHandler, CancellationToken cancellationToken) where T : ItemRelation
        {
            if (IsComplete)
            {
                using var host = GetChildrenHost(true, this.host);
                foreach (var r in relations)
                {
                    foreach (var item in GetRelationItems(r))
                    {
                        if (filter1 != null || filter2 != null)
                        {
                            if (item is INamedItemRef namedItem)
                            {
                                var succeed = filter1 != null ? filter1(namedItem.Filename) : filter2!(namedItem.Filename, r);
                                if (!succeed) continue;
                            }
                        }
                        yield return new ItemProxy(item, repo, host, r);
                    }
                }
                yield break;
            }

            var producer = GetProducer(exceptionHandler, cancellationToken);
            using var enumerators = producer.GetEnumerators();
            var e = enumerators.GetEnumerator(relations);
            while (await e.MoveNextAsync().ConfigureAwait(false))
            {
                var r = relations[e.Current.ArrayIndex];
                if (filter1 != null || filter2 != null)
                {
                    var name = e.Current.Name;
                    if (name != null && !(filter1 != null ? filter1(name) : filter2!(name, r)))
                    {
                        e.Current.Release();
                        continue;
                    }
                }
                yield return new ItemProxy(e.Current.Ref, repo, producer.Host, r, e.Current.GetRelease());
            }
        }

        public int GetCount(TRelation relation, out bool isComplete)
        {
            // The assignment sets isComplete as a side effect. When complete, the exact count is
            // returned; otherwise isComplete is false and the producer's running count is
            // returned.
            if (isComplete = IsComplete) return GetCount(relation);
            // Unlike GetCountAsync, this never creates a producer.
            if (producer is null) return 0;
            return producer.GetCurrentCount(GetSetIndex(relation));
        }

        int IItemContainer.GetCount(ItemRelation relation, out bool isComplete)
        {
            if (isComplete = IsComplete)
            {
                // Only the complete path needs the concrete relation type; the incomplete path
                // accepts any ItemRelation.
                if (relation is not TRelation typed) throw new ArgumentException("Must be of type " + typeof(TRelation).FullName + ".", nameof(relation));
                return GetCount(typed);
            }
            if (producer is null) return 0;
            return producer.GetCurrentCount(GetSetIndex(relation));
        }

        public async Task<int> GetCountAsync(TRelation relation)
        {
            if (IsComplete) return GetCount(relation);
            // Null handler and no cancellation: this may be what creates and starts the producer.
            var currentProducer = GetProducer(null, default);
            return await currentProducer.GetCountAsync(GetSetIndex(relation)).ConfigureAwait(false);
        }

        public int GetCount(out bool isComplete) => GetCount(ChildItemRelations, out isComplete);
        /// <summary>
        /// Sums per-relation counts and ANDs their completeness: counts of 3 (complete) and 5
        /// (incomplete) give 8 with isComplete false. An empty array gives 0 and true, and a single
        /// relation is forwarded directly.
        /// </summary>
        public int GetCount(ImmutableArray<TRelation> relations, out bool isComplete)
        {
            var len = relations.Length;
            if (len == 1) return GetCount(relations[0], out isComplete);
            
            var count = 0;
            isComplete = true;
            for (var i = 0; i < len; i++)
            {
                count += GetCount(relations[i], out var ic);
                isComplete &= ic;
            }
            return count;
        }
        public Task<int> GetCountAsync() => GetCountAsync(ChildItemRelations);
        /// <summary>
        /// A single relation is forwarded directly; otherwise all counts run concurrently and are
        /// summed. An empty array yields 0.
        /// </summary>
        public Task<int> GetCountAsync(ImmutableArray<TRelation> relations)
        {
            var len = relations.Length;
            if (len == 1) return GetCountAsync(relations[0]);

            return Local();
            async Task<int> Local()
            {
                var tasks = new Task<int>[len];
                for (var i = 0; i < len; i++) tasks[i] = GetCountAsync(relations[i]);
                await Task.WhenAll(tasks).ConfigureAwait(false);

                var count = 0;
                // Result does not block here because WhenAll has already finished every task.
                for (var i = 0; i < len; i++) count += tasks[i].Result;
                return count;
            }
        }

        /// <summary>
        /// Sealed so that subclasses supply their builder only through CreateContainerBuilder.
        /// </summary>
        protected sealed override RepositoryItemBuilder? CreateBuilder() => CreateContainerBuilder();
        protected abstract ContainerItemBuilder CreateContainerBuilder();
    }
}
