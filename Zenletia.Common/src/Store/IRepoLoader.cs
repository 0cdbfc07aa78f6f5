/*
 * Loads a named item under a LoadContext, either synchronously with a bool and an out result, or
 * as a task.
 */
using System.Threading.Tasks;

namespace Zenletia.Common.Store;

public interface IRepoLoader
{
	IItemSourceStore SourceStore { get; }
	bool Load(string itemName, in LoadContext context, out LoaderResult result);
	Task<LoaderResult> LoadAsync(string itemName, in LoadContext context);
}
