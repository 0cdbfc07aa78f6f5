using System;
using System.ComponentModel.Composition;
using Zenletia.Common.Serialization;

namespace Zenletia.Common.Store;

/// <summary>
/// Plain data stored under a name, as Repository.Store&lt;T&gt; makes it.
/// </summary>
public class RepositoryItem<T> : RepositoryItem
{
    private string name;
    private T data;

    private RepositoryItem() { }

    public RepositoryItem(string name, T data)
    {
        this.name = name;
        this.data = data;
    }

    public T Data => data;

    public override string GetItemName() => name;

    [Export(typeof(ISerializerDelegate))]
    private class Serializer : GenericTypeSerializer
    {
        public Serializer() : base(typeof(RepositoryItem<>)) { }

        public override long Key => 639014316201458734L;

        protected void Serialize<TData>(RepositoryItem<TData> node, Type[] typeArgs, SerializerContext ctx)
        {
            node.Id.Serialize(ctx);
            ctx.Writer.Write(node.name);
            ctx.WriteAny(in node.data);
        }

        protected RepositoryItem<TData> CreateObject<TData>(Type[] typeArgs, SerializerContext ctx) => new();

        protected void Deserialize<TData>(RepositoryItem<TData> node, Type[] typeArgs, SerializerContext ctx)
        {
            UniqueId.Deserialize(ctx, ref node.id);
            node.name = ctx.Reader.ReadString();
            ctx.ReadAny(ref node.data);
        }
    }
}
