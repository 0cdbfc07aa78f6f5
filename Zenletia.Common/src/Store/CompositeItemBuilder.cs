/*
 * Collects edits to a composite item's list of parts as a queue of add, insert, update and remove
 * operations, appended under a single-slot semaphore. Each new part is stored in the repository
 * before its operation is recorded. CreateNewItemAsync replays the queue against the origin's
 * parts, locating parts through a map from RefId to slot index, and builds the new immutable parts
 * array.
 */
using Zenletia.Common.AST;
using Miberia.Common.Collections;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Zenletia.Common.Store
{
    /// <seealso cref="Zenletia.Common.Store.ContainerItemBuilder" />
    public class CompositeItemBuilder : ContainerItemBuilder
    {
        /// <summary>
        /// The repository that every added, inserted or updated part is stored into.
        /// </summary>
        private Repository repo;

        /// <summary>
        /// Operations are replayed in the order they were added; any entry marks the builder as
        /// modified.
        /// </summary>
        private readonly List<Operation> operations = new List<Operation>();
        /// <summary>
        /// A semaphore with a count of one backs both the blocking Lock and the awaitable
        /// LockAsync.
        /// </summary>
        private readonly SemaphoreSlim lockObj = new SemaphoreSlim(1);

        public CompositeItemBuilder(string name, Repository repo): base(name) {
            this.repo = repo;
        }

        internal CompositeItemBuilder(CompositeItem origin, Repository repo) : base(origin) {
            this.repo = repo;
        }

        public CompositeItem Origin => (CompositeItem)this.origin;

        /// <summary>
        /// If the store throws, no operation is recorded and the caller gets the exception.
        /// </summary>
        public async Task<IItemRef> AddPartAsync(IRepositoryItem item, Tools.ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default) {
            await this.repo.StoreAsync(item, exceptionHandler, cancellationToken).ConfigureAwait(false);
            var itemRef = new ItemRef(item);
            this.AddOperation(new Operation { Kind = OpKind.Add, ItemRef = itemRef });
            return itemRef;
        }
        public async Task<IItemRef>
            InsertPartAsync(uint refId, IRepositoryItem item, Tools.ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default) {
            await this.repo.StoreAsync(item, exceptionHandler, cancellationToken).ConfigureAwait(false);
            var itemRef = new ItemRef(item);
            this.AddOperation(new Operation { Kind = OpKind.Insert, RefId = refId, ItemRef = itemRef });
            return itemRef;
        }

        /// <summary>
        /// When Build returns the origin object itself, nothing changed: no store happens, no
        /// operation is recorded, and the result is null.
        /// </summary>
        public async Task<IItemRef> UpdatePartAsync(uint refid,  AstSourceBuilder source, Tools.ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default) {
            var newItem = source.Build();

            if ((object)newItem != source.Origin) {
                var itemRef = this.CreateItemRef(newItem);

                // Here the operation is recorded after the store runs.
                await this.repo.StoreAsync(newItem, exceptionHandler, cancellationToken).ConfigureAwait(false);

                this.AddOperation(new Operation { Kind = OpKind.Update, RefId = refid, ItemRef = itemRef});
                return itemRef;
            }
            return null;
        }

        /// <summary>
        /// The cast throws for any builder that is not an AstSourceBuilder.
        /// </summary>
        protected override Task UpdateAsync(uint refId, RepositoryItemBuilder itemInstance, ItemRelation relation, Tools.ExceptionHandler exceptionHandler, CancellationToken cancellationToken) =>
                    this.UpdatePartAsync(refId, (AstSourceBuilder)itemInstance, exceptionHandler, cancellationToken);

        public void RemovePart(uint refId) => this.AddOperation(new Operation { Kind = OpKind.Remove, RefId = refId});

        protected virtual IItemRef CreateItemRef(IRepositoryItem item) => new ItemRef(item);

        protected override bool IsModified() => this.operations.Count > 0;

        /// <summary>
        /// IsAsync is true, so only the async creation path is supported.
        /// </summary>
        protected override RepositoryItem CreateNewItem() {
            throw new NotSupportedException();
        }

        /// <summary>
        /// map gives each RefId its slot index. The origin is completed before its parts are
        /// copied, so the indices match its Parts order.
        /// </summary>
        protected override async Task<RepositoryItem> CreateNewItemAsync(Tools.ExceptionHandler exceptionHandler, CancellationToken cancellationToken) {
            var map = new Dictionary<uint, int>();
            ImmutableArray<IItemRef>.Builder builder;

            var origin = this.Origin;
            var index = 0;
            if (origin != null) {
                await origin.CompleteAsync(exceptionHandler, cancellationToken).ConfigureAwait(false);

                builder = origin.Parts.ToBuilder();
                foreach (var part in origin.Parts) {
                    map.Add(part.RefId, index++);
                }
            }
            else {
                builder = ImmutableArray.CreateBuilder<IItemRef>();
            }

            MultiMap<int, IItemRef> insertMap = null;
            var hasRemovals = false;
            foreach (var op in this.operations) {
                try {
                    switch (op.Kind) {
                        // Dictionary.Add throws on a duplicate RefId; the exception filter below
                        // decides whether that operation is skipped.
                        case OpKind.Add: builder.Add(op.ItemRef); map.Add(op.ItemRef.RefId, index++); break;

                        case OpKind.Insert: 
                            if (insertMap == null) insertMap = new MultiMap<int, IItemRef>();
                            // Keyed by the position of the referenced part.
                            insertMap.Add(map[op.RefId], op.ItemRef);
                            break;

                        case OpKind.Update: builder[map[op.RefId]] = op.ItemRef; break;

                        // The slot is nulled rather than removed so every index in map stays valid
                        // until compaction below.
                        case OpKind.Remove: builder[map[op.RefId]] = null; hasRemovals = true; break;
                    }
                }
                catch (OperationCanceledException) {
                    // A cancelled replay produces no item at all.
                    return null;
                }
                catch (Exception ex) when (exceptionHandler != null && exceptionHandler(this, ex)) { }
            }

            if (hasRemovals || insertMap != null) {
                // Walking from the end means removing or inserting at i never shifts the lower
                // slots still to visit. For example, with parts [A, B] and X inserted at B's slot,
                // 1, the result is [A, X, B]; if B was also removed, it is [A, X].
                for (var i = builder.Count - 1; i >= 0; --i) {
                    var item = builder[i];
                    if (item == null) {
                        builder.RemoveAt(i);
                    }
                    if (insertMap != null) {
                        foreach (var ins in insertMap.TryGetValue(i, out _)) {
                            builder.Insert(i, ins);
                        }
                    }
                }
            }

            // MoveToImmutable requires the capacity to equal the count, so otherwise the builder's
            // contents are copied.
            return new CompositeItem(this.name, this.Origin?.Encoding,
                builder.Capacity == builder.Count ? builder.MoveToImmutable() : builder.ToImmutable());
        }

        protected override bool IsAsync => true;

        protected override bool Lock() { this.lockObj.Wait(); return true; }
        protected override Task LockAsync(CancellationToken cancellationToken) => this.lockObj.WaitAsync(cancellationToken);
        protected override void UnLock() => this.lockObj.Release();

        /// <summary>
        /// Uses the blocking lock even from the async part methods.
        /// </summary>
        private void AddOperation(Operation op) {
            this.Lock();
            try {
                this.operations.Add(op);
            }
            finally {
                this.UnLock();
            }
        }

        enum OpKind { Add, Insert, Update, Remove };
        struct Operation
        {
            public OpKind Kind;
            public uint RefId;
            public IItemRef ItemRef;
        }
    }
}
