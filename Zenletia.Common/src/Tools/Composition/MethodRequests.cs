using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace Miberia.Common.Tools;

/// <summary>
/// Tells, for each request id, whether a concrete type overrides the member tagged with that id,
/// so callers can skip members left at their defaults. The table is built once per type.
/// </summary>
public readonly struct MethodRequests
{
	private static readonly ConcurrentDictionary<(Type, int), uint[]> cache = new();

	private readonly uint[] ids;
	private readonly uint mask;

	private MethodRequests(uint[] ids, uint mask)
	{
		this.ids = ids;
		this.mask = mask;
	}

	/// <summary>
	/// The full request id when the member tagged with it is overridden; otherwise 0. Only the low
	/// index bits of <paramref name="id"/> are used, so 6u and 0x40000006 read the same entry.
	/// </summary>
	public uint this[uint id] => ids[id & mask];

	/// <param name="type">The concrete type.</param>
	/// <param name="indexBits">Number of low bits holding the method index.</param>
	public static MethodRequests Create(Type type, int indexBits)
	{
		var mask = (1u << indexBits) - 1;
		return new MethodRequests(cache.GetOrAdd((type, indexBits), k => Build(k.Item1, mask)), mask);
	}

	private static uint[] Build(Type type, uint mask)
	{
		const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		var ids = new uint[mask + 1];
		var seen = new bool[mask + 1];
		var all = type.GetMethods(flags);

		// Walking from the concrete type up, the nearest tag of an id wins.
		for (var t = type; t != null; t = t.BaseType)
		{
			foreach (var member in t.GetMembers(flags | BindingFlags.DeclaredOnly))
			{
				var attr = member.GetCustomAttribute<RequestAttribute>(false);
				if (attr == null)
					continue;
				var index = attr.Id & mask;
				if (seen[index])
					continue;
				seen[index] = true;

				var tagged = member as MethodInfo ?? (member as PropertyInfo)?.GetMethod;
				if (tagged != null && IsOverridden(tagged, all))
					ids[index] = attr.Id;
			}
		}
		return ids;
	}

	/// <summary>
	/// True when the most derived implementation of <paramref name="tagged"/> is declared below the
	/// tagging type.
	/// </summary>
	private static bool IsOverridden(MethodInfo tagged, MethodInfo[] all)
	{
		var definition = tagged.GetBaseDefinition();
		foreach (var m in all)
			if (Same(m.GetBaseDefinition(), definition) && m.DeclaringType != tagged.DeclaringType)
				return tagged.DeclaringType.IsAssignableFrom(m.DeclaringType);
		return false;
	}

	// Reflected types differ between lookups, so methods are compared by token and declaring type.
	private static bool Same(MethodInfo a, MethodInfo b)
		=> a.MetadataToken == b.MetadataToken && a.Module == b.Module && a.DeclaringType == b.DeclaringType;
}
