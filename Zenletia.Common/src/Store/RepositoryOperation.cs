/*
 * Four repository operations with explicit int values from 0 to 3.
 */
namespace Zenletia.Common.Store;

public enum RepositoryOperation : int
{
	Serializing = 0,

	Deserializing = 1,

	Listing = 2,

	Loading = 3,
}
