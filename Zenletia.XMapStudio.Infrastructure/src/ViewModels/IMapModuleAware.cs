/*
 * Declares a settable map module for view models that work with a module.
 */
namespace Zenletia.XMapStudio.Infrastructure.ViewModels
{
    public interface IMapModuleAware
    {
        IMapModule MapModule { set; get; }
    }
}
