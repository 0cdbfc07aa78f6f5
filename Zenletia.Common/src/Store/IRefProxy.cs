/*
 * Gives ref access to an ItemRef at a uint Location, and the generic form returns it typed.
 */
namespace Zenletia.Common.Store;

public interface IRefProxy
{
	uint Location { get; }
	ref ItemRef GetRef();
}

public interface IRefProxy<TItem> : IRefProxy
	where TItem : class, IRepositoryItem
{
	ref ItemRef<TItem> GetTypedRef();
}
