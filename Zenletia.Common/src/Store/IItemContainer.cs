/*
 * A container of repository items. It lists items, optionally filtered, at a requested RefState,
 * either all of them or by relation, one relation, a set of them or a typed one. It also counts
 * items overall or per relation. Each query comes as a blocking IEnumerable and an
 * IAsyncEnumerable for await foreach. Filter, loader host and exception handler default to null
 * and the token to default.
 */
namespace Zenletia.Common.Store;

using Zenletia.Common.Tools;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Returns a ref to the entry so callers read and write it in place.
/// </summary>
public interface IEntryProxy<TEntry>
{
    ref TEntry GetEntry();
}

public interface IItemContainer : IAsyncItem
{
    ImmutableArray<ContainerItem.Relation> Relations { get; }
    ImmutableArray<ContainerItem.Relation> ChildItemRelations { get; }
    ImmutableArray<ContainerItem.Relation> ChildContainerRelations { get; }

    IEnumerable<ItemRef> GetItems(RefState refState, ItemFilter filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default);
    IAsyncEnumerable<ItemRef> GetItemsAsync(RefState refState, ItemFilter filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default);

    IEnumerable<ItemRef> GetRelatedItems(RefState refState, ContainerItem.Relation relation, ItemFilter filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default);
    IAsyncEnumerable<ItemRef> GetRelatedItemsAsync(RefState refState, ContainerItem.Relation relation, ItemFilter filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default);

    IEnumerable<ItemRef> GetRelatedItems(RefState refState, ImmutableArray<ContainerItem.Relation> relations, ItemFilter filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default);
    IAsyncEnumerable<ItemRef> GetRelatedItemsAsync(RefState refState, ImmutableArray<ContainerItem.Relation> relations, ItemFilter filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// The blocking count also reports isComplete through an out flag; the Task forms return only
    /// the number.
    /// </summary>
    int GetCount(out bool isComplete);
    Task<int> GetCountAsync();
    int GetCount(ContainerItem.Relation relation, out bool isComplete);
    Task<int> GetCountAsync(ContainerItem.Relation relation);

    /// <summary>
    /// The typed relation fixes both item and ref types, so results come back as TRef without casts
    /// and the filter is typed to match.
    /// </summary>
    IEnumerable<TRef> GetRelatedItems<TItem, TRef>(RefState refState, IItemRelation<TItem, TRef> relation, ItemFilter<TRef> filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
        where TItem : class, IRepositoryItem where TRef : IItemRef<TItem>;
    IAsyncEnumerable<TRef> GetRelatedItemsAsync<TItem, TRef>(RefState refState, IItemRelation<TItem, TRef> relation, ItemFilter<TRef> filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
        where TItem : class, IRepositoryItem where TRef : IItemRef<TItem>;
}
