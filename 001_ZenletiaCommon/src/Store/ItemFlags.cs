namespace Zenletia.Common.Store;

/// <summary>
/// Single-bit values stored in one byte, so at most eight flags fit.
/// </summary>
[Flags]
public enum ItemFlags : byte
{
	None = 0,
	Loaded = 1,
	Unnamed = 2,
	Image = 4,
	Part = 8,
	RefOnly = 16,
	Transient = 32
}
