using System;

namespace Miberia.Common.Tools;

/// <summary>
/// Tags an overridable member with its request id: the high bits say the kind of operation
/// (0x80000000 execute, 0x40000000 replace) and the low bits the method index.
/// <see cref="MethodRequests"/> records which tagged members a concrete type overrides.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited = false)]
public sealed class RequestAttribute : Attribute
{
	public RequestAttribute(uint id) => Id = id;

	public uint Id { get; }
}
