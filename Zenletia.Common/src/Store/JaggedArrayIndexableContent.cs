/*
 * Stores indexable entries in a jagged array of chunks, where ContainerItem.DecodeLocation splits
 * a flat uint index into a chunk number and an offset within it. The indexer returns a reference
 * into a chunk, so callers can change entries in place. Deserialize rebuilds the chunks from a
 * packed count followed by the entries in order.
 */
using Zenletia.Common.Serialization;

namespace Zenletia.Common.Store
{
  public abstract class JaggedArrayIndexableContent<TEntry, TProxy> : IndexableContent<TEntry, TProxy>
    where TEntry: IIndexableEntry where TProxy: IRefProxy,IEntryProxy<TEntry>
  {
    TEntry[][] data;
    int count;

    internal JaggedArrayIndexableContent(TEntry[][] data, int count)
    {
      this.data = data;
      this.count = count;
    }

    public override ref TEntry this[uint idx]
    {
      get
      {
        ContainerItem.DecodeLocation (idx, out int i, out int j);
        return ref data[i][j];
      }
    }

    protected override int Count => count;

    public override Builder ToBuilder() => new Builder(this);

    protected override ItemKey.Token GetKey(uint idx)
    {
      ContainerItem.DecodeLocation (idx, out int i, out int j);
      return data[i][j].GetKey<TEntry,TProxy>(this);
    }

    protected internal override Array GetSetItems(int idx) => data;

    /// <summary>
    /// Only the outer array grows; the chunk arrays are shared by reference with the clone.
    /// </summary>
    protected override Array CloneData(int increase)
    {
      TEntry[][] clone = new TEntry[data.Length + increase][];
      Array.Copy (data, clone, data.Length);
      return clone;
    }

    public override void Deserialize (SerializerContext ctx)
    {
      count = (int)ctx.ReadPacked ();
      // The chunk part of the decoded count gives the number of chunk slots, plus one when count
      // is non-zero. Each chunk then takes the remaining entries up to ChunkCapacity.
      ContainerItem.DecodeLocation ((uint)count, out int length, out int _);
      if (count != 0) length++;
      data = new TEntry[length][];
      for (int i = 0, end = count; i < length; i++)
      {
        TEntry[] items = data[i] = new TEntry[Math.Min (end, ConsumerContainer.Producer.Set.ChunkCapacity)];
        end -= items.Length;
        for (int j = 0; j < items.Length; j++)
          ctx.ReadAny (ref items[j]);
      }
    }
  }
}
