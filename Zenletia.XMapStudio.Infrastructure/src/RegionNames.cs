/*
 * Holds the region names as constants, so every registration and lookup of the main, ribbon tab,
 * busy content and module properties regions uses the same string.
 */
namespace Zenletia.XMapStudio.Infrastructure
{
    public static class RegionNames
    {
        public const string MainRegion = "MainRegion";
        public const string RibbonTabRegion = "RibbonTabRegion";
        public const string BusyContentRegion = "BusyContentRegion";
        public const string MapModulePropertiesRegion = "MapModulePropertiesRegion";
    }
}
