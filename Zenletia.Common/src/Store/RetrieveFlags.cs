namespace Zenletia.Common.Store;

/// <summary>
/// Combinable bits; _LastValue marks the highest public bit so private flags can start above it.
/// </summary>
[Flags]
public enum RetrieveFlags
{
	None = 0,
	CheckSuitability = 1, // CheckSuitability = 0b_0001
	LoadIfMissing = 2, // LoadIfMissing = 0b_0010
	Loaded = 4, // Loaded = 0b_0100
	Image = 8, // Image = 0b_1000

	/// <summary>
	/// Latest is 2 plus 4, giving 6; LatestSuitable adds bit 1, giving 7.
	/// </summary>
	Latest = LoadIfMissing | Loaded, // Latest = 0b_0110
	LatestSuitable = CheckSuitability | Latest, // LatestSuitable = 0b_0111
	/// <summary>
	/// Asks for the ItemVersion rather than the item, so its write time can be compared; it is
	/// the bit of RetrievePFlags.ItemVersion.
	/// </summary>
	IfModified = 0b_1_0000,
	Suitable = CheckSuitability | LoadIfMissing,
	_LastValue = Image
}

// Private flags
[Flags]
internal enum RetrievePFlags
{
	/// <summary>
	/// Starts at 16, just above Image; only IfModified shares it.
	/// </summary>
	ItemVersion = 0b_1_0000,
	All = ItemVersion,
}
