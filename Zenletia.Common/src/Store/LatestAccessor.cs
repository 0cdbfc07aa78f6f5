/*
 * Refers to an item by a slot in a container rather than by id, resolving it to a concrete
 * ItemVersion only on load. Load and LoadAsync ask the container for the slot's Identity and write
 * the matching version accessor into the caller's reference. The nested serializer persists just
 * the container and slot. Operations that need a resolved item (getting the item, completing,
 * fixing the version, reading Key) throw NotSupportedException, and the id, cached item and last
 * write time are defaults.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel.Composition;
using Zenletia.Common.Serialization;
using Zenletia.Common.Tools;

namespace Zenletia.Common.Store
{
  public class LatestAccessor : IItemAccessor
  {
    private readonly ContainerItem container;
    private readonly uint location;

    /// <summary>
    /// Filled in by the container's GetItemIdentity; a slot may supply an id, a name with its
    /// store, or a key, and each Set overload covers one of these.
    /// </summary>
    public struct Identity
    {
      internal UniqueId id;
      internal DateTime lastWriteTimeUtc;
      internal string? name;
      internal IItemSourceStore? store;
      internal ItemKey.Token key;

      public void Set(UniqueId id) => this.id = id;
      public void Set (string? name, DateTime lastWriteTimeUtc, IItemSourceStore? store)
      {
        this.name = name;
        this.lastWriteTimeUtc = lastWriteTimeUtc;
        this.store = store;
      }
      public void Set(ItemKey.Token key, DateTime lastWriteTimeUtc)
      {
        this.key = key;
        this.lastWriteTimeUtc = lastWriteTimeUtc;
      }
    }

    [Export(typeof(ISerializerDelegate))]
    sealed class Serializer : SerializerDelegate<LatestAccessor>
    {
      public override long Key => 638820642199385820L;

      /// <summary>
      /// Writes the container, then the location as a raw uint; CreateObject reads them back in the
      /// same order.
      /// </summary>
      protected override void Serialize(LatestAccessor node, SerializerContext ctx)
      {
        ctx.Write (node.container);
        ctx.Writer.Write (node.location);
      }

      protected override LatestAccessor CreateObject (SerializerContext ctx) => new
        ((ContainerItem) ctx.Read (), ctx.Reader.ReadUInt32 ());
    }

    public LatestAccessor (ContainerItem container, uint location)
    {
      this.container = container;
      this.location = location;
    }

    UniqueId IItemAccessor.Id => default;
    string IItemAccessor.Name
    {
      get
      {
        Identity identity = new ();
        // Looked up on every read, so it follows the container's current identity; an explicit
        // name wins over the key's name.
        container.GetItemIdentity(location, ref identity);
        return identity.name ?? identity.key.Name;
      }
    }

    RefState IItemAccessor.State => RefState.Any;
    /// <summary>
    /// Nothing is pending for an Unloaded request; anything stronger needs Loaded, since only a
    /// load turns this into a real version.
    /// </summary>
    RefState IItemAccessor.Pending(RefState requiredState) =>
      requiredState == RefState.Unloaded ? RefState.Any : RefState.Loaded;

    DateTime IItemAccessor.LastWriteTimeUtc => new DateTime (0, DateTimeKind.Utc);

    public ItemKey.Token Key => throw new NotSupportedException();
    T? IItemAccessor.GetCachedItem<T>() where T : class => default;
    /// <summary>
    /// Resolves in two steps. A known id first writes the version with that id. A name or key, if
    /// present, then overwrites it with the version found by name or key and the recorded last
    /// write ticks. A name without a store, or a slot with no id, name or key, throws.
    /// </summary>
    void IItemAccessor.Load (ref ItemRef itemRef, Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
    {
      Identity identity = new ();
      // When the container reports no identity for the slot, the reference is left untouched.
      if (!container.GetItemIdentity(location, ref identity)) return;

      if (!UniqueId.IsDefault (identity.id))
        ItemRef.WriteAccessor (ref itemRef, repo.GetItemVersion (identity.id, exceptionHandler));

      if (identity.name == null && identity.key.IsDefault)
      {
        if (!UniqueId.IsDefault (identity.id)) return;
        throw new InvalidOperationException($"{container.GetType ().FullName}@{location} has no name.");
      }
      if (identity.name != null && identity.store == null)
        throw new InvalidOperationException($"{container.GetType ().FullName}@{location} has no store.");
      ItemRef.WriteAccessor(ref itemRef, identity.name == null?
        repo.GetItemVersion(identity.key, identity.lastWriteTimeUtc.Ticks, host, exceptionHandler) :
        repo.GetItemVersion(identity.name, identity.lastWriteTimeUtc.Ticks, host, identity.store, exceptionHandler));
    }

    Task IItemAccessor.LoadAsync<TLocation>(in TLocation refProxy, Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
    {
      Identity identity = new ();
      if (!container.GetItemIdentity(location, ref identity)) return Task.CompletedTask;

      if (!UniqueId.IsDefault (identity.id))
      {
        // The in parameter is read-only, so it is copied to a local to get a writable reference
        // through GetRef.
        TLocation proxy = refProxy;
        ItemRef.WriteAccessor (ref proxy.GetRef(), repo.GetItemVersion(identity.id, exceptionHandler));
      }

      if (identity.name == null && identity.key.IsDefault)
      {
        if (!UniqueId.IsDefault (identity.id)) return Task.CompletedTask;
        throw new InvalidOperationException ($"{container.GetType ().FullName}@{location} has no name.");
      }

      // The id-based write above happens synchronously; the name or key lookup is awaited in
      // LoadLatestAsync, which then overwrites the reference.
      return LoadLatestAsync (identity, refProxy, repo, host, exceptionHandler);
    }

    /// <summary>
    /// Takes refProxy by value because an async method cannot have in parameters.
    /// </summary>
    static async Task LoadLatestAsync<TLocation>(Identity identity, TLocation refProxy, Repository repo, LoaderHost host, ExceptionHandler exceptionHandler)
      where TLocation : IRefProxy
    {
      ItemVersion iv = await (identity.name == null?
        repo.GetItemVersionAsync(identity.key, identity.lastWriteTimeUtc.Ticks, host, exceptionHandler) :
        repo.GetItemVersionAsync(identity.name, identity.lastWriteTimeUtc.Ticks, host, identity.store, exceptionHandler))
        .ConfigureAwait(false);
      ItemRef.WriteAccessor(ref refProxy.GetRef(), iv);
    }

    void IItemAccessor.FixItemVersion(ref ItemRef itemRef, Repository repo, ExceptionHandler exceptionHandler) => throw new NotSupportedException();

    Task IItemAccessor.FixItemVersionAsync<TProxy>(TProxy refProxy, Repository repo, ExceptionHandler exceptionHandler) => throw new NotSupportedException();
    void IItemAccessor.Complete() => throw new NotSupportedException();
    Task IItemAccessor.CompleteAsync() => throw new NotSupportedException();

    T? IItemAccessor.GetItem<T>(ExceptionHandler exceptionHandler, CancellationToken cancellationToken) where T : class => throw new NotSupportedException();

    Task<T?> IItemAccessor.GetItemAsync<T>(ExceptionHandler exceptionHandler, CancellationToken cancellationToken) where T : class => throw new NotSupportedException ();
  }

}
