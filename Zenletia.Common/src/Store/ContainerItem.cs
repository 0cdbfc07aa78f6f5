/*
 * Defines the abstract base for repository items that hold other items, together with helpers
 * around it. A container keeps an ordered list of one to eight relations, and each relation is
 * numbered with its position so it can be matched back to that container. The child-item and
 * child-container subsets are picked from that list by index and cached. Entry locations are
 * packed into one 32-bit value as set, chunk and item fields. The EntryProxy structs point at one
 * slot of an entry array, and the EntryProxyExt methods drive a referenced item through load or
 * fix and then completion until it reaches the state a caller asks for.
 */
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text;
using Zenletia.Common.Serialization;
using Miberia.Common.Hash;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Zenletia.Common.Tools;

namespace Zenletia.Common.Store;

/// <summary>
/// Subclasses supply storage, enumeration, counting and completion; this class owns only the
/// relation list, its cached subsets and the location packing.
/// </summary>
public abstract class ContainerItem : TextItem, IItemContainer, IAsyncItem, IRepositoryAwareObject {

  /// <summary>
  /// Each relation sits at the position its index names; the array and deserialization paths set it
  /// through NumberRelations, while the copy constructor takes it over unchanged from the source
  /// container.
  /// </summary>
  protected ImmutableArray<Relation> allRelations;
  /// <summary>
  /// Default (not empty) marks a subset that has not been computed yet; see the two properties
  /// below.
  /// </summary>
  protected ImmutableArray<Relation> childItemRelations;
  protected ImmutableArray<Relation> childContainerRelations;

  protected ContainerItem() { }
  /// <summary>
  /// Copies the relation list but not the child caches, which the copy rebuilds from its own index
  /// lists on first read.
  /// </summary>
  protected ContainerItem(ContainerItem container) : base(container) { allRelations = container.allRelations; }
  protected ContainerItem(string itemName, Encoding encoding, string indentStr, Relation[] allRelations) : base(itemName, encoding, indentStr) {
    var count = allRelations.Length;
    // The list must hold between one and eight relations, so an empty or a nine-element array
    // throws before any numbering happens.
    if (count == 0 || count > 8)
      throw new ArgumentException("Amount of relations must be between 1 and 8.", nameof(allRelations));
    this.allRelations = NumberRelations(allRelations);
  }

  void IRepositoryAwareObject.SetRepository(Repository repo) => SetRepository(repo);

  protected abstract void SetRepository(Repository repo);

  CompletionLockToken IAsyncItem.RequestDeferredCompletion() => RequestDeferredCompletion();

  protected abstract CompletionLockToken RequestDeferredCompletion();

  public override bool IsContainer => true;

  public ImmutableArray<Relation> Relations => allRelations;

  public abstract Task CompleteAsync(ExceptionHandler exceptionHandler, CancellationToken cancellationToken);

  public ImmutableArray<Relation> ChildItemRelations {
    // Built from the subclass's index list on first read and then kept; a null or empty index list
    // caches ImmutableArray.Empty, which is not default, so it is not rebuilt.
    get => childItemRelations.IsDefault ? (childItemRelations = GetRelations(GetChildItemIndices())) : childItemRelations;
  }

  public ImmutableArray<Relation> ChildContainerRelations {
    get => childContainerRelations.IsDefault ? (childContainerRelations = GetRelations(GetChildContainerIndices())) : childContainerRelations;
  }

  protected abstract int[] GetChildItemIndices();

  public abstract bool IsComplete { get; }

  protected abstract int[] GetChildContainerIndices();

  /// <summary>
  /// Slot i receives SetIndex(relation, i), which may return a clone when the relation already
  /// carries another index, so the result can hold different instances than the input.
  /// </summary>
  private static ImmutableArray<Relation> NumberRelations(Relation[] allRelations) {
    var relations = ImmutableArray.CreateBuilder<Relation>(allRelations.Length);
    for (int i = 0, c = allRelations.Length; i < c; i++)
      relations.Add(Relation.SetIndex(allRelations[i], i));
    return relations.ToImmutable();
  }

