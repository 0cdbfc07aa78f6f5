namespace Zenletia.Common.Store;

/// <summary>
/// Values reuse ItemFlags bits, so Existent equals Loaded and Check equals Unnamed.
/// </summary>
public enum ItemKeyFlags
{
	Existent = (int)ItemFlags.Loaded,
	Check = (int)ItemFlags.Unnamed,
	/// <summary>
	/// Abstract is both bits together, value 3.
	/// </summary>
	Abstract = Check | Existent,
	CheckStoreExistence = Check,
	/// <summary>
	/// Looks in storage only, so the key keeps the plain name.
	/// </summary>
	StoredOnly = Abstract,
}
