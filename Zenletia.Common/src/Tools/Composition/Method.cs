namespace Miberia.Common.Tools;

/// <summary>
/// Request ids of the transform and key members (see <see cref="RequestAttribute"/>).
/// </summary>
public static class Method
{
	public const uint SelectionKey = 0x80000008;
	public const uint GetSelectionKeys = 0x80000009;
	public const uint Transform = 0x8000000A;
	public const uint GetTransform = 0x8000000A;
	public const uint GetTransforms = 0x8000000B;
}
