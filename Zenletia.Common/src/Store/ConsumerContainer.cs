/*
 * Holds the items of a container either while a background producer is still creating them or
 * after production has finished, and serves filtered, counted and serialized views over both
 * states. The content field first holds a Producer and is swapped for an immutable Content built
 * from the producer's sets once production ends, so the public query methods just forward to
 * whichever object is current. The producer stores items into per-relation Sets of fixed-size
 * chunks. MultisetEnumerator instances walk those chunks round-robin while new items arrive,
 * blocking or awaiting when nothing new has been stored. A completion lock counts live accessors
 * and enumerators so that production finishes only after they have been released.
 */
using System.Diagnostics;
using Zenletia.Common.Serialization;
using Zenletia.Common.Tools;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using Miberia.Common.Collections;
using System.Threading;

namespace Zenletia.Common.Store
{
    public abstract partial class ConsumerContainer : ContainerItem, IRepositoryAwareObject
    {
        #region Content management

        /// <summary>
        /// Finished form of the container's items, holding one stored array per relation. Its
        /// FilterItems pair walks each requested relation's array through that relation's filter,
        /// sharing one EnumDto.Obj across all relations.
        /// </summary>
        public abstract class Content : IProducerContent
        {
            /// <summary>
            /// Repository handed to filtering through the dto; it can be replaced later through the
            /// Repository property.
            /// </summary>
            private Repository repo;

            protected Content() { }

            protected Content(Repository repo)
            {
                this.repo = repo;
            }

            #region IProducerContent Members

            /// <summary>
            /// A finished Content never reports a producer, which is what makes the container's
            /// IsComplete true.
            /// </summary>
            Producer IProducerContent.Producer => null;

            Content IProducerContent.Content => this;

            public Repository Repository { get => repo; set => repo = value; }

            /// <summary>
            /// Nothing is left to produce, so completion is immediate.
            /// </summary>
            public Task CompleteAsync() => Task.CompletedTask;

