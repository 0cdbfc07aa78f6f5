/*
 * Three small building blocks for item storage: a token that passes a release on to a lock it
 * wraps, one shared item store whose lookups report nothing or refuse, and an array-backed base
 * for indexable content. The content base keeps its entries in one array, hands out references
 * into it, and grows by copying into a longer array.
 */
using System;
using System.Collections.Generic;

namespace Zenletia.Common.Store
{
    public struct CompletionLockToken
    {
        private readonly ICompletionLock theLock;

        internal CompletionLockToken(ICompletionLock theLock) => this.theLock = theLock;

        /// <summary>
        /// A default token holds a null lock, so Release on it does nothing.
        /// </summary>
        public void Release() => theLock?.Release();
    }



    public class AbstractItemStore : IItemSourceStore, IRepositoryTool
    {
        AbstractItemStore() { }

        public ulong Uid => 638908892976016230;

        public void Init(Repository repo) { }
        /// <summary>
        /// Every name reports as absent, while the time and key lookups throw
        /// NotSupportedException.
        /// </summary>
        public bool Exists(string itemName) => false;
        public DateTime GetLastWriteTimeUtc(string itemName)
        {
            throw new NotSupportedException();
        }

        public ItemKey CreateKey(string itemName) => throw new NotSupportedException();

        public static readonly AbstractItemStore Instance = new AbstractItemStore();
    }

    public abstract class ArrayIndexableContent<TEntry, TProxy> : IndexableContent<TEntry, TProxy> where TEntry : IIndexableEntry where TProxy : IRefProxy, IEntryProxy<TEntry>
    {
        protected TEntry[] data;

        protected ArrayIndexableContent() { }

        protected ArrayIndexableContent(TEntry[] data, Dictionary<ItemKey.Token, uint> index, Repository repo) : base(index, repo)
        {
            this.data = data;
        }

        /// <summary>
        /// Returns a reference into data, so writes through it change the stored entry in place.
        /// </summary>
        public override ref TEntry this[uint idx] => ref data[idx];

        public override Builder ToBuilder() => new Builder(this);

        protected override int Count => data.Length;

        protected override ItemKey.Token GetKey(uint idx) => data[idx].GetKey(this);

        protected internal override Array GetSetItems(int idx) => data;

        /// <summary>
        /// Returns a new array that is increase slots longer: 3 entries with increase 2 give length
        /// 5, and the last two slots hold default values. data itself is unchanged.
        /// </summary>
        protected override Array CloneData(int increase)
        {
            var a = new TEntry[data.Length + increase];
            Array.Copy(data, a, data.Length);
            return a;
        }

        public override void Deserialize(Serialization.SerializerContext ctx) => data = ctx.ReadCollection<TEntry[]>(n => new TEntry[n], (i, data, c) => c.ReadAny<TEntry>(ref data[i]));
        internal static void WriteEntry(in TEntry entry, Serialization.SerializerContext ctx) => ctx.WriteAny<TEntry>(entry);
    }
}
