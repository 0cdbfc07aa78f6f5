/*
 * Handles to repository items that delegate every operation to a replaceable IItemAccessor: an id,
 * a wrapped item, a producer or latest accessor, or an ItemVersion. Load and Fix pass the ref
 * itself so the accessor can install a newer accessor in place. The async variants get that ref
 * through an IRefProxy, and WriteAccessor swaps the accessor atomically. ItemRef<T> wraps an
 * ItemRef field and forwards to it with T as the item type. A ref serializes as a tag byte
 * followed by either its id or its accessor object.
 */
using Zenletia.Common.Serialization;
using Zenletia.Common.Tools;

using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel.Composition;


namespace Zenletia.Common.Store
{
    public struct ItemRef : IItemRef, IRefProxy
    {
        /// <summary>
        /// The single mutable field; its identity encodes the ref's state and is replaced by
        /// WriteAccessor.
        /// </summary>
        private IItemAccessor accessor;

        public ItemRef(UniqueId id) 
        {
            // A default id is rejected, because Serialize relies on a non-default id to pick its
            // compact form.
            if (UniqueId.IsDefault(id)) { throw new ArgumentException("The id cannot be empty.", "id"); }

            accessor = id;
        }
        /// <summary>
        /// Wraps an existing item together with its id.
        /// </summary>
        public ItemRef(IRepositoryItem item) => accessor = new WeakAccessor(item, item.Id);
        public ItemRef(LatestAccessor accessor) => this.accessor = accessor ?? throw new ArgumentNullException("accessor");
        public ItemRef(ConsumerContainer.Producer.Accessor accessor) => this.accessor = accessor ?? throw new ArgumentNullException("accessor");
        internal ItemRef(ItemVersion itemVersion) => accessor = itemVersion ?? throw new ArgumentNullException("itemVersion");

        /// <summary>
        /// Exposed as object so callers can inspect the current accessor kind.
        /// </summary>
        public object Accessor => accessor;

        /// <summary>
        /// The ref points at this value where it lives: a boxed copy, an array slot or the proxy
        /// passed in.
        /// </summary>
        ref ItemRef IRefProxy.GetRef() => ref Unsafe.AsRef(in this);

        /// <summary>
        /// Reads through the accessor, so a default ref has no Id to return.
        /// </summary>
        public UniqueId Id
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => accessor.Id;
        }

