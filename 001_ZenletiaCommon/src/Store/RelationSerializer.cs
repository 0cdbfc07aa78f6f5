using System;
using System.ComponentModel.Composition;
using Zenletia.Common.Serialization;

namespace Zenletia.Common.Store;

/// <summary>
/// Writes a container relation by its type; reading makes a fresh relation of that type, which
/// the container numbers again.
/// </summary>
[Export(typeof(ISerializerDelegate))]
internal sealed class RelationSerializer : SerializerDelegate<ContainerItem.Relation>
{
	public override long Key => 639014402811755308L;

	protected override void Serialize(ContainerItem.Relation node, SerializerContext ctx) => ctx.Write(node.GetType());

	protected override ContainerItem.Relation CreateObject(SerializerContext ctx)
		=> (ContainerItem.Relation)Activator.CreateInstance((Type)ctx.Read(), nonPublic: true);
}
