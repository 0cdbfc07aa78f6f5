/*
 * Declares management of map modules and extensions by id. It lists installed packages, with a
 * separate call for modules found on disk. It fetches available packages and installs them
 * asynchronously, uninstalls them synchronously, and looks up a single extension or module.
 */
using Zenletia.XMap.XMapModel;
using System.Collections.Generic;
using System.Threading.Tasks;



namespace Zenletia.XMapStudio.Infrastructure
{
    public interface IMapModuleManager
    {
        IList<IMapModule> MapModules { get; }


        IList<ExtensionPackage> GetInstalledExtensions();

        IList<MapModulePackage> GetInstalledMapModules();

        IList<MapModulePackage> GetInstalledMapModulesFromDisk();


        Task InstallMapModule(string id);
        Task InstallExtension(string id);


        void UninstallMapModule(string id);
        void UninstallExtension(string id);

        Task<List<ExtensionPackage>> GetExtensions();

        Task<List<MapModulePackage>> GetMapModules();

        ExtensionPackage GetExtension(string id);

        bool IsExtensionInstalled(string extensionId);

        IMapModule GetMapModule(string id);
    }
}