        public string Name
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => accessor.Name;
        }

        public bool IsDefault
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => accessor is null;
        }

        public RefState State => accessor.State;
        /// <summary>
        /// Counts as fixed when the accessor reports RefState.Any as pending for the Fixed
        /// requirement.
        /// </summary>
        public bool IsFixed
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => accessor.Pending(RefState.Fixed) is RefState.Any;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal RefState Pending(RefState requiredState) => accessor.Pending(requiredState);

        #region Load / Fix
        /// <summary>
        /// Passing ref this lets the accessor replace itself inside this ref.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Load(Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken) => accessor.Load(ref this, repo, host, exceptionHandler, cancellationToken);

        /// <summary>
        /// Async methods cannot take ref parameters, so the proxy supplies the ref through GetRef.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
        public Task LoadAsync<TProxy>(TProxy refProxy, Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken) where TProxy : IRefProxy
            => accessor.LoadAsync(refProxy, repo, host, exceptionHandler, cancellationToken);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task LoadAsync<TLocator>(in TLocator locator, Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken) where TLocator : IRefProxy
            => accessor.LoadAsync(locator, repo, host, exceptionHandler, cancellationToken);

        /// <summary>
        /// Like Load, the accessor receives this ref so it can install its fixed version.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Fix(Repository repo, ExceptionHandler exceptionHandler) => accessor.FixItemVersion(ref this, repo, exceptionHandler);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task FixAsync<TProxy>(TProxy proxy, Repository repo, ExceptionHandler exceptionHandler) where TProxy : IRefProxy => accessor.FixItemVersionAsync(proxy, repo, exceptionHandler);
        #endregion

        #region Complete
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Complete() => accessor.Complete();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task CompleteAsync() => accessor.CompleteAsync();
        #endregion

        /// <summary>
        /// Returns only what the accessor already holds, without loading.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T GetCachedItem<T>() where T : class => accessor.GetCachedItem<T>();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T GetItem<T>(ExceptionHandler exceptionHandler, CancellationToken cancellationToken) where T : class => accessor.GetItem<T>(exceptionHandler, cancellationToken);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<T> GetItemAsync<T>(ExceptionHandler exceptionHandler, CancellationToken cancellationToken) where T : class => accessor.GetItemAsync<T>(exceptionHandler, cancellationToken);

        /// <summary>
        /// Forwards the accessor's LastWriteTimeUtc.
        /// </summary>
        public DateTime GetLastWriteTimeUtc() => accessor.LastWriteTimeUtc;

        #region ItemVersion Accessor
        /// <summary>
        /// Installs an ItemVersion only when it is non-null and differs from the current accessor.
        /// </summary>
        public static void WriteAccessor(ref ItemRef itemRef, ItemVersion itemVersion)
        {
            var accessorWitness = itemRef.accessor;

            if (itemVersion is object && itemVersion != accessorWitness)
            {
                // The compare-and-swap succeeds only if the accessor is unchanged since it was
                // read; if another thread replaced it meanwhile, that write wins and this one is
                // dropped.
                if (Interlocked.CompareExchange(ref itemRef.accessor, itemVersion, accessorWitness) == accessorWitness) { }
            }
        }
        /// <summary>
        /// Targets the inner ItemRef so the typed ref sees the new accessor.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Used as a TypeResolver implementation in configuration")]
        public static void WriteAccessor<T>(ref ItemRef<T> itemRef, ItemVersion itemVersion) where T : class, IRepositoryItem => WriteAccessor(ref itemRef.simpleRef, itemVersion);

        /// <summary>
        /// Returns a ref into the typed ref's field, so writes through it land in the caller's
        /// ItemRef&lt;T&gt;.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ref ItemRef GetRef<T>(ref ItemRef<T> itemRef) where T : class, IRepositoryItem
            => ref itemRef.simpleRef;

        #endregion

        #region IBinarySerializable implementation
        /// <summary>
        /// Tag 1 means a UniqueId follows. Tag 2 means the accessor object itself is written, as
        /// when the id is default.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal readonly void Serialize(SerializerContext ctx)
        {
            var id = accessor.Id;
            if (!UniqueId.IsDefault(id))
            {
                ctx.Writer.Write((byte)1);
                id.Serialize(ctx);
            }
            else
            {
                // The accessor must be serializable by the context for this branch.
                ctx.Writer.Write((byte)2);
                ctx.Write(accessor);
            }
        }

        internal void Deserialize(SerializerContext ctx)
        {
            // Any tag other than 1 is read as an accessor object.
            if (ctx.Reader.ReadByte() == 1)
            {
                UniqueId id = default;
                UniqueId.Deserialize(ctx, ref id);
                accessor = id;
            }
            else
            {
                // The read object must implement IItemAccessor, or the cast throws.
                accessor = (IItemAccessor)ctx.Read();
            }
        }
        #endregion

        /// <summary>
        /// Delegates to the accessor's key token.
        /// </summary>
        public ItemKey.Token GetKey() => accessor.Key;

        /// <summary>
        /// A plain ref has no location in a container, so this throws NotSupportedException.
        /// </summary>
        uint IRefProxy.Location => throw new NotSupportedException();

        [Export(typeof(ISerializerDelegate))]
        private sealed class Serializer : ValueSerializerDelegate<ItemRef>
        {
            public override long Key => 638307352885538370L;
            protected override void Serialize(in ItemRef node, SerializerContext ctx) => node.Serialize(ctx);
            protected override void Deserialize(ref ItemRef node, SerializerContext ctx) => node.Deserialize(ctx);
        }
    }

    /// <summary>
    /// A typed view over one ItemRef. Every member forwards to simpleRef, so both views share state
    /// and wire format.
    /// </summary>
    public struct ItemRef<T> : IItemRef<T>, IRefProxy<T> where T : class, IRepositoryItem
    {
        /// <summary>
        /// Internal so the static ref helpers and the generic serializer can reach it by reference.
        /// </summary>
        internal ItemRef simpleRef;

        public ItemRef(UniqueId id) => simpleRef = new ItemRef(id);
        public ItemRef(T item) => simpleRef = new ItemRef(item);
        public ItemRef(ConsumerContainer.Producer.Accessor accessor) => simpleRef = new ItemRef(accessor);
        public ItemRef(LatestAccessor accessor) => simpleRef = new ItemRef(accessor);

        /// <summary>
        /// Wraps an existing untyped ref; the item fetched through GetCachedItem&lt;T&gt; is
        /// discarded.
        /// </summary>
        public ItemRef(ItemRef simpleRef)
        {
            this.simpleRef = simpleRef;
            simpleRef.GetCachedItem<T>();
        }

        public object Accessor => simpleRef.Accessor;

        /// <summary>
        /// Returns the inner field, so untyped operations update this typed struct.
        /// </summary>
        ref ItemRef IRefProxy.GetRef() => ref Unsafe.AsRef(in simpleRef);
        /// <summary>
        /// Returns the typed struct itself, wherever it lives.
        /// </summary>
        ref ItemRef<T> IRefProxy<T>.GetTypedRef() => ref Unsafe.AsRef(in this);

        public UniqueId Id 
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => simpleRef.Id;
        }

        public string Name
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => simpleRef.Name;
        }

        public RefState State => simpleRef.State;
        public bool IsFixed => simpleRef.IsFixed;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal RefState Pending(RefState requiredState) => simpleRef.Pending(requiredState);

        public bool IsDefault
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => simpleRef.IsDefault;
        }

        #region Load, Fix & Complete Methods
        public void Load(Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken) => simpleRef.Load(repo, host, exceptionHandler, cancellationToken);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task LoadAsync<TProxy>(TProxy refProxy, Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken) where TProxy : IRefProxy
            => simpleRef.LoadAsync(refProxy, repo, host, exceptionHandler, cancellationToken);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Fix(Repository repo, ExceptionHandler exceptionHandler) => simpleRef.Fix(repo, exceptionHandler);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task FixAsync<TProxy>(TProxy proxy, Repository repo, ExceptionHandler exceptionHandler) where TProxy : IRefProxy => simpleRef.FixAsync(proxy, repo, exceptionHandler);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Complete() => simpleRef.Complete();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task CompleteAsync() => simpleRef.CompleteAsync();
        #endregion

        #region IItemHost<T> Members

        /// <summary>
        /// Cached item only; it does not trigger a load.
        /// </summary>
        public T Item
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => simpleRef.GetCachedItem<T>();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T GetItem(ExceptionHandler exceptionHandler, CancellationToken cancellationToken) => simpleRef.GetItem<T>(exceptionHandler, cancellationToken);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<T> GetItemAsync(ExceptionHandler exceptionHandler, CancellationToken cancellationToken) => simpleRef.GetItemAsync<T>(exceptionHandler, cancellationToken);
        #endregion

        #region IBinarySerializable implementation
        /// <summary>
        /// Same layout as ItemRef, so typed and untyped refs read each other's data.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly void Serialize(SerializerContext ctx) => simpleRef.Serialize(ctx);
        public void Deserialize(SerializerContext ctx) => simpleRef.Deserialize(ctx);
        #endregion

        public DateTime GetLastWriteTimeUtc() => simpleRef.GetLastWriteTimeUtc();

        public ItemKey.Token GetKey() => simpleRef.GetKey();

        #region ItemVersion Accessor
        /// <summary>
        /// Ref access to the inner field for code holding only the typed ref.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static ref ItemRef GetSimpleRef(ref ItemRef<T> itemRef) => ref itemRef.simpleRef;
        /// <summary>
        /// Identical to the overload above; the extra state argument is ignored.
        /// </summary>
        internal static ref ItemRef GetSimpleRef(ref ItemRef<T> itemRef, ref object state) => ref itemRef.simpleRef;

        #endregion

        /// <summary>
        /// Not supported, as for ItemRef.
        /// </summary>
        uint IRefProxy.Location => throw new NotSupportedException();
    }

    // To implement our own Generic Type (de)serializer, we need identify the type definition of generic type.
    // In this case, ItemRef<>.
    // Because GenericTypeSerializerAttribute only treat a type, not identify a type definition.
    // Thus, we need implement our own type-resolver here and it resolves ItemRef<> as itself.

    [Export(typeof(ISerializerDelegate))]
    public sealed class ItemRefOfTSerializer : GenericTypeSerializer
    {
        /// <summary>
        /// Registers the open generic ItemRef&lt;&gt; as the type this serializer handles.
        /// </summary>
        private ItemRefOfTSerializer() : base(typeof(ItemRef<>), null) { }
        public override long Key => 638469737863273690L;
        /// <summary>
        /// Writes only the inner ItemRef, in the same tagged form that ItemRef's own serializer
        /// uses.
        /// </summary>
        protected void Serialize<T>(ref ItemRef<T> node, Type[] typeArgs, SerializerContext ctx) where T : class, IRepositoryItem => node.simpleRef.Serialize(ctx);
        /// <summary>
        /// Fills the node in place from the stream rather than returning a new value.
        /// </summary>
        protected void CreateObject<T>(ref ItemRef<T> node, Type[] typeArgs, SerializerContext ctx) where T : class, IRepositoryItem => node.simpleRef.Deserialize(ctx);
    }
}
