namespace Zenletia.Common.Tools.Parser;

/// <summary>
/// Byte values, kept small so they can be stored compactly.
/// </summary>
public enum FollowKind : byte
{
	/// <summary>
	/// the follow symbol must be parsed always
	/// </summary>
	Always = 0,

	/// <summary>
	/// the follow symbol must be parsed only when we are not inside a nested bracket
	/// </summary>
	UnNested = 1,

	Default = Always
}