  /// <summary>
  /// Copy-on-write renumbering: a builder is made only when the first element changes, and the
  /// input array itself is returned when every relation already had its own position.
  /// </summary>
  private static ImmutableArray<Relation> NumberRelations(ImmutableArray<Relation> allRelations) {
    ImmutableArray<Relation>.Builder renumbered = null;
    for (int i = 0, c = allRelations.Length; i < c; i++) {
      var r1 = allRelations[i];
      var r2 = Relation.SetIndex(r1, i);
      if (!ReferenceEquals(r1, r2))
        (renumbered ??= allRelations.ToBuilder())[i] = r2;
    }
    return renumbered?.ToImmutable() ?? allRelations;
  }

  /// <summary>
  /// Each index selects from allRelations, so every value in the subclass's list must lie within
  /// its length.
  /// </summary>
  private ImmutableArray<Relation> GetRelations(int[] indices) {
    if (indices == null || indices.Length == 0)
      return ImmutableArray<Relation>.Empty;
    var builder = ImmutableArray.CreateBuilder<Relation>(indices.Length);
    for (int i = 0; i < indices.Length; i++)
      builder.Add(allRelations[indices[i]]);
    return builder.ToImmutable();
  }

  public abstract System.Collections.Generic.IEnumerable<ItemRef> GetItems(RefState state, ItemFilter filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default);

  public abstract IAsyncEnumerable<ItemRef> GetItemsAsync(RefState state, ItemFilter filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default);

