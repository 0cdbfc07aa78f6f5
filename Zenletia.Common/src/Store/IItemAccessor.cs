/*
 * IIndexableEntry gives an entry's key for an owning indexed content and a ref to its ItemRef,
 * with a typed variant. Returning by ref lets callers update the stored reference in place.
 * IItemAccessor is an internal handle holding an item's id, name, state, last write time and
 * cached item. It pairs blocking and async forms for loading, fixing the item version, completing
 * and getting the item.
 */
namespace Zenletia.Common.Store;

using System;
using System.Threading;
using System.Threading.Tasks;
using Zenletia.Common.Tools;

[CLSCompliant(true)]
public interface IIndexableEntry
{
    ItemKey.Token GetKey<TEntry, TProxy>(IndexableContent<TEntry, TProxy> owner)
        where TEntry : IIndexableEntry
        where TProxy : IRefProxy, IEntryProxy<TEntry>;
    ref ItemRef GetRef();
}

[CLSCompliant(true)]
public interface IIndexableEntry<TItem> : IIndexableEntry where TItem : class, IRepositoryItem
{
    ref ItemRef<TItem> GetTypedRef();
}

internal interface IItemAccessor
{
    UniqueId Id { get; }
    string Name { get; }

    RefState State { get; }
    RefState Pending(RefState requiredState);
    T GetCachedItem<T>() where T : class;

    DateTime LastWriteTimeUtc { get; }

    ItemKey.Token Key { get; }

    /// <summary>
    /// Load takes the ItemRef by ref and LoadAsync takes the proxy by in; the async form cannot
    /// take a ref parameter, so it works through a proxy.
    /// </summary>
    void Load(ref ItemRef itemRef, Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken);
    /// <summary>
    /// TProxy is generic so a struct proxy is used without boxing.
    /// </summary>
    Task LoadAsync<TProxy>(in TProxy refProxy, Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken) where TProxy : IRefProxy;
    void FixItemVersion(ref ItemRef itemRef, Repository repo, ExceptionHandler exceptionHandler);
    Task FixItemVersionAsync<TProxy>(TProxy refProxy, Repository repo, ExceptionHandler exceptionHandler) where TProxy : IRefProxy;
    void Complete();
    Task CompleteAsync();

    T GetItem<T>(ExceptionHandler exceptionHandler, CancellationToken cancellationToken) where T : class;
    Task<T> GetItemAsync<T>(ExceptionHandler exceptionHandler, CancellationToken cancellationToken) where T : class;
}
