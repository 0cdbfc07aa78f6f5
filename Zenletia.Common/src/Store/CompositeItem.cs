/*
 * Loads and edits a container whose one relation, Part, holds an ordered array of references to
 * AST sources. Load opens the item's file, picks its encoding and initializes an IPartProducer
 * with them; the item's Producer then hands itself to that producer as consumer. Each consumed
 * LoaderResult records a reference in set 0 and queues an async repository store; completion waits
 * on all of them. Builder stores new parts in the repository first, queues Add, Insert, Update and
 * Remove operations under a semaphore, and replays them on a copy of the origin's parts in
 * CreateNewItemAsync.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Serialization;
using Zenletia.Common.Store;
using Zenletia.Common.Tools;
using Miberia.Common.Collections;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Zenletia.Common.Store;

public partial class CompositeItem : ConsumerContainer
{
    /// <summary>
    /// Read-only view over a parts array; the indexer has the array's own bounds checks, so a
    /// default instance with no array throws on any index.
    /// </summary>
    public struct Parts
    {
        private ItemRef<IAstSource>[] parts;
        internal Parts(ItemRef<IAstSource>[] parts) => this.parts = parts;
        public ItemRef<IAstSource> this[int index] => parts[index];
    }

    /// <summary>
    /// Used only by the nested Serializer, which creates a bare instance for deserialization to
    /// fill.
    /// </summary>
    private CompositeItem()
    {
    }

    /// <summary>
    /// Starts with a Producer as content, so the parts come from the part producer rather than from
    /// an array passed in.
    /// </summary>
    internal CompositeItem(string itemName, Encoding encoding, IPartProducer<LoaderResult> partProducer, in LoadContext ctx)
        : base(itemName, encoding, "", [Part.Instance], new Producer(itemName, encoding, partProducer, in ctx))
    {
    }

    /// <summary>
    /// Content has a single set of parts because the item declares only the Part relation.
    /// </summary>
    internal class Content(ItemRef<IAstSource>[] parts) : ConsumerContainer.Content
    {
        internal ItemRef<IAstSource>[] parts = parts;
        internal Content() : this((ItemRef<IAstSource>[])null) { }
        /// <summary>
        /// Only sets[0] is read: its chunks are flattened into one array of sets[0].Count
        /// references.
        /// </summary>
        internal Content(Producer.Set[] sets)
            : this(Content.ChunksToArray<ItemRef<IAstSource>>(sets[0].Chunks, sets[0].Count))
        {
        }

        /// <summary>
        /// The index is ignored and the same array is returned for any set.
        /// </summary>
        protected internal override Array GetSetItems(int index) => parts;

        protected override LoaderHost GetChildrenHost(LoaderHost host) => host;
        public override void Serialize(SerializerContext ctx) => WriteRefs(parts, ctx);
        public override void Deserialize(SerializerContext ctx) => parts = ReadRefs<IAstSource>(ctx);
    }

    /// <summary>
    /// Used by Builder to wrap an already built parts array.
    /// </summary>
    private CompositeItem(string itemName, Encoding encoding, Content content)
        : base(itemName, encoding, "", [Part.Instance], content)
    {
    }

    protected override int[] GetChildContainerIndices() => null;
    /// <summary>
    /// All child items sit in set 0, the Part relation's set.
    /// </summary>
    protected override int[] GetChildItemIndices() => [0];

    /// <summary>
    /// Yields one task per fixed part reference; the handler and token travel in the filter data
    /// that Part's GetSourceTask passes to each part's GetItemAsync.
    /// </summary>
    public IEnumerable<Task<IAstSource>> ListParts(ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default) => FilterItems<int, Relation, Task<IAstSource>>(RefState.Fixed, Part.Instance, Part.Instance.GetMoveNext(), null, null, null, exceptionHandler, cancellationToken);

    #region Implementation of abstract members
    public override string Language => "Generic";
    #endregion

    #region ConsumerContainer abstract implementation
    protected override ContainerItem.Builder CreateContainerBuilder() => new Builder(this, Repository);
    #endregion

    /// <summary>
    /// Passes a null factory, so Load&lt;T&gt; always falls back to the loading constructor; the
    /// byte argument is unused then.
    /// </summary>
    public static new CompositeItem Load(string itemName, in LoadContext context, IPartProducer<LoaderResult> partProducer) => Load(itemName, in context, partProducer, (byte)0, null);
    public static CompositeItem Load<T>(string itemName, in LoadContext context, IPartProducer<LoaderResult> partProducer, T createContext, Func<string, Encoding, IPartProducer<LoaderResult>, T, CompositeItem> create)
    {
        // Opened read-only with read sharing, buffer size 1 and sequential scan; the stream is not
        // disposed here but handed to the part producer.
        var stream = context.repo.FileSystem.OpenFileStream(itemName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 1, System.IO.FileOptions.SequentialScan, false);
        var encoding = Loader.GetEncoding(context.host, itemName);

        // The producer gets name, encoding and stream before any item wraps it.
        partProducer.Initialize(itemName, encoding, stream, in context);

        // If create is null or returns null, the loading constructor is used instead.
        return create?.Invoke(itemName, encoding, partProducer, createContext) ?? new CompositeItem(itemName, encoding, partProducer, in context);
    }
    /// <summary>
    /// The location is an index into the parts array; with three parts, location 3 returns false,
    /// as does any call before the content is a Content.
    /// </summary>
    protected internal override bool GetItemIdentity(uint location, ref LatestAccessor.Identity identity)
    {
        if (GetContent() is Content content && location < content.parts.Length)
        {
            identity.Set(content.parts[location].Id);
            return true;
        }
        else return false;
    }

	[Export(typeof(ISerializerDelegate))]
	protected class Serializer : Serializer<CompositeItem>
	{
		public override long Key => 637273076372035378L;
		protected override CompositeItem CreateObject(SerializerContext ctx) => new CompositeItem();
	}

    #region Builder

    public class Builder : ContainerItem.Builder
    {
        public new CompositeItem Origin => (CompositeItem)origin;
        /// <summary>
        /// Add and Remove use only itemRef; Insert and Update also use relatedId as the anchor or
        /// the replaced part.
        /// </summary>
        private enum OpKind { Add, Insert, Update, Remove }

        private struct Operation
        {
            internal ItemRef<IAstSource> itemRef;
            internal UniqueId relatedId;
            internal OpKind kind;
        }
        public Builder(string name, Repository repo) : base(name) => this.repo = repo;
        internal Builder(CompositeItem origin, Repository repo) : base(origin) => this.repo = repo;
        private Repository repo;
        private readonly List<Operation> operations = [];
        /// <summary>
        /// A one-slot semaphore guards operations for both the blocking Lock and LockAsync.
        /// </summary>
        private readonly SemaphoreSlim lockObj = new(1);
        /// <summary>
        /// The part is stored before the Add is queued, so a failed store queues nothing.
        /// </summary>
        public async Task<ItemRef<IAstSource>> AddPartAsync(IAstSource item, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
        {
            await repo.StoreAsync(default, item, ItemFlags.FixedRelations, null, out _, exceptionHandler, cancellationToken).ConfigureAwait(false);
            var itemRef = new ItemRef<IAstSource>(item.Id);
            AddOperation(new Operation() { kind = OpKind.Add, itemRef = itemRef });
            return itemRef;
        }
        /// <summary>
        /// Replay puts the new part in front of the part named by previousItem: with [A,B,C] and
        /// previousItem B, the result is [A,X,B,C].
        /// </summary>
        public async Task<ItemRef<IAstSource>> InsertPartAsync(ItemRef<IAstSource> previousItem, IAstSource item, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
        {
            await repo.StoreAsync(default, item, ItemFlags.FixedRelations, null, out _, exceptionHandler, cancellationToken).ConfigureAwait(false);
            var itemRef = new ItemRef<IAstSource>(item.Id);
            AddOperation(new Operation() { kind = OpKind.Insert, relatedId = previousItem.Id, itemRef = itemRef });
            return itemRef;
        }
        public async Task<ItemRef<IAstSource>> UpdatePartAsync(UniqueId prevId, AstSourceBuilder source, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
        {
            RepositoryItem newSource = source.Build();
            // If Build returns the origin unchanged, nothing is stored or queued and a default
            // reference comes back.
            return (newSource == source.Origin) ? default : await UpdatePartAsync(prevId, (AstSource)newSource, exceptionHandler, cancellationToken).ConfigureAwait(false);
        }
        private async Task<ItemRef<IAstSource>> UpdatePartAsync(UniqueId prevId, AstSource newSource, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
        {
            var itemRef = new ItemRef<IAstSource>(newSource.Id);
            // The operation is queued after the store, so a failed store records nothing.
            await repo.StoreAsync(prevId, newSource, ItemFlags.FixedRelations, null, out _, exceptionHandler, cancellationToken).ConfigureAwait(false);
            AddOperation(new Operation() { kind = OpKind.Update, relatedId = prevId, itemRef = itemRef });
            return itemRef;
        }
        /// <summary>
        /// The cast throws if the builder is not an AstSourceBuilder.
        /// </summary>
        protected override Task UpdateAsync(UniqueId prevId, RepositoryItemBuilder updatedItem, ExceptionHandler exceptionHandler, CancellationToken cancellationToken) => UpdatePartAsync(prevId, (AstSourceBuilder)updatedItem, exceptionHandler, cancellationToken);
        /// <summary>
        /// Only queues the removal; the repository is not touched.
        /// </summary>
        public void RemovePart(ItemRef<IAstSource> itemRef) => AddOperation(new Operation() { kind = OpKind.Remove, itemRef = itemRef });
        protected override bool IsModified() => operations.Count > 0;
        /// <summary>
        /// Only the async path creates items.
        /// </summary>
        protected sealed override RepositoryItem CreateNewItem() => throw new NotSupportedException();
        protected override async Task<RepositoryItem> CreateNewItemAsync(ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
        {
            // Maps each part id to its slot index; slots never shift during replay because Remove
            // writes a default entry and Insert is deferred.
            Dictionary<UniqueId, int> map = [];

            CompositeItem origin = Origin;
            int i = 0;
            
            ArrayList<ItemRef<IAstSource>> builder;

            if (origin != null)
            {
                // Waits for the origin's producer so its content is a complete Content before the
                // parts are copied.
                await origin.CompleteAsync(exceptionHandler, cancellationToken).ConfigureAwait(false);
                var parts = (origin.GetContent() as Content).parts;
                builder = new(parts.Length);
                builder.AddRange(parts);
                // Dictionary.Add throws if two origin parts share an id.
                for (; i < parts.Length; ) map.Add(parts[i].Id, i++);
            }
            else builder = [];

            MultiMap<int, ItemRef<IAstSource>> inserts = null;
            bool delete = false;

            foreach (var op in operations)
            {
                try
                {
                    switch (op.kind)
                    {
                        case OpKind.Add:
                            builder.Add(op.itemRef);
                            // Added parts get slots after the origin's, so later Insert, Update or
                            // Remove operations can target them; a duplicate id throws here.
                            map.Add(op.itemRef.Id, i++);
                            break;
                        case OpKind.Insert:
                            (inserts ??= []).Add(map[op.relatedId], op.itemRef);
                            break;
                        case OpKind.Update:
                            builder[map[op.relatedId]] = op.itemRef;
                            break;
                        case OpKind.Remove:
                            // The slot is only cleared here; the compaction below drops it. An
                            // Update queued afterwards for the same id fills the slot again and
                            // keeps it.
                            builder[map[op.itemRef.Id]] = default;
                            delete = true;
                            break;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation abandons the whole build and returns null; other failures are
                    // skipped only if the handler returns true, else they propagate.
                    return null;
                }
                catch (Exception ex) when (exceptionHandler?.Invoke(this, ex) ?? false)
                { }
            }

            if (delete || inserts != null)
            {
                // Walking backwards keeps indices not yet visited valid. With [A,default,C] and an
                // insert X keyed to slot 1, step 1 removes the default and inserts X at 1, giving
                // [A,X,C]. Several inserts at one slot each go in at i, so later ones land in
                // front of earlier ones.
                for (i = builder.Count - 1; i >= 0; i--)
                {
                    var itemRef = builder[i];
                    if (itemRef.IsDefault) builder.RemoveAt(i);
                    if (inserts != null)
                    {
                        foreach (ItemRef<IAstSource> insertItem in inserts.TryGetValue(i, out bool _)) builder.Insert(i, insertItem);
                    }
                }
            }
            // Without an origin the encoding is null and no repository is set.
            CompositeItem newci = new(name, Origin?.Encoding, new Content(builder.MoveToArray()));
            if (origin != null) newci.SetRepository(origin.Repository);
            return newci;
        }
        protected sealed override bool IsAsync => true;
        /// <summary>
        /// Blocks until the semaphore is free and always reports success.
        /// </summary>
        protected sealed override bool Lock()
        {
            lockObj.Wait();
            return true;
        }

        protected sealed override Task LockAsync(CancellationToken cancellationToken) => lockObj.WaitAsync(cancellationToken);

        protected sealed override void UnLock() => lockObj.Release();

        /// <summary>
        /// Uses the blocking Lock even when called from the async part methods.
        /// </summary>
        private void AddOperation(Operation op)
        {
            Lock();
            try
            {
                operations.Add(op);
            }
            finally
            {
                UnLock();
            }
        }
    }
    #endregion

    #region Relation
    public partial class Part : ConsumerContainer.Relation.Base<ItemRef<IAstSource>, IAstSource, ItemRef<IAstSource>>
    {
        /// <summary>
        /// Computed once on type initialization; Initialize evaluates it after the base setup.
        /// </summary>
        private static readonly Nil init = Init();
        public static readonly Part Instance = new();

        private Part() { }

        protected override long Class => 638831795899124670L;

        protected sealed override void Initialize()
        {
            base.Initialize();
            init.Eval();
        }

        protected internal override IItemSourceStore GetSourceStore(Repository repo, LoaderHost host) => null;

        /// <summary>
        /// Overwrites the chunk slot with a reference backed by an accessor on the producer, item
        /// name and location; data is not read.
        /// </summary>
        protected sealed override unsafe void Store(ConsumerContainer.Producer producer, ref ConsumerContainer.Producer.Set set, ItemRef<IAstSource>[] chunk, int itemIndex, string itemName, void* data, uint location)
        {
            ref var itemRef = ref chunk[itemIndex];
            itemRef = new(new ConsumerContainer.Producer.Accessor(producer, itemName, location));
        }

        #region Dto callbacks
        internal static ref ItemRef<IAstSource> GetTypedRef(ref ItemRef<IAstSource> itemRef) => ref itemRef;
        internal static ref ItemRef<IAstSource> GetTypedRef(ref ItemRef<IAstSource> itemRef, ref object state) => ref itemRef;
        internal static Task<IAstSource> GetSourceTask(ref ItemRef<IAstSource> itemRef, ref ConsumerContainer.EnumDto<ItemRef<IAstSource>, Task<IAstSource>> dto) => itemRef.GetItemAsync(dto.filterData.exceptionHandler, dto.filterData.cancellationToken);
        internal static Task<IRepositoryItem> GetRepositoryItemTask(ref ItemRef<IAstSource> itemRef, ref ConsumerContainer.EnumDto<ItemRef<IAstSource>, Task<IRepositoryItem>> dto) => GetRepositoryItemAsync(itemRef, dto.filterData.exceptionHandler, dto.filterData.cancellationToken);
        internal static async Task<IRepositoryItem> GetRepositoryItemAsync(ItemRef<IAstSource> itemRef, ExceptionHandler exceptionHandler, CancellationToken cancellationToken) => await itemRef.GetItemAsync(exceptionHandler, cancellationToken).ConfigureAwait(false);
        #endregion
    }
    #endregion

    internal class Producer : ConsumerContainer.Producer, IPartConsumer<LoaderResult>
    { 
        private readonly IPartProducer<LoaderResult> partProducer;
        /// <summary>
        /// Null until Produce runs, so GetCompletionTask returns null before then.
        /// </summary>
        private List<Task> tasks;

        internal Producer(string itemName, Encoding encoding, IPartProducer<LoaderResult> partProducer, in LoadContext ctx)
            : base(itemName, encoding, in ctx)
        {
            this.partProducer = partProducer;
        }

        protected override void Produce()
        {
            tasks = [];
            partProducer.Produce(this);
        }

        /// <summary>
        /// Keys are ignored; parts are found by location only.
        /// </summary>
        protected override void StoreKey(ItemKey.Token key, uint location) { }

        unsafe void IPartConsumer<LoaderResult>.Consume(LoaderResult result)
        {
            var source = (IAstSource)result.Get(out var relations);
            // Reserves the next slot in set 0 under the source's name before its store is started.
            StoreItem(0, source.GetItemName(), false, default);
            var sourceStore = repo.GetProvider(itemFile, Host, true).SourceStore;
             UniqueId id = default;
            if (relations != null)
            {
                // Starts at 1, so relations[0] is not stored; the others are stored synchronously
                // with indirect relations and no source.
                for (int i = 1, cnt = relations.Length; i < cnt; i++)
                    repo.Store(id, relations[i], ItemFlags.SharedIndirectRelations | ItemFlags.NoSource, sourceStore, exceptionHandler, cancellationToken);
            }
            // The source store runs asynchronously; its task is collected so completion can wait
            // on it.
            tasks.Add(repo.StoreAsync(id, source, ItemFlags.Shared, sourceStore, out _, exceptionHandler, cancellationToken));
        }

        protected override ConsumerContainer.Content CreateContainerContent(Set[] sets) => new CompositeItem.Content(sets);
        protected override Task GetCompletionTask() => tasks != null ? Task.WhenAll(tasks) : null;
    }
}
