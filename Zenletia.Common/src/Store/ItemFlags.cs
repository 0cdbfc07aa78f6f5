namespace Zenletia.Common.Store;

/// <summary>
/// Single-bit values stored in two bytes, so at most sixteen flags fit.
/// </summary>
[Flags]
public enum ItemFlags : ushort
{
	None = 0,
	Loaded = 1,
	Unnamed = 2,
	Image = 4,
	Part = 8,
	RefOnly = 16,
	Transient = 32,
	Removed = 64,
	FixedRelations = 128,
	SharedIndirectRelations = 256,
	NoSource = 512,
	Shared = 1024
}
