/*
 * A repository tool has a ulong Uid and receives a Repository through Init.
 */
namespace Zenletia.Common.Store;

public interface IRepositoryTool
{
	ulong Uid { get; }

	void Init(Repository repo);
}
