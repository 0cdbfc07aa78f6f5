/*
 * A repository item that receives a Repository through SetRepository.
 */
namespace Zenletia.Common.Store;

public interface IRepositoryAwareObject : IRepositoryItem
{
	void SetRepository(Repository repo);
}
