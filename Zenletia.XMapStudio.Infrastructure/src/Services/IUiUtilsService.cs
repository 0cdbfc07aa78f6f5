/*
 * Declares a single UI helper that closes the backstage view.
 */
namespace Zenletia.XMapStudio.Infrastructure.Services
{
    public interface IUiUtilsService
    {
        void CloseBackStage();
    }
}
