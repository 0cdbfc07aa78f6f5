/*
 * Declares asynchronous access to the package catalogue: listing extensions and map modules, and
 * downloading one of either by id for a string result.
 */
using Zenletia.XMap.XMapModel;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenletia.XMapStudio.Infrastructure
{
    public interface IUpdateManagerService
    {
        Task<List<ExtensionPackage>> GetExtensions();
        Task<List<MapModulePackage>> GetMapModules();
        Task<string> DownloadMapModule(string id);
        Task<string> DownloadExtension(string id);
    }
}