  public abstract IEnumerable<TRef> GetRelatedItems<TItem, TRef>(RefState state, IItemRelation<TItem, TRef> relation, ItemFilter<TRef> filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
    where TItem : class, IRepositoryItem where TRef : IItemRef<TItem>;

  public abstract IAsyncEnumerable<TRef> GetRelatedItemsAsync<TItem, TRef>(RefState state, IItemRelation<TItem, TRef> relation, ItemFilter<TRef> filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
    where TItem : class, IRepositoryItem where TRef : IItemRef<TItem>;

  public abstract IEnumerable<ItemRef> GetRelatedItems(RefState state, Relation relation, ItemFilter filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default);

  public abstract IAsyncEnumerable<ItemRef> GetRelatedItemsAsync(RefState state, Relation relation, ItemFilter filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default);

  public abstract IEnumerable<ItemRef> GetRelatedItems(RefState state, ImmutableArray<Relation> relations, ItemFilter filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default);

  public abstract IAsyncEnumerable<ItemRef> GetRelatedItemsAsync(RefState state, ImmutableArray<Relation> relations, ItemFilter filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default);

  public abstract IEnumerable<ItemRef> GetRelatedItems(RefState state, ItemFilter filter, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default);

  public abstract int GetCount(Relation relation, out bool isComplete);

  protected abstract int GetCount(Relation relation);

  public abstract Task<int> GetCountAsync(Relation relation);

  public abstract int GetCount(out bool isComplete);

  public abstract int GetCount(ImmutableArray<Relation> relations, out bool isComplete);

  public abstract Task<int> GetCountAsync();

  public abstract Task<int> GetCountAsync(ImmutableArray<Relation> relations);

  /// <summary>
  /// Throws unless the relation has been numbered and the slot at its index in this container holds
  /// an equal relation.
  /// </summary>
  protected int GetIndex(Relation relation) => relation.GetIndex(allRelations);

  /// <summary>
  /// Sealed so that container subclasses provide their builder through CreateContainerBuilder,
  /// which must return the container Builder type.
  /// </summary>
  protected sealed override RepositoryItemBuilder CreateBuilder() => CreateContainerBuilder();
  protected abstract Builder CreateContainerBuilder();

  protected abstract class Serializer<T> : TextItem.Serializer<T> where T : ContainerItem {
    protected override void SerializeItem(T node, SerializerContext ctx) {
      base.SerializeItem(node, ctx);
      ctx.WriteValue(node.allRelations);
    }
    protected override void DeserializeItem(T node, SerializerContext ctx) {
      base.DeserializeItem(node, ctx);
      ctx.ReadValue(ref node.allRelations);
      // Renumbering after the read gives every relation an index equal to its position, whatever
      // index the stored relations carried.
      node.allRelations = NumberRelations(node.allRelations);
    }
  }

  public static uint EncodeLocation(int setIndex, int chunkIndex, int itemIndex) {
    if (setIndex < 0 || setIndex >= (1 << SetBits)) throw new ArgumentOutOfRangeException(nameof(setIndex));
    if (chunkIndex < 0 || chunkIndex >= (1 << ChunkBits)) throw new ArgumentOutOfRangeException(nameof(chunkIndex));
    if (itemIndex < 0 || itemIndex >= (1 << ItemBits)) throw new ArgumentOutOfRangeException(nameof(itemIndex));

    // Set occupies bits 31 to 28, chunk bits 27 to 7 and item bits 6 to 0. For example, set 1,
    // chunk 2, item 3 gives 268435456 + 256 + 3 = 268435715. A set of 8 or more shifts into the
    // int sign bit, and the uint cast keeps the bit pattern.
    return (uint)((setIndex << (ChunkBits + ItemBits)) | (chunkIndex << ItemBits) | itemIndex);
  }

  /// <summary>
  /// Two-field layout: the set takes the top 4 bits and the item the lower 28, so the item may
  /// reach 268435455.
  /// </summary>
  public static uint EncodeLocation(int setIndex, int itemIndex) {
    if (setIndex < 0 || setIndex >= (1 << SetBits)) throw new ArgumentOutOfRangeException(nameof(setIndex));
    if (itemIndex < 0 || itemIndex >= (1 << (32 - SetBits))) throw new ArgumentOutOfRangeException(nameof(itemIndex));

    return (uint)((setIndex << (32 - SetBits)) | itemIndex);
  }

  /// <summary>
  /// The set sits in the top four bits in both layouts, so this works on either encoding.
  /// </summary>
  public static int GetSetIndex(uint location) { return (int)(location >> (32 - SetBits)); }

  /// <summary>
  /// Reverses the three-field layout; 268435715 yields set 1, chunk 2, item 3. A value from the
  /// two-field encoder must go through the other overload, or its item bits get split into chunk
  /// and item.
  /// </summary>
  public static int DecodeLocation(uint location, out int chunkIndex, out int itemIndex) {
    itemIndex = (int)(location & ((1 << ItemBits) - 1));
    chunkIndex = (int)((location >> ItemBits) & ((1 << ChunkBits) - 1));
    return (int)(location >> (ChunkBits + ItemBits));
  }

  public static int DecodeLocation(uint location, out int itemIndex) {
    itemIndex = (int)(location & ((1 << (32 - SetBits)) - 1));
    return (int)(location >> (32 - SetBits));
  }

  protected internal abstract bool GetItemIdentity(uint location, ref LatestAccessor.Identity identity);

  /// <summary>
  /// The three widths add up to 32 and fill a uint: up to 16 sets, 2,097,152 chunks and 128 items
  /// per chunk.
  /// </summary>
  public const int SetBits = 4;
  public const int ChunkBits = 21;
  public const int ItemBits = 7;

  public abstract class Builder : RepositoryItemBuilder, IItemContainerBuilder {

    protected Builder(string name) : base(name) { }

    protected Builder(RepositoryItem origin) : base(origin) { }

    /// <summary>
    /// The interface call is routed to the protected abstract overload, so subclasses implement
    /// only that one.
    /// </summary>
    Task IItemContainerBuilder.UpdateAsync(UniqueId prevId, RepositoryItemBuilder updatedItem, ExceptionHandler exceptionHandler, CancellationToken cancellationToken) =>
      UpdateAsync(prevId, updatedItem, exceptionHandler, cancellationToken);

    protected abstract Task UpdateAsync(UniqueId prevId, RepositoryItemBuilder updatedItem, ExceptionHandler exceptionHandler, CancellationToken cancellationToken);

  }

  /// <summary>
  /// Two relations are equal when both their index and Class match, whether or not they are the
  /// same instance.
  /// </summary>
  public abstract class Relation : IEquatable<Relation> {
    
    protected abstract long Class { get; }
    
    /// <summary>
    /// -1 means not yet numbered; Int32.MaxValue is held while Initialize runs during the first
    /// numbering.
    /// </summary>
    int index = -1;

    protected abstract void Initialize();

    public int Index => index;

    internal int GetIndex(ImmutableArray<Relation> allRelations) {
      if (index < 0) throw new InvalidOperationException($"Relation {GetType().FullName} has not been numbered.");
      if (index >= allRelations.Length || allRelations[index] != this) throw new InvalidOperationException($"Relation {GetType().FullName} does not belong to the container.");
      return index;
    }

    /// <summary>
    /// Spins until the relation carries the requested index. It returns the same object when it is
    /// already numbered so or was unnumbered, and a copy when it holds another index.
    /// </summary>
    internal static T SetIndex<T>(T relation, int value) where T : Relation {
      while (true) {
        var initialValue = Volatile.Read(ref relation.index);

        if (initialValue == value) return relation;

        // Only the thread that swaps -1 for the MaxValue marker runs Initialize, and it publishes
        // the index afterwards; other threads that see the marker loop until then.
        if (initialValue == -1 && Interlocked.CompareExchange(ref relation.index, Int32.MaxValue, -1) == -1) {
          relation.Initialize();
          Volatile.Write(ref relation.index, value);
          return relation;
        }

        if (initialValue != Int32.MaxValue && initialValue != -1) { Volatile.Read(ref relation.index);
          // The original keeps its index, and a member-wise copy is initialized and renumbered
          // instead, so one relation object can serve different positions or containers.
          relation = Unsafe.As<T>(relation.MemberwiseClone());
          relation.Initialize();
          relation.index = value;
          return relation;
        }
      }
    }

    public bool Equals(Relation other) {
      if ((object)other == null) return false;
      if ((object)this == (object)other) return true;
      return index == other.index && Class == other.Class;
    }

    public override bool Equals(object obj) {
      if (obj == null) return false;
      if ((object)this == obj) return true;
      return (obj is Relation other) && Equals(other);
    }

    /// <summary>
    /// Mixes the index with both 32-bit halves of Class and throws on an unnumbered relation, so
    /// only numbered relations can serve as keys in hashed collections.
    /// </summary>
    public override int GetHashCode() {
      var @class = Class;
      var index = this.index;
      if (index < 0) throw new InvalidOperationException($"Relation {GetType().FullName} has not been numbered.");
      return Hasher.SimpleCombine(index, Hasher.SimpleCombine((int)@class, (int)(@class >> 32)));
    }

    public static bool operator ==(Relation left, Relation right) => object.Equals(left, right);

    public static bool operator !=(Relation left, Relation right) => !object.Equals(left, right);
  }
}

/// <summary>
/// Proxy structure used to allow for contiguous memory block upon initialization of the TEntry[] array.
/// </summary>
public struct EntryProxy {
  /// <summary>
  /// The one-argument overload leaves the index at 0.
  /// </summary>
  public static EntryProxy<TEntry, TItem> Create<TEntry, TItem>(TEntry[] array, int index)
    where TEntry : IRefProxy<TItem> where TItem : class, IRepositoryItem
    => new EntryProxy<TEntry, TItem>(array) { Index = index };

  public static EntryProxy<TEntry, TItem> Create<TEntry, TItem>(TEntry[] array)
    where TEntry : IRefProxy<TItem> where TItem : class, IRepositoryItem
    => new EntryProxy<TEntry, TItem>(array);
}

/// <summary>
/// Proxy structure used to allow for contiguous memory block upon initialization of the TEntry[] array.
/// </summary>
public struct EntryProxy<TEntry, TItem> : IRefProxy<TItem>, IEntryProxy<TEntry>
  where TEntry : IRefProxy<TItem> where TItem : class, IRepositoryItem {
  private TEntry[] array;
  private int index;

  internal EntryProxy(TEntry[] array) {
    this.index = 0;
    this.array = array;
  }

  /// <summary>
  /// Write-only here; Create and callers use it to move the proxy between slots of the same array.
  /// </summary>
  public int Index { set => index = value; }

  /// <summary>
  /// Location is the raw array index, widened to uint.
  /// </summary>
  public uint Location => (uint)index;

  /// <summary>
  /// The returned refs alias the array element, so writes through them change the stored entry
  /// itself.
  /// </summary>
  public ref ItemRef<TItem> GetTypedRef() {
    return ref array[index].GetTypedRef();
  }

  public ref ItemRef GetRef() {
    return ref array[index].GetRef();
  }

  public ref TEntry GetEntry() {
    return ref array[index];
  }
}

public struct EntryProxy<TEntry> : IRefProxy, IEntryProxy<TEntry>
where TEntry : IRefProxy {
  private TEntry[] array;
  private int index;

  internal EntryProxy(TEntry[] array) {
    this.index = 0;
    this.array = array;
  }

  public int Index { get => index; set => index = value; }

  public uint Location => (uint)index;

  public ref ItemRef GetRef() {
    return ref array[index].GetRef();
  }

  public ref TEntry GetEntry() {
    return ref array[index];
  }
}

public static class EntryProxyExt {

  /// <summary>
  /// Brings the referenced item up to requiredState: a pending load takes priority over a pending
  /// fix, since only one of the two runs.
  /// </summary>
  public static void Prepare<TProxy>(this TProxy proxy, RefState requiredState, Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
    where TProxy : class, IRefProxy {
    ref var itemRef = ref proxy.GetRef();
    if ((itemRef.Pending(requiredState) & RefState.Loaded) != 0)
      itemRef.Load(repo, host, exceptionHandler, cancellationToken);
    else if ((itemRef.Pending(requiredState) & RefState.Fixed) != 0)
      itemRef.Fix(repo, exceptionHandler);
    // Pending is read again after the load or fix because those change the reference's state, so
    // completion runs only if it is still needed.
    if ((itemRef.Pending(requiredState) & RefState.Completed) != 0)
      itemRef.Complete();
    // A reference still unfixed here triggers the debugger hook named BreakOnUnfixedRef.
    if (!itemRef.IsFixed)
      DebuggerExt.BreakOrWaitAttach("BreakOnUnfixedRef");
  }

  /// <summary>
  /// Same steps as Prepare, but proxy.GetRef() is called again for every step, because a ref cannot
  /// be held across an await.
  /// </summary>
  public static async Task PrepareAsync<TProxy>(this TProxy proxy, RefState requiredState, Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
    where TProxy : IRefProxy {
    if ((proxy.GetRef().Pending(requiredState) & RefState.Loaded) != 0)
      await proxy.GetRef().LoadAsync(proxy, repo, host, exceptionHandler, cancellationToken).ConfigureAwait(continueOnCapturedContext: true);
    else if ((proxy.GetRef().Pending(requiredState) & RefState.Fixed) != 0)
      proxy.GetRef().Fix(repo, exceptionHandler);
    if ((proxy.GetRef().Pending(requiredState) & RefState.Completed) != 0)
      await proxy.GetRef().CompleteAsync().ConfigureAwait(continueOnCapturedContext: true);
    if (!proxy.GetRef().IsFixed)
      DebuggerExt.BreakOrWaitAttach("BreakOnUnfixedRef");
  }

  /// <summary>
  /// Same load-or-fix-then-complete order as the proxy form, without the unfixed-reference debugger
  /// hook.
  /// </summary>
  public static void Prepare(this ref ItemRef itemRef, RefState requiredState, Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken) {
    if ((itemRef.Pending(requiredState) & RefState.Loaded) != 0)
      itemRef.Load(repo, host, exceptionHandler, cancellationToken);
    else if ((itemRef.Pending(requiredState) & RefState.Fixed) != 0)
      itemRef.Fix(repo, exceptionHandler);
    if ((itemRef.Pending(requiredState) & RefState.Completed) != 0)
      itemRef.Complete();
  }

  public static void Prepare<TItem>(this ref ItemRef<TItem> itemRef, RefState requiredState, Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
    where TItem : class, IRepositoryItem {
    if ((itemRef.Pending(requiredState) & RefState.Loaded) != 0)
      itemRef.Load(repo, host, exceptionHandler, cancellationToken);
    else if ((itemRef.Pending(requiredState) & RefState.Fixed) != 0)
      itemRef.Fix(repo, exceptionHandler);
    if ((itemRef.Pending(requiredState) & RefState.Completed) != 0)
      itemRef.Complete();
  }
}
