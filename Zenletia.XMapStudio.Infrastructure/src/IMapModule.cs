using System;
using System.Collections.Generic;
using Zenletia.XMap.XMapModel;
using Zenletia.XMapStudio.Infrastructure.Solution;
using Zenletia.XMapStudio.Infrastructure.ViewModels;


namespace Zenletia.XMapStudio.Infrastructure
{
    // IMapModule Interfaz para la definición de los métodos de los Módulos.
    public interface IMapModule
    {
        /// <summary>
        /// Contract every installable module implements: its package data, its keys, the solution
        /// it works on, and its progress tracking.
        /// </summary>
        MapModulePackage MapModulePackage { get; }
        string ModuleKey { get; }
        string LicenseKey { get; }

        /// <summary>
        /// Gets or sets the current solution.
        /// </summary>
        Solution.Solution CurrentSolution { get; set; }

        IProgressManager ProgressManager { get; }

        event EventHandler ModuleActivated;

        /// <summary>
        /// Returns the module's configuration as a single string.
        /// </summary>
        string GetConfiguration();

        /// <summary>
        /// Get all the guids of the Helper's used by this module.
        /// </summary>
        List<string> GetHelpersGuids(string foldername = null);

        /// <summary>
        /// Gets the available extensions for the specific project type.
        /// </summary>
        /// <returns>List of names of the extensions.</returns>
        IList<ExtensionPackage> GetAvailableExtensions();

        /// <summary>
        /// Defaults the properties.
        /// </summary>
        IList<ConfigProperty> DefaultProperties();

        /// <summary>
        /// Activates the module; implementations are expected to raise ModuleActivated.
        /// </summary>
        void Activate();

        /// <summary>
        /// Marks a module that has been uninstalled while its instance is still loaded.
        /// </summary>
        bool Uninstalled { get; set; }
    }
}
