using System;
using System.ComponentModel.Composition;
using System.Reflection;
using Zenletia.Common.Serialization;

namespace Zenletia.Common.Store;

/// <summary>
/// Writes a container relation by its type; reading gives the type's shared Instance, or a fresh
/// relation when it has none, which the container numbers again.
/// </summary>
[Export(typeof(ISerializerDelegate))]
internal sealed class RelationSerializer : SerializerDelegate<ContainerItem.Relation>
{
	public override long Key => 639014402811755308L;

	protected override void Serialize(ContainerItem.Relation node, SerializerContext ctx) => ctx.Write(node.GetType());

	protected override ContainerItem.Relation CreateObject(SerializerContext ctx)
	{
		var type = (Type)ctx.Read();
		return (ContainerItem.Relation)(type.GetField("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
			?? Activator.CreateInstance(type, nonPublic: true));
	}
}
