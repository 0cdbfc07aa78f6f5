using System;
using System.ComponentModel.Composition;
using Zenletia.Common.Serialization;

namespace Zenletia.Common.Store;

/// <summary>
/// Plain data stored under a name, as Repository.Store&lt;T&gt; makes it.
/// </summary>
public class RepositoryItem<T> : RepositoryItem
{
    internal string name;
    internal T data;

    internal RepositoryItem() { }

    public RepositoryItem(string name, T data)
    {
        this.name = name;
        this.data = data;
    }

    public T Data => data;

    public override string GetItemName() => name;
}

/// <summary>
/// One serializer for every RepositoryItem&lt;T&gt;: the id, the name, then the data through its own
/// serializer.
/// </summary>
[Export(typeof(ISerializerDelegate))]
internal sealed class RepositoryItemSerializer : GenericTypeSerializer
{
    public RepositoryItemSerializer() : base(typeof(RepositoryItem<>)) { }

    public override long Key => 639014316201458734L;

    private void Serialize<T>(RepositoryItem<T> node, Type[] typeArgs, SerializerContext ctx)
    {
        node.Id.Serialize(ctx);
        ctx.Writer.Write(node.name);
        ctx.WriteAny(in node.data);
    }

    private RepositoryItem<T> CreateObject<T>(Type[] typeArgs, SerializerContext ctx) => new();

    private void Deserialize<T>(RepositoryItem<T> node, Type[] typeArgs, SerializerContext ctx)
    {
        UniqueId.Deserialize(ctx, ref node.id);
        node.name = ctx.Reader.ReadString();
        ctx.ReadAny(ref node.data);
    }
}
