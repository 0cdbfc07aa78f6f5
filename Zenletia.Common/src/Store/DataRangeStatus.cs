namespace Zenletia.Common.Store;

/// <summary>
/// Where an enumeration stands in the data of a set: an item is at hand, the set is finished, or
/// the chunk is used up and more may come.
/// </summary>
public enum DataRangeStatus
{
	Ok,
	Complete,
	Reset,
}
