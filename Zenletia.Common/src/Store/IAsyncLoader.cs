/*
 * Declares a repository loader that loads a named item asynchronously within a load context.
 */
using System.Threading.Tasks;

namespace Zenletia.Common.Store
{
    public interface IAsyncLoader : IRepoLoader
    {
        Task<LoaderResult> LoadAsync(string itemName, LoadContext context);
    }
}
