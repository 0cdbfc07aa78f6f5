using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Zenletia.Common.Store
{
    public abstract partial class ConsumerContainer
    {
        /// <summary>
        /// The content is either a producer, which then belongs to this container, or finished
        /// content.
        /// </summary>
        private protected ConsumerContainer(string itemName, Encoding encoding, string indentStr, Relation[] allRelations, IProducerContent content)
            : base(itemName, encoding, indentStr, allRelations)
        {
            this.content = content;
            if (content.Producer is Producer producer)
                producer.Owner = this;
        }

        public abstract partial class Relation
        {
            /// <summary>
            /// Registers the accessors of the default entry.
            /// </summary>
            private static unsafe Nil Init()
            {
                Toolkits.SetRefAccessor<Entry<ItemRef>, ItemRef>(&GetEntryRef);
                return default;
            }

            public abstract partial class Base<TEntry0, TItem0, TRef0>
            {
                private static unsafe delegate*<ref TEntry0, ref ItemRef> getRef;

                /// <summary>
                /// The location holds the chunk and the item in it; a set index above them is
                /// ignored.
                /// </summary>
                internal sealed override unsafe ref ItemRef GetItemRef(object[] chunks, uint location)
                {
                    DecodeLocation(location, out var chunkIdx, out var itemIdx);
                    return ref getRef(ref Unsafe.As<TEntry0[]>(chunks[chunkIdx])[itemIdx]);
                }

                /// <summary>
                /// Applies both filters, brings the reference to the state asked for and makes the
                /// result.
                /// </summary>
                internal unsafe bool Filter<TFilterEntry, TResult>(TEntry0[] chunk, int itemIndex,
                    EnumDto<TFilterEntry, TResult>.IObj dto, Toolkits.Enums<TEntry0, TFilterEntry, TResult> tkit)
                {
                    ref var values = ref dto.Values;
                    ref var entry = ref chunk[itemIndex];
                    if (!Accept(ref entry, ref values.filterData, tkit))
                        return false;
                    getRef(ref entry).Prepare(values.state, values.repo, values.host, values.filterData.exceptionHandler, values.filterData.cancellationToken);
                    values.result = tkit.GetResult(ref entry, ref values);
                    return true;
                }

                internal async Task<bool> FilterAsync<TFilterEntry, TResult>(TEntry0[] chunk, int itemIndex,
                    EnumDto<TFilterEntry, TResult>.IObj dto, Toolkits.Enums<TEntry0, TFilterEntry, TResult> tkit)
                {
                    if (!Accept(ref chunk[itemIndex], ref dto.Values.filterData, tkit))
                        return false;
                    var values = dto.Values;
                    await new Slot(chunk, itemIndex).PrepareAsync(values.state, values.repo, values.host,
                        values.filterData.exceptionHandler, values.filterData.cancellationToken).ConfigureAwait(false);
                    dto.Values.result = tkit.GetResult(ref chunk[itemIndex], ref dto.Values);
                    return true;
                }

                private unsafe bool Accept<TFilterEntry, TResult>(ref TEntry0 entry, ref FilterData<TFilterEntry> filterData,
                    Toolkits.Enums<TEntry0, TFilterEntry, TResult> tkit)
                    => tkit.IsValid &&
                        (filterData.filter1 == null || filterData.filter1(getRef(ref entry).Name, this)) &&
                        (filterData.filter2 == null || filterData.filter2(in tkit.GetFilterEntry(ref entry), this));

                /// <summary>
                /// An entry in its chunk, so a load writes the reference there.
                /// </summary>
                private readonly struct Slot(TEntry0[] chunk, int index) : IRefProxy
                {
                    public uint Location => (uint)index;

                    public unsafe ref ItemRef GetRef() => ref getRef(ref chunk[index]);
                }
            }
        }

        public abstract partial class Producer
        {
            public partial struct Set
            {
                /// <summary>
                /// Moves cd on to what was stored since it was last read: the rest of its chunk,
                /// or the next chunk once it is full. True when an item follows cd.itemIndex.
                /// </summary>
                internal bool GetNextChunk(ref ChunkData cd)
                {
                    DecodeLocation(Volatile.Read(ref nextLocation), out var lastChunk, out var lastCount);
                    if (cd.chunk == null || cd.itemIndex + 1 >= ((System.Array)cd.chunk).Length && cd.chunkIdx < lastChunk)
                    {
                        if (cd.chunk != null)
                            cd.chunkIdx++;
                        cd.chunk = chunks[cd.chunkIdx];
                        cd.itemIndex = -1;
                    }
                    cd.count = cd.chunkIdx < lastChunk ? ((System.Array)cd.chunk).Length : lastCount;
                    return cd.chunk != null && cd.itemIndex + 1 < cd.count;
                }
            }
        }
    }
}
