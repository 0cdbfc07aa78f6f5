using System;
using Zenletia.Common.Serialization;

namespace Zenletia.Common.Store;

/// <summary>
/// Base of the items kept in the repository. The id is drawn on first use and kept for the life of
/// the item; the serializer writes it ahead of the item's own fields.
/// </summary>
public abstract class RepositoryItem : IRepositoryItem
{
    internal UniqueId id;

    public UniqueId Id
    {
        get
        {
            // Only the first draw is kept when two threads ask at once.
            if (UniqueId.IsDefault(id))
                UniqueId.CompareExchange(ref id, UniqueId.NewId());
            return id;
        }
    }

    public virtual string GetItemName() => Id.GetItemName();

    public virtual bool IsContainer => false;

    /// <summary>
    /// Items that can be edited return a builder started from this item.
    /// </summary>
    protected virtual RepositoryItemBuilder CreateBuilder()
        => throw new NotSupportedException($"{GetType().FullName} has no builder.");

    public abstract class Serializer<T> : SerializerDelegate<T> where T : RepositoryItem
    {
        /// <summary>
        /// The id comes first; SerializeItem writes the rest, in the order DeserializeItem reads it.
        /// </summary>
        protected override void Serialize(T node, SerializerContext ctx)
        {
            node.Id.Serialize(ctx);
            SerializeItem(node, ctx);
        }

        protected override void Deserialize(T node, SerializerContext ctx)
        {
            UniqueId.Deserialize(ctx, ref node.id);
            DeserializeItem(node, ctx);
        }

        protected virtual void SerializeItem(T node, SerializerContext ctx) { }

        protected virtual void DeserializeItem(T node, SerializerContext ctx) { }
    }
}