            /// <summary>
            /// Synchronous query over finished content; it yields one result each time a relation's
            /// filter accepts an item.
            /// </summary>
            IEnumerable<TResult> IProducerContent.FilterItems<TFilterEntry, TRelations, TResult>(ConsumerContainer container, LoaderHost host,
                RefState state, TRelations relations, MoveNext<TRelations> moveNext, ItemFilter filter1, ItemFilter<TFilterEntry> filter2, 
                ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
            {
                // One heap-held dto is shared by every relation visited, so the filters and the
                // host are written once, and only relationItems and result change per relation and
                // per match.
                var dto = new EnumDto<TFilterEntry, TResult>.Obj();
                ref var data = ref dto.Values;

                data.repo = repo;
                data.filterData.exceptionHandler = exceptionHandler;
                data.filterData.cancellationToken = cancellationToken;
                data.filterData.filter1 = filter1;
                data.filterData.filter2 = filter2;
                data.state = state;
                // The using scope disposes whatever LoaderHost.Pin returns once the enumeration
                // ends or is abandoned, and the pinned host is written straight into the dto.
                using (LoaderHost.Pin(host, GetChildrenHost(host), out dto.Values.host))
                {
                    var next = 0;
                    while (moveNext(relations, out var relation, ref next, out var _))
                    {
                        // GetIndex is taken against the container's full relation list, so the
                        // stored array chosen is the one whose position matches that relation.
                        dto.Values.relationItems = GetSetItems(relation.GetIndex(container.allRelations));
                        // The values yielded by the relation only signal a match; the matched
                        // value itself is read from dto.Values.result, which the relation's filter
                        // writes.
                        foreach (var _ in relation.FilterItems<TFilterEntry, TResult>(dto))
                            yield return dto.Values.result;
                    }
                }
            }

            /// <summary>
            /// Asynchronous twin of FilterItems with the same setup. The cancellation token is
            /// bound to the enumerator through EnumeratorCancellation and also copied into the
            /// filter data.
            /// </summary>
            async IAsyncEnumerable<TResult> IProducerContent.FilterItemsAsync<TFilterEntry, TRelations, TResult>(
                ConsumerContainer container, LoaderHost host,
                RefState state, TRelations relations, MoveNext<TRelations> moveNext, ItemFilter filter1, ItemFilter<TFilterEntry> filter2, 
                ExceptionHandler exceptionHandler, [EnumeratorCancellation] CancellationToken cancellationToken)
            {
                var dto = new EnumDto<TFilterEntry, TResult>.Obj();
                ref var data = ref dto.Values;

                data.repo = repo;
                data.filterData.exceptionHandler = exceptionHandler;
                data.filterData.cancellationToken = cancellationToken;
                data.filterData.filter1 = filter1;
                data.filterData.filter2 = filter2;
                data.state = state;
                using (LoaderHost.Pin(host, GetChildrenHost(host), out dto.Values.host))
                {
                    for (int next = 0; moveNext(relations, out var relation, ref next, out var _);)
                    {
                        dto.Values.relationItems = GetSetItems(relation.GetIndex(container.allRelations));
                        await foreach (var _ in relation.FilterItemsAsync<TFilterEntry, TResult>(dto).ConfigureAwait(false))
                        {
                            // When a yielded reference still carries an accessor whose type is
                            // named Accessor, DebuggerExt.BreakOrWaitAttach is invoked with the
                            // key BreakOnUnloadedAccessor before the value is passed on.
                            if (dto.Values.result is IItemRef itemRef && itemRef.Accessor.GetType().Name == "Accessor")
                                DebuggerExt.BreakOrWaitAttach("BreakOnUnloadedAccessor");
                            yield return dto.Values.result;
                        }
                    }
                }
            }

            /// <summary>
            /// Returns the stored item array for the relation at the given index; the container's
            /// GetCount takes its length, and treats null as zero.
            /// </summary>
            protected internal abstract Array GetSetItems(int index);

            /// <summary>
            /// Lets a derived content choose the host its children are loaded with; the result is
            /// pinned together with the caller's host during filtering.
            /// </summary>
            protected abstract LoaderHost GetChildrenHost(LoaderHost host);

            public abstract void Serialize(SerializerContext ctx);

            public abstract void Deserialize(SerializerContext ctx);

            /// <summary>
            /// Flattens the chunk list of a set into one array of exactly count items. Example:
            /// with count 130 and chunks of 128 and 1 items, the first pass copies 128, the second
            /// copies Math.Min(1, 2) = 1 and, when the third slot is null, the loop stops with 129
            /// copied, which does not equal 130 and throws.
            /// </summary>
            protected static T[] ChunksToArray<T>(object[] chunks, int count)
            {
                // Every chunk is stored as object but is really a T[], so Unsafe.As reinterprets
                // the slot without a type check.
                ref var chunk = ref Unsafe.As<object, T[]>(ref chunks[0]);
                // When the first chunk already holds exactly count items it is returned as is,
                // with no copy.
                if (count == chunk.Length)
                    return chunk;
                var result = new T[count];
                int resIdx = 0, i = 0;
                do
                {
                    // Copying stops at count even if the last chunk has spare capacity, so unused
                    // slots of a 128-item chunk are never copied.
                    var len = Math.Min(chunk.Length, count - resIdx);
                    Array.Copy(chunk, 0, result, resIdx, len);
                    resIdx += len;
                    if (++i >= chunks.Length)
                        break;
                    chunk = ref Unsafe.As<object, T[]>(ref chunks[i]);
                } while (chunk != null);
                // Guards against the chunks holding fewer items than count, which happens when a
                // null slot or the end of the list is reached first.
                if (resIdx != count) throw new InvalidOperationException("Count mismatch in set chunks.");
                return result;
            }

            /// <summary>
            /// Writes a packed length followed by each reference in order; ReadRefs expects exactly
            /// this layout.
            /// </summary>
            protected static void WriteRefs<T>(ItemRef<T>[] parts, SerializerContext ctx) where T : class, IRepositoryItem
            {
                ctx.WritePacked((uint)parts.Length);
                for(var i = 0; i < parts.Length; i++)
                    parts[i].Serialize(ctx);
            }

            protected static ItemRef<T>[] ReadRefs<T>(SerializerContext ctx) where T : class, IRepositoryItem
            {
                // The packed length is cast to int, so the array size comes directly from the
                // stream.
                var count = (int)ctx.ReadPacked();
                var parts = new ItemRef<T>[count];
                for (var i = 0; i < count; i++)
                    parts[i].Deserialize(ctx);
                return parts;
            }
            #endregion
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Serializer for containers; it writes the base item and then the finished content, and
        /// reads them back in the same order.
        /// </summary>
        protected abstract class Serializer<T> : ContainerItem.Serializer<T> where T : ConsumerContainer
        {
            protected override void SerializeItem(T node, SerializerContext ctx)
            {
                // A container whose content is still a producer has no Content and cannot be
                // written.
                if (node.content.Content == null)
                    throw new InvalidOperationException($"{node.GetType().FullName} is not yet complete.");
                base.SerializeItem(node, ctx);
                node.content.Serialize(ctx);
            }

            protected override void DeserializeItem(T node, SerializerContext ctx)
            {
                base.DeserializeItem(node, ctx);
                // A freshly created node may have no content yet, so CreateEmptyContent supplies
                // one to read into; when that returns null the content read is skipped.
                if (node.content == null)
                    node.content = node.CreateEmptyContent();
                node.content?.Deserialize(ctx);
            }
        }

        #endregion

        #region Relation

        public abstract partial class Relation : ContainerItem.Relation
        {
            /// <summary>
            /// Key looked up in a host's values; a boxed true under this key makes ForceItems
            /// return true.
            /// </summary>
            public const long ForceItemsKey = 638815177599011920;

            /// <summary>
            /// Evaluated once per process by the static initializer; Initialize forces it through
            /// Toolkits.Eval so that the setup runs before any relation is used.
            /// </summary>
            private static readonly Nil init = Init();

            protected override void Initialize() => Toolkits.Eval(init);

            public ContainerItem.Relation Self => this;

            protected internal abstract IItemSourceStore GetSourceStore(Repository repo, LoaderHost host);

            protected internal abstract unsafe void Store(Producer producer, ref Producer.Set set, object chunk, int itemIndex, 
                string itemName, void* data, uint location);

            internal abstract bool Filter<TFilterEntry, TResult>(object chunk, int itemIndex, int enumIndex, Producer.MultisetEnumerator<TFilterEntry, TResult> mse);

            internal abstract Task<bool> FilterAsync<TFilterEntry, TResult>(object chunk, int itemIndex, int enumIndex,
                Producer.MultisetEnumerator<TFilterEntry, TResult> mse);

            internal abstract IEnumerable<bool> FilterItems<TFilterEntry, TResult>(EnumDto<TFilterEntry, TResult>.Obj dto);

            internal abstract IAsyncEnumerable<bool> FilterItemsAsync<TFilterEntry, TResult>(EnumDto<TFilterEntry, TResult>.Obj dto);

            protected internal abstract object CreateChunk(int chunkCapacity);

            internal abstract ref ItemRef GetItemRef(object[] chunks, uint location);

            /// <summary>
            /// Only a stored value that is a bool and true counts; a missing key or any other type
            /// gives false.
            /// </summary>
            internal bool ForceItems(LoaderHost host) => 
                host.GetValue(ForceItemsKey) is bool x && x;

            /// <summary>
            /// Static ref accessors for the name and reference of an Entry, letting callers reach
            /// the fields without copying the struct.
            /// </summary>
            internal static ref ItemRef GetEntryRef(ref Entry<ItemRef> entry) => ref entry.theRef;

            internal static ref ItemRef GetEntryRef(ref Entry<ItemRef> entry, ref object context) => ref entry.theRef;

            internal static string GetEntryName(ref Entry<ItemRef> entry) => entry.name;

            public abstract partial class Base<TEntry0, TItem0, TRef0>
                : Relation, IItemRelation<TItem0, TRef0>
                where TEntry0 : IRefProxy
                where TItem0 : class, IRepositoryItem
                where TRef0 : IItemRef
            {
                #region Cached accessors

                /// <summary>
                /// Runs the base setup and then fills getRef once, after the concrete type's static
                /// constructor has run, so its static state exists before the accessor is built.
                /// </summary>
                protected override unsafe void Initialize()
                {
                    base.Initialize();
                    if (getRef == default)
                    {
                        RuntimeHelpers.RunClassConstructor(GetType().TypeHandle);
                        getRef = Toolkits.RefAccessor<TEntry0, ItemRef>.Get();
                    }
                }

                #endregion

                #region Creation API

                /// <summary>
                /// Chunks are plain arrays of the relation's entry type; ChunksToArray and the
                /// casts below rely on that shape.
                /// </summary>
                protected internal sealed override object CreateChunk(int chunkCapacity) => new TEntry0[chunkCapacity];

                /// <summary>
                /// Untyped entry point used by Set.Store; it reinterprets the chunk as TEntry0[]
                /// without checking and forwards to the typed Store.
                /// </summary>
                protected internal sealed override unsafe void Store(Producer producer, ref Producer.Set set, object chunk, int itemIndex, 
                    string itemName, void* data, uint location) => 
                    Store(producer, ref set, Unsafe.As<TEntry0[]>(chunk), itemIndex, itemName, data, location);

                protected abstract unsafe void Store(Producer producer, ref Producer.Set set, TEntry0[] chunk, int itemIndex,
                    string itemName, void* data, uint location);

                /// <summary>
                /// Called by MultisetEnumerator for one item; the toolkit is obtained from the
                /// enumerator slot's third field, passed by reference.
                /// </summary>
                internal override bool Filter<TFilterEntry, TResult>(object chunk, int itemIndex, int enumIndex, Producer.MultisetEnumerator<TFilterEntry, TResult> mse) =>
                    Filter<TFilterEntry, TResult>((TEntry0[])chunk, itemIndex, mse,
                        Toolkits.Enums.GetToolkit<TEntry0, TFilterEntry, TResult>(ref mse.enums[enumIndex].Item3));

                internal override async Task<bool> FilterAsync<TFilterEntry, TResult>(object chunk, int itemIndex, int enumIndex,
                    Producer.MultisetEnumerator<TFilterEntry, TResult> mse) => await FilterAsync<TFilterEntry, TResult>((TEntry0[])chunk, itemIndex, mse,
                        Toolkits.Enums.GetToolkit<TEntry0, TFilterEntry, TResult>(ref mse.enums[enumIndex].Item3)).ConfigureAwait(false);
                
                /// <summary>
                /// Walks every item stored for this relation in the dto and yields true once per
                /// item the filter accepts. GetItems either returns a single chunk or a list of
                /// chunks; with a list the walk starts at its first entry and advances until the
                /// list ends.
                /// </summary>
                internal override IEnumerable<bool> FilterItems<TFilterEntry, TResult>(EnumDto<TFilterEntry, TResult>.Obj dto)
                {
                    var tkit = new Toolkits.Enums<TEntry0, TFilterEntry, TResult>();
                    // Nothing is yielded when the toolkit is not valid or GetItems returns false.
                    if (tkit.IsValid && tkit.GetItems(
                        (TEntry0[])dto.Values.relationItems, out var chunk,
                        out var chunkIndexes))
                    {
                        var chunkIdx = 0;
                        if (chunkIndexes != null) chunk = chunkIndexes[chunkIdx];
                        do
                        {
                            // Every slot of the chunk array is visited up to its length, so the
                            // chunk's length decides how many items are tested.
                            for (int itemIndex = 0; itemIndex < chunk.Length; itemIndex++)
                                if(Filter<TFilterEntry, TResult>(chunk, itemIndex, dto, tkit))
                                    yield return true;
                            // A single-chunk result leaves the loop after one pass.
                            if (chunkIndexes == null || ++chunkIdx >= chunkIndexes.Length)
                                break;
                            chunk = chunkIndexes[chunkIdx];
                        } while (true);
                    }
                }

                /// <summary>
                /// Asynchronous twin of FilterItems; each item is tested by FilterAsync and awaited
                /// before the next one.
                /// </summary>
                internal override async IAsyncEnumerable<bool> FilterItemsAsync<TFilterEntry, TResult>(EnumDto<TFilterEntry, TResult>.Obj dto)
                {
                    var tkit = new Toolkits.Enums<TEntry0, TFilterEntry, TResult>();
                    if (tkit.IsValid && tkit.GetItems(
                        (TEntry0[])dto.Values.relationItems, out var chunk,
                        out var chunkIndexes))
                    {
                        var chunkIdx = 0;
                        if (chunkIndexes != null) chunk = chunkIndexes[chunkIdx];
                        do
                        {
                            for (int itemIndex = 0; itemIndex < chunk.Length; itemIndex++)
                                if(await FilterAsync<TFilterEntry, TResult>(chunk, itemIndex, dto, tkit).ConfigureAwait(false))
                                    yield return true;
                            if (chunkIndexes == null || ++chunkIdx >= chunkIndexes.Length)
                                break;
                            chunk = chunkIndexes[chunkIdx];
                        } while (true);
                    }
                }
                #endregion
            }

            /// <summary>
            /// Packs a <typeparamref name="TRef"/> reference and the item name.
            /// Useful for relations that do not have other information available.
            /// For them, <see cref="ItemRef"/> lazy evaluation should be sufficient.
            /// </summary>
            public struct Entry<TRef> : IRefProxy
                where TRef : IItemRef, IRefProxy
            {
                // name before reference for lazy eval users
                // (take into account for impact of cache locality)
                public string name;
                public TRef theRef;

                /// <summary>
                /// Entries carry no encoded location, so asking for one throws.
                /// </summary>
                uint IRefProxy.Location => throw new NotSupportedException();

                /// <summary>
                /// Returns the ItemRef stored inside theRef by reference, so callers can update it
                /// in place inside the chunk.
                /// </summary>
                ref ItemRef IRefProxy.GetRef() => ref theRef.GetRef();
            }

            /// <summary>
            /// Relation with no source store whose entries keep the item name and a reference
            /// resolved later through a Producer.Accessor.
            /// </summary>
            public class Default : Base<Entry<ItemRef>, IRepositoryItem, ItemRef>,
                IEquatable<Default>
            {
                /// <summary>
                /// Shared instance; Equals treats only this object as equal.
                /// </summary>
                public static readonly Default Instance = new Default();

                protected override long Class => 638831796196061360;

                /// <summary>
                /// Default has no source store, so Accessor loads pass a null store to the
                /// repository.
                /// </summary>
                protected internal override IItemSourceStore GetSourceStore(Repository repo, LoaderHost host) => null;

                /// <summary>
                /// Fills the chunk slot in place. Creating the Accessor pins the producer's
                /// completion lock, which stays pinned until that accessor is released after a
                /// load.
                /// </summary>
                protected override unsafe void Store(Producer producer, ref Producer.Set set, Entry<ItemRef>[] chunk, int itemIndex,
                    string itemName, void* data, uint location)
                {
                    ref var entry = ref chunk[itemIndex];
                    entry.name = itemName;
                    // The name is kept in the entry as well as in the accessor, so it can still be
                    // read after the accessor drops its own copy.
                    entry.theRef = new ItemRef(new Producer.Accessor(producer, itemName, location));
                }

                /// <summary>
                /// Establishes <see cref="Relation"/> equality.
                /// </summary>
                public bool Equals(Default other) => other == Instance;

                /// <summary>
                /// Any Default compares through Equals(Default), which is true only when the other
                /// object is Instance.
                /// </summary>
                public sealed override bool Equals(object obj) => obj is Default  x && Equals(x);
            }
        }

        #endregion

        #region Group enumeration

        /// <summary>
        /// Filter settings carried through an enumeration in EnumDto; filter1 is used for plain
        /// item queries and filter2 for typed related-item queries, and callers set one of them and
        /// pass null for the other.
        /// </summary>
        public struct FilterData<TFilterEntry>
        {
            public ExceptionHandler exceptionHandler;

            public CancellationToken cancellationToken;

            /// <summary>
            /// Applies to items.
            /// </summary>
            public ItemFilter filter1;

            /// <summary>
            /// Applies to relations.
            /// </summary>
            public ItemFilter<TFilterEntry> filter2;

            /// <summary>
            /// Untyped slot available to filters; nothing shown here reads or writes it.
            /// </summary>
            public object filterData;
        }

        /// <summary>
        /// Requirement to translate container enumerator to relation enumerators.
        /// Often these types are structs, with no boxing.
        /// </summary>
        public delegate bool MoveNext<in T>(T relations, out Relation relation, ref int next, out int count);

        /// <summary>
        /// State shared between a content or producer query and the relation filters: inputs go in
        /// before enumeration, and each accepted item is written to result.
        /// </summary>
        public struct EnumDto<TFilterEntry, TResult>
        {
            public Repository repo;

            public LoaderHost host;

            public FilterData<TFilterEntry> filterData;

            /// <summary>
            /// The stored item array of the relation being enumerated; Base.FilterItems casts it to
            /// TEntry0[].
            /// </summary>
            public Array relationItems;

            /// <summary>
            /// Written by a filter when it accepts an item and read by the caller right after each
            /// match.
            /// </summary>
            public TResult result;

            public RefState state;

            internal interface IObj
            {
                ref EnumDto<TFilterEntry, TResult> Values { get; }
            }

            /// <summary>
            /// Heap holder whose Values property returns the struct by reference, so iterator
            /// methods and filters all read and write the same copy.
            /// </summary>
            internal class Obj : IObj
            {
                private EnumDto<TFilterEntry, TResult> values;

                public ref EnumDto<TFilterEntry, TResult> Values => ref values;
            }
        }

        #endregion

        #region Producer

        // ConsumerContainer does not restrict the way a Producer is accessed,
        // only that for faster access (cached getters), the Producer
        // might enforce an "only one at a time access policy."
        public abstract partial class Producer : ICompletionLock, IProducerContent
        {
            /// <summary>
            /// Reusable awaitable source for async waits on the producer.
            /// RunContinuationsAsynchronously keeps SetResult, which is called while the producer
            /// holds its lock, from running awaiting code inline under that lock.
            /// </summary>
            class WaiterVts : IValueTaskSource<bool>
            {
                public WaiterVts() => core.RunContinuationsAsynchronously = true;

                /// <summary>
                /// Each Reset advances the version, so a ValueTask built with an older version is
                /// not confused with the current wait.
                /// </summary>
                public short Version => core.Version;

                public void Reset() => core.Reset();

                public void SetResult() => core.SetResult(true);

                public ValueTaskSourceStatus GetStatus(short token) => core.GetStatus(token);

                public void OnCompleted(Action<object> continuation, object state, 
                    short token, ValueTaskSourceOnCompletedFlags flags) => 
                    core.OnCompleted(continuation, state, token, flags);

                public bool GetResult(short token) => core.GetResult(token);

                ManualResetValueTaskSourceCore<bool> core;
            }

            /// <summary>
            /// Enumerates items of several relations while the producer may still be storing them,
            /// rotating through one slot per relation. Each slot tracks its place in the set's
            /// chunks; when a pass finds nothing new it waits on the producer.
            /// </summary>
            public class MultisetEnumerator<TFilterEntry, TResult> : 
                Producer.IChunkDataConsumer, EnumDto<TFilterEntry, TResult>.IObj
            {
                private readonly Producer owner;
                /// <summary>
                /// Per-enumerator monitor object, created on the first synchronous wait and
                /// registered with the producer so that PulseGlobalEnums can wake it.
                /// </summary>
                private object lck;
                /// <summary>
                /// enumIndex is the slot being visited, traversedCount counts items examined, and
                /// completedSets counts slots marked finished by MoveNextAsync.
                /// </summary>
                private int enumIndex, traversedCount, completedSets;
                private Producer.WaiterVts waiter;

                // avoid any indirection when accessing 'itemIndex' property
                // notice it can be changed directly from the enumeration function
                // depending on the result of the filter, what invalidates any struct copy
                private int currIdx;

                /// <summary>
                /// One entry per relation: its chunk cursor, the index of its set in the producer,
                /// and the toolkit used by the relation's Filter.
                /// </summary>
                internal (Producer.Set.ChunkData cd, int setIdx, Toolkits.Enums tkit)[] enums;
                private EnumDto<TFilterEntry, TResult> dto;

                internal MultisetEnumerator(Producer owner)
                {
                    this.owner = owner;
                    // -1 means no current item until MoveNext succeeds; it is set back to -1 when
                    // enumeration ends.
                    currIdx = -1;
                }

                /// <summary>
                /// Builds one slot per relation yielded by moveNext. It relies on moveNext having
                /// advanced next past the relation it returned, so next - 1 is that relation's
                /// slot. A non-negative count from the first call sizes the array up front, while a
                /// negative count grows a list instead.
                /// </summary>
                internal void Init<T>(T relations, MoveNext<T> moveNext)
                {
                    var next = 0;
                    // When moveNext yields nothing, enums stays null and both MoveNext methods
                    // return false at once.
                    if (!moveNext(relations, out var relation, ref next, out var count)) return;

                    // static
                    if (count >= 0)
                    {
                        enums = new (Producer.Set.ChunkData, int, Toolkits.Enums)[count];
                        do
                        {
                            var rel = next - 1;
                            ref var z = ref enums[rel];
                            z.setIdx = relation.GetIndex(owner.owner.Relations);
                            // Starting at -1 lets the first MoveNext on the chunk data advance to
                            // item 0.
                            z.cd.itemIndex = -1;
                            z.cd.relation = relation;
                        } while (moveNext(relations, out relation, ref next, out var _));
                    }
                    else
                    {
                        // dynamic
                        var items = new ArrayList<(Producer.Set.ChunkData, int, Toolkits.Enums)>();
                        do
                        {
                            // Add appends a default slot first so GetRef can fill it in place at
                            // index next - 1.
                            var rel = next - 1;
                            items.Add(default);
                            ref var z = ref items.GetRef(rel);
                            z.Item2 = relation.GetIndex(owner.owner.Relations);
                            z.Item1.itemIndex = -1;
                            z.Item1.relation = relation;
                        } while (moveNext(relations, out relation, ref next, out var _));
                        enums = items.MoveToArray();
                    }
                }

                /// <summary>
                /// Synchronous step: tries each slot in turn, starting where the last call stopped,
                /// and returns true when a relation's filter accepts an item. After a full cycle
                /// with no match it blocks in WaitForItems and returns false only once the producer
                /// is complete and nothing new was stored.
                /// </summary>
                public bool MoveNext()
                {
                    // The cycle is measured from where this call started, so a match ends the call
                    // with the next call resuming at the same slot.
                    var startIdx = enumIndex;
                    if (enums == null)
                        return false;
                    var storedCount = 0;
                    do
                    {
                        // The producer's count of stored items is read as each cycle starts, so a
                        // cycle that finds nothing waits only while nothing at all has been stored
                        // since, whether or not every relation is enumerated.
                        if (enumIndex == startIdx)
                            storedCount = Volatile.Read(ref owner.globalCount);
                        ref var s = ref enums[enumIndex];
                        // Either a next item exists in the current chunk, or GetNextChunk moves
                        // this set forward. A rejected item stays consumed.
                        if (MoveNext(ref s.cd) == DataRangeStatus.Ok ||
                            owner.sets[s.setIdx].GetNextChunk(ref s.cd) && MoveNext(ref s.cd) == DataRangeStatus.Ok)
                        {
                            // The current item index is copied to a field before filtering,
                            // because the filter reaches it through this enumerator rather than
                            // through the slot.
                            currIdx = s.cd.itemIndex;
                            ++traversedCount;
                            ref var scd = ref s.cd;
                            if (scd.relation.Filter(scd.chunk, currIdx, enumIndex, this))
                                return true;
                        }
                        // Wraps around so every relation gets a turn before the wait is
                        // considered.
                        if (++enumIndex == enums.Length)
                            enumIndex = 0;

                    } while (enumIndex != startIdx || owner.WaitForItems(storedCount, ref lck));

                    // No current item once enumeration has ended.
                    currIdx = -1;

                    return false;
                }

                /// <summary>
                /// Asynchronous step that drains a slot until it is empty, then rotates to the next
                /// slot. It ends when cancellation has been requested on the producer's token, when
                /// every slot has been marked finished, or when WaitForItemsAsync reports that the
                /// producer completed with nothing new. WaitForItemsAsync is passed traversedCount
                /// as the count it compares against the producer's globalCount.
                /// </summary>
                public async Task<bool> MoveNextAsync()
                {
                    if (enums == null)
                        return false;
                    bool complete;
                    int traversedCountAtLoopStart;
                    do
                    {
                        while (true)
                        {
                            // Recorded before each attempt, so after the inner loop exits it holds
                            // the count seen at the last attempt.
                            traversedCountAtLoopStart = traversedCount;
                            var s = MoveNext(ref enums[enumIndex].cd);
                            switch (s)
                            {
                                case DataRangeStatus.Ok:
                                    ++traversedCount;
                                    if ((await FilterItemAsync().ConfigureAwait(false)))
                                        return true;
                                    continue;
                                // The producer's completion flag is read before GetNextChunk, so a
                                // set marked finished here had already been complete before its
                                // last chunk check.
                                case DataRangeStatus.Reset:
                                    var ownerComplete = owner.isComplete;
                                    ref var set = ref enums[enumIndex];
                                    if (owner.sets[set.setIdx].GetNextChunk(ref set.cd))
                                        continue;
                                    if(ownerComplete) // something could have being left out
                                    {
                                        // Setting count to -1 makes later MoveNext calls on this
                                        // slot return Complete, and the set is counted only once.
                                        set.cd.count = -1;
                                        ++completedSets;
                                    }
                                    break;
                            }
                            break;
                        }

                        if (++enumIndex == enums.Length)
                            enumIndex = 0;

                        // Cancellation uses the producer's token, not the caller's.
                        complete = owner.cancellationToken.IsCancellationRequested ||
                            completedSets == enums.Length;
                    } while(!complete &&
                        (traversedCountAtLoopStart != traversedCount || 
                            await owner.WaitForItemsAsync(traversedCount, ref waiter).ConfigureAwait(false)));

                    return false;
                }

                /// <summary>
                /// Filters the item under the current slot's cursor through that slot's relation.
                /// </summary>
                private Task<bool> FilterItemAsync()
                {
                    ref var chunk = ref enums[enumIndex].cd;
                    return chunk.relation.FilterAsync(chunk.chunk,
                                chunk.itemIndex, enumIndex, this);
                }

                /// <summary>
                /// Gives relations access to each slot's chunk cursor by relation position.
                /// </summary>
                ref Producer.Set.ChunkData Producer.IChunkDataConsumer.GetChunk(int index) => ref enums[index].Item1;

                ref EnumDto<TFilterEntry, TResult> EnumDto<TFilterEntry, TResult>.IObj.Values => ref dto;

                /// <summary>
                /// Advances the cursor by one. Example: with count 3 and itemIndex 1, ++ gives 2,
                /// which is less than 3, so Ok; with itemIndex 2, ++ gives 3, which is not less, so
                /// the index goes back to 2 and Reset is returned, letting the caller fetch the
                /// next chunk.
                /// </summary>
                internal static DataRangeStatus MoveNext(ref Producer.Set.ChunkData scd)
                {
                    // A null chunk is treated like running past the end.
                    if(++scd.itemIndex < scd.count && scd.chunk != null)
                        return DataRangeStatus.Ok;
                    // Undoing the increment keeps the cursor on the last item, so a later retry
                    // re-tests the same next position.
                    --scd.itemIndex;
                    // A negative count marks a finished set; anything else means more items may
                    // still arrive.
                    return scd.count < 0 ? DataRangeStatus.Complete : DataRangeStatus.Reset;
                }
            }

            #region Accessor

            /// <summary>
            /// Accessor left in item references created during production. It loads the item's
            /// version from the repository by name, then drops the name and releases its pin on the
            /// producer's completion lock.
            /// </summary>
            public class Accessor : IItemAccessor
            {
                private readonly Producer owner;
                private string itemName;
                private uint location;

                public Accessor(Producer owner, string itemName, uint location)
                {
                    this.owner = owner;
                    this.itemName = itemName ?? throw new ArgumentNullException(nameof(itemName));
                    this.location = location;
                    // Each accessor pins the completion lock; the pin is dropped through the
                    // release delegate when the accessor is loaded.
                    owner.PinCompletionLock();
                }

                internal uint Location { set => location = value; }

                UniqueId IItemAccessor.Id => default;

                string IItemAccessor.Name => itemName;

                /// <summary>
                /// Once the name has been cleared by a load, the reference reports Fixed.
                /// </summary>
                RefState IItemAccessor.State => itemName == null ? RefState.Fixed : RefState.Any;

                RefState IItemAccessor.Pending(RefState requiredState) => RefState.Loaded | RefState.Completed;

                ItemKey.Token IItemAccessor.Key => default;

                /// <summary>
                /// Holds no timestamp, so it reports tick zero in UTC.
                /// </summary>
                DateTime IItemAccessor.LastWriteTimeUtc => new DateTime(0, DateTimeKind.Utc);

                T IItemAccessor.GetCachedItem<T>() => default;

                /// <summary>
                /// Synchronous load. The set index decoded from the location picks the source
                /// store; the resolved version is written into the caller's ItemRef, and only if
                /// not cancelled is the accessor released and its name cleared.
                /// </summary>
                void IItemAccessor.Load(ref ItemRef itemRef, Repository repo, LoaderHost host, ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
                {
                    if (itemName != null)
                    {
                        // Falls back to the producer's host when the caller supplies none.
                        if (host == null)
                            host = owner.host;
                        var version = repo.GetItemVersion(itemName, 0, host,
                            owner.sets[DecodeLocation(location, out var _, out var _)].SourceStore, exceptionHandler);
                        ItemRef.WriteAccessor(ref itemRef, version);
                        if (!cancellationToken.IsCancellationRequested)
                        {
                            // A null version releases with the default key.
                            var key = version?.Key ?? default;
                            try
                            {
                                // The release delegate both drops the completion lock pin and
                                // stores the key; cancellation is swallowed, and other errors go
                                // to the handler.
                                Release(key, owner.release);
                            }
                            catch (OperationCanceledException) { }
                            catch (Exception ex)
                            {
                                exceptionHandler?.Invoke(this, ex);
                            }
                            // Cleared again after Release, which normally has already cleared it
                            // through its compare-exchange.
                            Volatile.Write(ref itemName, null);
                        }
                    }
                }

                /// <summary>
                /// Asynchronous load; the proxy is copied into a local so the inner async method
                /// can use it, since an in parameter cannot be captured.
                /// </summary>
                Task IItemAccessor.LoadAsync<TLocator>(in TLocator refProxy, Repository repo, LoaderHost host,
                    ExceptionHandler exceptionHandler, CancellationToken cancellationToken
                    )
                {
                    var proxy = refProxy;
                    return LoadCoreAsync();

                    async Task LoadCoreAsync()
                    {
                        if (itemName != null)
                        {
                            if (host == null)
                                host = owner.host;
                            // Same steps as Load, except that the release and the name clearing
                            // are not skipped on cancellation.
                            var version = await repo.GetItemVersionAsync(itemName, 0, host, 
                                owner.sets[DecodeLocation(location, out var _, out var _)].SourceStore, exceptionHandler).ConfigureAwait(false);
                            ItemRef.WriteAccessor(ref proxy.GetRef(), version);
                            var key = version?.Key ?? default;
                            try
                            {
                                Release(key, owner.release);
                            }
                            catch (OperationCanceledException) { }
                            catch (Exception ex)
                            {
                                exceptionHandler?.Invoke(this, ex);
                            }
                            Volatile.Write(ref itemName, null);
                        }
                    }
                }

                /// <summary>
                /// Valid only after a load has cleared the name; it then completes the stored
                /// reference at this location through its set.
                /// </summary>
                void IItemAccessor.FixItemVersion(ref ItemRef itemRef, Repository repo, ExceptionHandler exceptionHandler)
                {
                    if (itemName == null)
                        owner.sets[GetSetIndex(location)].CompleteItem(location);
                    else
                        throw new NotSupportedException();
                }

                Task IItemAccessor.FixItemVersionAsync<TProxy>(TProxy refProxy, Repository repo, ExceptionHandler exceptionHandler)
                {
                    if (itemName != null)
                        throw new NotSupportedException();
                    return owner.sets[GetSetIndex(location)].CompleteItemAsync(location);
                }

                void IItemAccessor.Complete()
                {
                    if (itemName == null)
                        owner.sets[GetSetIndex(location)].CompleteItem(location);
                    else
                        throw new NotSupportedException();
                }

                Task IItemAccessor.CompleteAsync()
                {
                    if (itemName != null)
                        throw new NotSupportedException();
                    return owner.sets[GetSetIndex(location)].CompleteItemAsync(location);
                }

                /// <summary>
                /// Item access through this accessor is not supported; callers must load first.
                /// </summary>
                T IItemAccessor.GetItem<T>(ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
                {
                    throw new NotSupportedException();
                }

                Task<T> IItemAccessor.GetItemAsync<T>(ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
                    => throw new NotSupportedException();

                /// <summary>
                /// The compare-exchange lets only one caller clear the name and invoke release, so
                /// a location is released at most once even with concurrent loads.
                /// </summary>
                private void Release(ItemKey.Token key, Action<ItemKey.Token, uint> release)
                {
                    var localName = itemName;
                    if (localName != null &&
                        Interlocked.CompareExchange(ref itemName, null, localName) == localName)
                        release(key, location);
                }
            }

            #endregion

            /// <summary>
            /// Locator that resolves an item's ItemRef from its relation, the set's chunks and a
            /// location, used to prepare items when production forces them.
            /// </summary>
            private struct Proxy : IRefProxy
            {
                private Relation relation;
                private object[] chunks;
                private uint location;

                public void Init(Relation relation, object[] chunks, uint location)
                {
                    this.relation = relation;
                    this.chunks = chunks;
                    this.location = location;
                }

                public uint Location => location;

                public ref ItemRef GetRef()
                {
                    return ref relation.GetItemRef(chunks, location);
                }
            }

            /// <summary>
            /// Scope for creating enumerators; the completion lock taken by GetEnumerators is
            /// released on Dispose.
            /// </summary>
            internal struct Enumerators : IDisposable
            {
                private readonly Producer owner;

                internal Enumerators(Producer owner) => this.owner = owner;

                /// <summary>
                /// Blocks until the producer has initialized its sets, then builds and fills an
                /// enumerator for the given relations.
                /// </summary>
                internal MultisetEnumerator<TFilterEntry, TResult> GetEnumerator<TFilterEntry, TRelations, TResult>(
                    TRelations relations, MoveNext<TRelations> moveNext)
                {
                    owner.WaitForInitCompletion(); // or else 'MultisetEnumerator.ctor' enums will be invalid
                    var result = new MultisetEnumerator<TFilterEntry, TResult>(owner);
                    result.Init(relations, moveNext);
                    return result; 
                }

                public void Dispose() => owner.ReleaseCompletionLock();
            }

            /// <summary>
            /// Container this producer fills; SetContent is called on it when production ends.
            /// </summary>
            protected ConsumerContainer owner;
            protected readonly string itemFile;
            protected readonly Encoding encoding;
            protected readonly ExceptionHandler exceptionHandler;
            protected readonly CancellationToken cancellationToken;

            /// <summary>
            /// One Set per relation of the owner, created lazily by compare-exchange so every
            /// caller locks and waits on the same array.
            /// </summary>
            private Set[] sets;
            /// <summary>
            /// Set once every set has been completed; read without the lock by MoveNextAsync.
            /// </summary>
            private volatile bool isComplete;
            private Task producerTask;
            private LoaderHost host;
            /// <summary>
            /// Semaphore created by the first acquirer and taken at once; it is released when
            /// lockCount returns to zero, which lets GetDeferredCompletionTask proceed.
            /// </summary>
            private SemaphoreSlim completionLock;
            /// <summary>
            /// Number of live enumerator scopes, deferred-completion tokens and unreleased
            /// accessors.
            /// </summary>
            private int lockCount;
            /// <summary>
            /// Monitors of enumerators blocked in WaitForItems; all are pulsed after each stored
            /// item and on completion.
            /// </summary>
            private List<object> globalEnumLocks;
            /// <summary>
            /// Async waiters to complete on the next pulse; the list is cleared after each pulse.
            /// </summary>
            private List<WaiterVts> pendingWaiters;
            /// <summary>
            /// Total items stored across all sets; enumerators compare it to the value they saw to
            /// decide whether to wait.
            /// </summary>
            protected int globalCount;
            /// <summary>
            /// Assigned when production starts; it releases one completion lock pin and then passes
            /// the key and location to StoreKey.
            /// </summary>
            private Action<ItemKey.Token, uint> release;

            protected readonly Repository repo;

            protected abstract void StoreKey(ItemKey.Token key, uint location);

            /// <summary>
            /// The item name is turned into a full path.
            /// </summary>
            protected Producer(string itemName, Encoding encoding, in LoadContext ctx)
            {
                itemFile = Path.GetFullPath(itemName);
                this.encoding = encoding;
                host = ctx.host;
                exceptionHandler = ctx.exceptionHandler;
                cancellationToken = ctx.cancellationToken;
                repo = ctx.repo;
            }

            #region IProducerContent Members

            Content IProducerContent.Content => null;

            Producer IProducerContent.Producer => this;

            /// <summary>
            /// The producer keeps its own repository; assignments are ignored.
            /// </summary>
            Repository IProducerContent.Repository { get => repo; set { } }

            public Set[] Sets => sets;

            /// <summary>
            /// Starts production once. The first caller initializes every set and launches
            /// ProduceAsync on a long-running thread; later callers get the same task.
            /// </summary>
            private Task ExecuteAsync()
            {
                if (producerTask == null)
                {
                    var relations = owner.Relations;
                    // The compare-exchange lets racing callers share one array so the lock below
                    // is taken on a single object.
                    if(sets == null)
                        Interlocked.CompareExchange(ref sets, new Set[relations.Length], null);
                    lock (sets)
                    {
                        try
                        {
                            // Checked again under the lock so only one caller initializes the sets
                            // and starts the task.
                            if (producerTask == null)
                            {
                                // host will be returned once the file is closed (no deferred completion)
                                host = GetProducedItemHost(host);
                                for (var i = 0; i < relations.Length; i++)
                                {
                                    // Each Set is a struct initialized in place inside the array.
                                    var relation = (Relation)relations[i];
                                    sets[i].Init(relation, repo, host);
                                }
                                InitializeTask();
                                // Unwrap returns a task for the whole async ProduceAsync rather
                                // than just its start.
                                producerTask = Task.Factory.StartNew(new Func<Task>(ProduceAsync), cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
                            }
                        }
                        catch (Exception)
                        {
                            producerTask = null;
                            throw;
                        }
                        finally
                        {
                            // Wakes WaitForInitCompletion callers whether or not startup
                            // succeeded; on failure producerTask is null and they throw.
                            Monitor.PulseAll(sets);
                        }
                    }
                }
                return producerTask;
            }

            /// <summary>
            /// Makes sure the sets exist and the producer task has started before an enumerator
            /// reads them, waiting on the sets monitor for the pulse sent by ExecuteAsync.
            /// </summary>
            private void WaitForInitCompletion()
            {
                if (sets == null)
                    Interlocked.CompareExchange(ref sets, new Set[owner.Relations.Length], null);
                if (producerTask == null)
                {
                    lock (sets)
                    {
                        if (producerTask == null)
                            Monitor.Wait(sets);
                    }
                    // A pulse with no task means startup failed.
                    if (producerTask == null)
                        throw new InvalidOperationException();
                }
            }

            protected virtual Task OnProductionCompleteAsync() => null;

            /// <summary>
            /// Production body: runs Produce, completes every set even on failure, optionally
            /// forces items to their completed state, waits for deferred completion, disposes the
            /// host and finally swaps the owner's content for a finished Content.
            /// </summary>
            private async Task ProduceAsync()
            {
                try
                {
                    // Assigned before Produce so that accessors created during production have a
                    // release delegate.
                    release =
                        (ItemKey.Token key, uint location) =>
                        {
                            ReleaseCompletionLock();
                            StoreKey(key, location);
                        };
                    // Errors from Produce go to the exception handler and do not stop the steps
                    // below.
                    Produce();
                }
                catch (Exception ex)
                {
                    exceptionHandler?.Invoke(this, ex);
                }
                finally
                {
                    // Marks sets complete and wakes waiting enumerators, so they stop waiting even
                    // when Produce fails.
                    CompleteSets();
                }

                // Forcing happens when the owner's override is true or when any set asked for it
                // in its host.
                var forceOverride = owner.ForceItemsOverride;
                var mustForce = false;
                if (!forceOverride)
                {
                    for (int i = 0; i < sets.Length; i++)
                        mustForce |= sets[i].ForceItems;
                }

                var completionTask = OnProductionCompleteAsync();
                if (completionTask != null)
                    await completionTask.ConfigureAwait(false);

                #region Version access

                try
                {
                    // Each location is forced in parallel; items whose reference is still pending
                    // Completed are prepared through a Proxy, and any failure for a single item is
                    // swallowed so the rest still run.
                    if (forceOverride || mustForce)
                    {
                        async ValueTask fix(uint location, CancellationToken ct)
                        {
                            var setIdx = DecodeLocation(location, out var itemIdx);
                            ref var set = ref sets[setIdx];
                            var chunks = set.Chunks;
                            var relation = set.SetRelation;
                            try
                            {
                                ref var itemRef = ref relation.GetItemRef(chunks, (uint)itemIdx);
                                if (itemRef.Pending(RefState.Completed) != 0)
                                {
                                    // unpack, extract itemName
                                    Proxy px = default;
                                    px.Init(relation, chunks, (uint)itemIdx);
                                    await px.PrepareAsync(RefState.Loaded | RefState.Completed, repo, host, exceptionHandler, cancellationToken).ConfigureAwait(false);
                                }
                            }
                            catch { }
                        }

                        // The locations cover every stored item of the sets selected by
                        // GetForcedLocations.
                        await Parallel.ForEachAsync(GetForcedLocations(sets, forceOverride), cancellationToken, fix).ConfigureAwait(false);
                    }

                    // enforce any pending accessor access until current through defer hints.
                    await GetDeferredCompletionTask().ConfigureAwait(false);
                }
                finally
                {
                    // The host taken in ExecuteAsync is disposed after forcing and deferred
                    // completion, whether or not they failed.
                    host?.Dispose();
                }

                #endregion

                // From here IsComplete is true and queries read the finished content instead of
                // this producer.
                owner.SetContent(CreateContainerContent(sets));
            }

            /// <summary>
            /// Starts production if needed, waits for it, and then awaits the optional extra
            /// completion task.
            /// </summary>
            public async Task CompleteAsync()
            {
                await ExecuteAsync().ConfigureAwait(false);
                var completionTask = GetCompletionTask();
                if (completionTask != null)
                    await completionTask.ConfigureAwait(false);
            }

            protected virtual Task GetCompletionTask() => null;

            /// <summary>
            /// Synchronous query over items still being produced, holding a completion lock pin for
            /// the whole enumeration through the Enumerators scope.
            /// </summary>
            IEnumerable<TResult> IProducerContent.FilterItems<TFilterEntry, TRelations, TResult>(
                ConsumerContainer container, LoaderHost host,
                RefState state, TRelations relations, MoveNext<TRelations> moveNext, ItemFilter filter1, ItemFilter<TFilterEntry> filter2, 
                ExceptionHandler exceptionHandler, CancellationToken cancellationToken)
            {
                using (var enums = GetEnumerators())
                {
                    var e = enums.GetEnumerator<TFilterEntry, TRelations, TResult>(relations, moveNext);
                    // The filters write results into this dto, so the caller's settings must be in
                    // place before the first MoveNext.
                    ref var data = ref ((EnumDto<TFilterEntry, TResult>.IObj)e).Values;

                    data.repo = repo;
                    data.filterData.filter1 = filter1;
                    data.filterData.filter2 = filter2;
                    data.filterData.exceptionHandler = exceptionHandler;
                    data.filterData.cancellationToken = cancellationToken;
                    data.state = state;
                    // GetProducedItemHost lets a derived producer choose the host for its items;
                    // the default returns the caller's host.
                    using (LoaderHost.Pin(host, GetProducedItemHost(host), out data.host))
                    {
                        while (e.MoveNext())
                            yield return ((EnumDto<TFilterEntry, TResult>.IObj)e).Values.result;
                    }
                }
            }

            /// <summary>
            /// Asynchronous twin of the producer FilterItems.
            /// </summary>
            async IAsyncEnumerable<TResult> IProducerContent.FilterItemsAsync<TFilterEntry, TRelations, TResult>(
                ConsumerContainer container, LoaderHost host,
                RefState state, TRelations relations, MoveNext<TRelations> moveNext, ItemFilter filter1, ItemFilter<TFilterEntry> filter2, 
                ExceptionHandler exceptionHandler, [EnumeratorCancellation] CancellationToken cancellationToken)
            {
                using (var enums = GetEnumerators())
                {
                    var e = enums.GetEnumerator<TFilterEntry, TRelations, TResult>(relations, moveNext);
                    ref var data = ref ((EnumDto<TFilterEntry, TResult>.IObj)e).Values;

                    data.repo = repo;
                    data.filterData.filter1 = filter1;
                    data.filterData.filter2 = filter2;
                    data.filterData.exceptionHandler = exceptionHandler;
                    data.filterData.cancellationToken = cancellationToken;
                    data.state = state;
                    using (LoaderHost.Pin(host, GetProducedItemHost(host), out data.host))
                    {
                        while (await e.MoveNextAsync().ConfigureAwait(false))
                        {
                            var result = ((EnumDto<TFilterEntry, TResult>.IObj)e).Values.result;
                            // Same BreakOrWaitAttach check as in the Content enumeration.
                            if (result is IItemRef itemRef && itemRef.Accessor.GetType().Name == "Accessor")
                                DebuggerExt.BreakOrWaitAttach("BreakOnUnloadedAccessor");
                            yield return result;
                        }
                    }
                }
            }

            protected virtual LoaderHost GetProducedItemHost(LoaderHost host)
            {
                return host;
            }

            /// <summary>
            /// A producer cannot be serialized; the container's serializer throws earlier when
            /// content is not finished.
            /// </summary>
            void IProducerContent.Serialize(SerializerContext ctx) => throw new NotSupportedException();

            void IProducerContent.Deserialize(SerializerContext ctx) => throw new NotSupportedException();

            #endregion

            protected virtual void InitializeTask() { }

            /// <summary>
            /// Builds the finished content from the sets once production ends.
            /// </summary>
            protected abstract Content CreateContainerContent(Set[] sets);

            /// <summary>
            /// Derived classes store items from here through StoreItem; it runs on the producer
            /// thread.
            /// </summary>
            protected abstract void Produce();

            protected ItemRef CreateItemRef(Accessor accessor) => new ItemRef(accessor);
            
            protected ItemRef<T> CreateItemRef<T>(Accessor accessor) where T : class, IRepositoryItem => new ItemRef<T>(accessor);

            /// <summary>
            /// Count of items stored so far in one set, which may still grow.
            /// </summary>
            public int GetCurrentCount(int setIndex) => sets[setIndex].Count;

            public LoaderHost Host => host;

            public ConsumerContainer Owner
            {
                get => owner;
                internal set => owner = value;
            }

            /// <summary>
            /// Takes a completion lock pin and wraps it in a token whose release drops the pin
            /// through ICompletionLock.Release.
            /// </summary>
            internal CompletionLockToken RequestDeferredCompletion()
            {
                AcquireCompletionLock();
                return new CompletionLockToken(this);
            }

            void ICompletionLock.Release() => ReleaseCompletionLock();

            /// <summary>
            /// Pins the completion lock for the lifetime of the returned scope.
            /// </summary>
            internal Enumerators GetEnumerators()
            {
                AcquireCompletionLock();
                return new Enumerators(this);
            }

            /// <summary>
            /// Waits until every pin has been released, which frees the semaphore; then returns the
            /// slot if not cancelled and disposes the semaphore.
            /// </summary>
            private async Task GetDeferredCompletionTask()
            {
                var cl = Volatile.Read(ref completionLock);
                if (cl != null)
                {
                    // wait until all thrown accessors unload; then enforce completed state
                    await cl.WaitAsync(cancellationToken).ConfigureAwait(false);
                    if (!cancellationToken.IsCancellationRequested)
                        cl.Release();
                    cl.Dispose();
                }
            }

            /// <summary>
            /// Increments without creating the semaphore; accessors pin this way.
            /// </summary>
            private int PinCompletionLock() => Interlocked.Increment(ref lockCount);

            /// <summary>
            /// Example: with lockCount 0 the increment gives 1, so a new semaphore is created and
            /// its only slot taken; with lockCount 1 it gives 2 and nothing more is done.
            /// </summary>
            private void AcquireCompletionLock()
            {
                switch (PinCompletionLock())
                {
                    // A result of zero or less means the count was already below zero.
                    case <= 0:
                        throw new InvalidOperationException("Producer already disposed.");
                    case 1:
                        (completionLock = new SemaphoreSlim(1)).Wait(cancellationToken);
                        break;
                }
            }

            /// <summary>
            /// Releases the semaphore only when the last pin goes away.
            /// </summary>
            private void ReleaseCompletionLock()
            {
                if (Interlocked.Decrement(ref lockCount) == 0)
                    completionLock?.Release();
            }

            /// <summary>
            /// Completes each set and sets the flag under the sets lock, so waiters that check
            /// isComplete under the same lock see it before they wait.
            /// </summary>
            private void CompleteSets()
            {
                lock (sets)
                {
                    for (int i = 0, l = sets.Length; i < l; i++)
                        sets[i].Complete();
                    isComplete = true;
                    PulseGlobalEnums();
                }
            }

            /// <summary>
            /// While production runs the task completes when the set is completed; afterwards the
            /// final count is returned at once.
            /// </summary>
            internal Task<int> GetCountAsync(int setIndex)
            {
                lock (sets) return sets[setIndex].GetCountAsync(isComplete);
            }

            /// <summary>
            /// Stores one item into a set and wakes waiting enumerators. Called from the producer
            /// thread inside Produce.
            /// </summary>
            protected unsafe void StoreItem(int setIndex, string itemName, bool isLast, void* data)
            {
                ref var set = ref sets[setIndex];
                set.Store(this, setIndex, itemName, isLast, data);
                ++globalCount;
                PulseGlobalEnums();
            }

            /// <summary>
            /// Wakes every enumerator blocked on its own monitor and completes every pending async
            /// waiter, all under the sets lock.
            /// </summary>
            private void PulseGlobalEnums()
            {
                lock (sets)
                {
                    if (globalEnumLocks != null)
                        foreach (var @lock in globalEnumLocks)
                        {
                            lock (@lock)
                                Monitor.Pulse(@lock);
                        }
                    if(pendingWaiters != null && pendingWaiters.Count > 0)
                    {
                        foreach(var waiter in pendingWaiters) waiter.SetResult();
                        pendingWaiters.Clear();
                    }
                }
            }

            /// <summary>
            /// Blocks until something new is stored or production completes. Returns false only
            /// when nothing changed and the producer is complete; otherwise true, telling the
            /// caller to scan again.
            /// </summary>
            private bool WaitForItems(int count, ref object lck)
            {
                var entered = false;
                try
                {
                    // Entered manually so the lock can be exited before waiting on the
                    // per-enumerator monitor.
                    Monitor.Enter(sets, ref entered);
                    // globalCount still equal to the count the caller saw means no new item has
                    // been stored since the caller last looked.
                    if (globalCount == count)
                    {
                        if (isComplete)
                            return false;
                        // Created once per enumerator and kept, so later waits reuse the same
                        // monitor.
                        if (lck == null)
                            (globalEnumLocks ?? (globalEnumLocks = new(1))).Add(lck = new object());
                        // The enumerator's monitor is taken before the sets lock is released, so a
                        // pulse sent in between must wait for Monitor.Wait and cannot be missed.
                        lock (lck)
                        {
                            // Cleared before exiting so the finally block does not exit the sets
                            // lock twice.
                            entered = false;
                            Monitor.Exit(sets);
                            Monitor.Wait(lck);
                        }
                    }
                }
                finally
                {
                    if(entered)
                        Monitor.Exit(sets);
                }
                return true;
            }

            /// <summary>
            /// Async version of WaitForItems: returns a ValueTask that is already true when new
            /// items exist, false when complete, or pending on the reusable waiter otherwise.
            /// </summary>
            private ValueTask<bool> WaitForItemsAsync(int count, ref WaiterVts waiter)
            {
                lock (sets)
                {
                    if (globalCount == count)
                    {
                        if (isComplete)
                            return new ValueTask<bool>(false);
                        // The waiter is reused; Reset advances its version before it is queued
                        // again.
                        if (waiter == null) waiter = new ();
                        else waiter.Reset();
                        (pendingWaiters ?? (pendingWaiters = new(1))).Add(waiter);
                        return new ValueTask<bool>(waiter, waiter.Version);
                    }
                }
                return new ValueTask<bool>(true);
            }

            /// <summary>
            /// Yields an encoded location for each item stored in every set that is forced, or in
            /// all sets under the override.
            /// </summary>
            internal static IEnumerable<uint> GetForcedLocations(Set[] sets, bool forceOverride)
            {
                for (int setIdx = 0; setIdx < sets.Length; setIdx++)
                {
                    if (!forceOverride && !sets[setIdx].ForceItems)
                        continue;
                    // The count is read once per set, so items stored later are not included.
                    for (int itemIdx = 0, count = sets[setIdx].Count; itemIdx < count; itemIdx++)
                        yield return EncodeLocation(setIdx, itemIdx);
                }
            }

            /// <summary>
            /// Provides <see cref="MultisetEnumerator{TFilterEntry, TResult}"/>
            /// with the required access while enumerating.
            /// </summary>
            internal interface IChunkDataConsumer
            {
                ref Set.ChunkData GetChunk(int index);
            }

            public partial struct Set
            {
                /// <summary>
                /// Items per chunk, except that a chunk first created for a last item is sized to
                /// one.
                /// </summary>
                public const int ChunkCapacity = 128;

                private Relation relation;

                /// <summary>
                /// Root array of chunks; slots fill in order and the array grows by four when full.
                /// </summary>
                private object[] chunks;
                /// <summary>
                /// Created lazily by GetCountAsync and completed with totalCount by Complete.
                /// </summary>
                private TaskCompletionSource<int> countTcs;
                private TaskCompletionSource<uint> chunkTcs; // signalled when new chunk is added
                private object lockObj;

                private IItemSourceStore sourceStore;

                /// <summary>
                /// Encoded location of the next item to store; it is advanced only after the item
                /// is written.
                /// </summary>
                private uint nextLocation;
                private int totalCount;

                private bool forceItems;

                /// <summary>
                /// Prepares an empty set: its source store, a root array with room for four chunks,
                /// the first chunk already allocated, and the force flag read from the host.
                /// </summary>
                internal void Init(Relation relation, Repository repo, LoaderHost host)
                {
                    this.relation = relation;
                    sourceStore = relation.GetSourceStore(repo, host);
                    chunks = new object[4];
                    chunks[0] = relation.CreateChunk(ChunkCapacity);
                    lockObj = new object();
                    forceItems = relation.ForceItems(host);
                }

                internal bool ForceItems => forceItems;

                public int Count => totalCount;

                public object[] Chunks => chunks;

                public IItemSourceStore SourceStore => sourceStore;

                public Relation SetRelation => relation;

                /// <summary>
                /// Releases anything waiting on this set's chunk or count and pulses its monitor.
                /// </summary>
                internal void Complete()
                {
                    lock (lockObj)
                    {
                        chunkTcs?.SetResult(nextLocation);
                        chunkTcs = null;
                        countTcs?.SetResult(totalCount);
                        Monitor.PulseAll(lockObj);
                    }
                }

                /// <summary>
                /// Completes immediately with the final count after production; otherwise shares
                /// one pending task per set.
                /// </summary>
                internal Task<int> GetCountAsync(bool isComplete)
                {
                    if (isComplete)
                        return Task.FromResult(totalCount);
                    lock (lockObj)
                    {
                        if (countTcs == null)
                            countTcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                    }
                    return countTcs.Task;
                }

                /// <summary>
                /// Appends one item at nextLocation, creating or growing chunks as needed, then
                /// signals waiters on this set.
                /// </summary>
                internal unsafe void Store(Producer producer,
                    int setIndex, string name, bool isLast, void* data)
                {
                    // The decoded chunk index selects the root slot and the item index the slot
                    // within the chunk.
                    DecodeLocation(nextLocation, out var chunkIdx, out var itemIndex);
                    // enlarge root array (if required)
                    if (chunkIdx == chunks.Length)
                        Array.Resize(ref chunks, chunkIdx + 4);
                    ref var chunk = ref chunks[chunkIdx];
                    // array will be of size one if its the last entry
                    if (chunk == null)
                        chunk = relation.CreateChunk(isLast ? 1 : ChunkCapacity);
                    // The location stored in the entry also encodes the set index.
                    var location = EncodeLocation(setIndex, chunkIdx, itemIndex);
                    relation.Store(producer, ref this, chunk, itemIndex, name, data, location);
                    nextLocation = ++location; // new items will not be observed until incremented
                    totalCount++;

                    // Signalled after nextLocation and totalCount change, so woken readers see the
                    // new item.
                    lock (lockObj)
                    {
                        chunkTcs?.SetResult(nextLocation);
                        chunkTcs = null;
                        Monitor.PulseAll(lockObj);
                    }
                }

                /// <summary>
                /// Cursor of one enumerator slot over a set: the chunk in use, its index, the
                /// current item and how many items the chunk holds; a count of -1 marks the set
                /// finished.
                /// </summary>
                public struct ChunkData
                {
                    public Relation relation;
                    public object chunk; // will be an array of the relation Item type
                    public int chunkIdx;
                    public int itemIndex;
                    public int count;
                }

                /// <summary>
                /// Completes the reference stored at the location through the set's relation.
                /// </summary>
                public void CompleteItem(uint location) => relation.GetItemRef(chunks, location).Complete();

                public Task CompleteItemAsync(uint location) => relation.GetItemRef(chunks, location).CompleteAsync();
            }
        }

        #endregion

        /// <summary>
        /// Either a Producer while items are being produced or a Content once finished; queries
        /// forward to whichever is current.
        /// </summary>
        private IProducerContent content;

        protected ConsumerContainer() 
        {}

        /// <summary>
        /// Builds a container from another container, with its content already finished.
        /// </summary>
        protected ConsumerContainer(ConsumerContainer container, Content content)
            : base(container) => this.content = content;

        public Repository Repository => content.Repository;

        protected override void SetRepository(Repository repo) => content.Repository = repo;

        /// <summary>
        /// Complete once the content no longer reports a producer.
        /// </summary>
        public override bool IsComplete => content.Producer == null;

        /// <summary>
        /// If <see langword="true"/>, every produced item is forced to its completed state
        /// once production ends, regardless of the per-relation setting.
        /// </summary>
        protected virtual bool ForceItemsOverride => true;

        /// <summary>
        /// The handler and token are not passed on; the content's own completion is awaited.
        /// </summary>
        public override Task CompleteAsync(ExceptionHandler exceptionHandler, CancellationToken cancellationToken) => content.CompleteAsync();

        /// <summary>
        /// Volatile write so readers on other threads see the finished content.
        /// </summary>
        private void SetContent(Content newContent) => Volatile.Write(ref content, newContent);

        /// <summary>
        /// Returns null while a producer is still running.
        /// </summary>
        protected Content GetContent() => content.Content;

        /// <summary>
        /// Without a producer there is nothing to defer, so a default token is returned.
        /// </summary>
        protected override CompletionLockToken RequestDeferredCompletion() =>
            content.Producer?.RequestDeferredCompletion() ?? default;

        #region IRepositoryAwareObject Members

        void IRepositoryAwareObject.SetRepository(Repository repo) => content.Repository = repo;

        #endregion

        /// <summary>
        /// Plain item query over the child item relations, with filter1 set and no typed filter.
        /// </summary>
        public override IEnumerable<ItemRef> GetItems(RefState state, ItemFilter filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default) =>
            content.FilterItems<ItemRef, ImmutableArray<ContainerItem.Relation>, ItemRef>(this, host, state, ChildItemRelations, childContainerRelations.GetMoveNext(), filter, null, exceptionHandler, cancellationToken);

        public override IAsyncEnumerable<ItemRef> GetItemsAsync(RefState state, ItemFilter filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default) =>
            content.FilterItemsAsync<ItemRef, ImmutableArray<ContainerItem.Relation>, ItemRef>(this, host, state, ChildItemRelations, childContainerRelations.GetMoveNext(), filter, null, exceptionHandler, cancellationToken);

        public override IEnumerable<TRef> GetRelatedItems<TItem, TRef>(RefState state, IItemRelation<TItem, TRef> relation, ItemFilter<TRef> filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
        {
            // The relation's Self gives the ContainerItem.Relation object, which also supplies the
            // moveNext delegate.
            var relationObj = relation.Self;
            return content.FilterItems<TRef, ContainerItem.Relation, TRef>(this, host, state, relationObj, relationObj.GetMoveNext(), null, filter, exceptionHandler, cancellationToken);
        }

        public override IAsyncEnumerable<TRef> GetRelatedItemsAsync<TItem, TRef>(RefState state, IItemRelation<TItem, TRef> relation, ItemFilter<TRef> filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
        {
            var relationObj = relation.Self;
            return content.FilterItemsAsync<TRef, ContainerItem.Relation, TRef>(this, host, state, relationObj, relationObj.GetMoveNext(), null, filter, exceptionHandler, cancellationToken);
        }

        public override IEnumerable<ItemRef> GetRelatedItems(RefState state, ContainerItem.Relation relation, ItemFilter filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
        {
            return content.FilterItems<ItemRef, ContainerItem.Relation, ItemRef>(this, host, state, relation, relation.GetMoveNext(), filter, null, exceptionHandler, cancellationToken);
        }

        public override IAsyncEnumerable<ItemRef> GetRelatedItemsAsync(RefState state, ContainerItem.Relation relation, ItemFilter filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
        {
            return content.FilterItemsAsync<ItemRef, ContainerItem.Relation, ItemRef>(this, host, state, relation, relation.GetMoveNext(), filter, null, exceptionHandler, cancellationToken);
        }

        public override IEnumerable<ItemRef> GetRelatedItems(RefState state, ImmutableArray<ContainerItem.Relation> relations, ItemFilter filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
        {
            return content.FilterItems<ItemRef, ImmutableArray<ContainerItem.Relation>, ItemRef>(this, host, state, relations, relations.GetMoveNext(), filter, null, exceptionHandler, cancellationToken);
        }

        public override IAsyncEnumerable<ItemRef> GetRelatedItemsAsync(RefState state, ImmutableArray<ContainerItem.Relation> relations, ItemFilter filter = null, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
        {
            return content.FilterItemsAsync<ItemRef, ImmutableArray<ContainerItem.Relation>, ItemRef>(this, host, state, relations, relations.GetMoveNext(), filter, null, exceptionHandler, cancellationToken);
        }

        /// <summary>
        /// Queries every relation of the container with the item filter.
        /// </summary>
        public override IEnumerable<ItemRef> GetRelatedItems(RefState state, ItemFilter filter, LoaderHost host = null, ExceptionHandler exceptionHandler = null, CancellationToken cancellationToken = default)
            => content.FilterItems<ItemRef, ImmutableArray<ContainerItem.Relation>, ItemRef>(this, host, state, allRelations, allRelations.GetMoveNext(), filter, null, exceptionHandler, cancellationToken);

        /// <summary>
        /// Lets derived containers run a custom query through whichever content is current.
        /// </summary>
        protected IEnumerable<TResult> FilterItems<TFilterEntry, TRelations, TResult>(
            RefState state, TRelations relations, MoveNext<TRelations> moveNext, ItemFilter filter1, ItemFilter<TFilterEntry> filter2, LoaderHost host, 
            ExceptionHandler exceptionHandler, CancellationToken cancellationToken) => 
            content.FilterItems<TFilterEntry, TRelations, TResult>(this, host, state, relations, moveNext, filter1, filter2, exceptionHandler, cancellationToken);

        protected IAsyncEnumerable<TResult> FilterItemsAsync<TFilterEntry, TRelations, TResult>(
            RefState state, TRelations relations, MoveNext<TRelations> moveNext, ItemFilter filter1, ItemFilter<TFilterEntry> filter2, LoaderHost host, 
            ExceptionHandler exceptionHandler, CancellationToken cancellationToken) => 
            content.FilterItemsAsync<TFilterEntry, TRelations, TResult>(this, host, state, relations, moveNext, filter1, filter2, exceptionHandler, cancellationToken);

        #region Item count

        /// <summary>
        /// While producing, returns the items stored so far and sets isComplete false; after
        /// production, returns the finished array's length.
        /// </summary>
        public override int GetCount(ContainerItem.Relation relation, out bool isComplete)
        {
            var prod = content.Producer;
            return (isComplete = prod == null) ?
                GetCount(relation) :
                prod.GetCurrentCount(GetIndex(relation));
        }

        /// <summary>
        /// Only valid once content is a finished Content; a missing array counts as zero.
        /// </summary>
        protected override int GetCount(ContainerItem.Relation relation) => 
            ((Content)(object)content).GetSetItems(GetIndex(relation))?.Length ?? 0;

        /// <summary>
        /// While producing, waits for that set's final count rather than returning a partial one.
        /// </summary>
        public override async Task<int> GetCountAsync(ContainerItem.Relation relation)
        {
            var prod = content.Producer;
            return prod == null ? GetCount(relation) : await prod.GetCountAsync(GetIndex(relation)).ConfigureAwait(false);
        }

        public override int GetCount(out bool isComplete) =>
            GetCount(ChildItemRelations, out isComplete);

        public override int GetCount(ImmutableArray<ContainerItem.Relation> relations, out bool isComplete)
        {
            // A single relation skips the summing loop; otherwise counts are added and isComplete
            // stays true only when every relation is complete.
            if (relations.Length == 1)
                return GetCount(relations[0], out isComplete);
            int count = 0;
            isComplete = true;
            for (var i = 0; i < relations.Length; i++)
            {
                count += GetCount(relations[i], out var complete);
                isComplete &= complete;
            }
            return count;
        }

        public override Task<int> GetCountAsync() => GetCountAsync(ChildItemRelations);

        /// <summary>
        /// A single relation is awaited directly; several are started together and summed after all
        /// finish.
        /// </summary>
        public override Task<int> GetCountAsync(ImmutableArray<ContainerItem.Relation> relations)
        {
            var len = relations.Length;
            return len == 1 ? GetCountAsync(relations[0]) : CountOnAll();

            async Task<int> CountOnAll()
            {
                var tasks = new Task<int>[len];
                for (var i = 0; i < len; i++)
                    tasks[i] = GetCountAsync(relations[i]);
                await Task.WhenAll(tasks).ConfigureAwait(false);
                int count = 0;
                for (var i = 0; i < len; i++)
                    count += tasks[i].Result;
                return count;
            }
        }

        #endregion

        /// <summary>
        /// Default returns null, so deserialization leaves a container without content unless a
        /// derived class supplies one.
        /// </summary>
        protected virtual Content CreateEmptyContent() => null;
    }
}
