/*
 * Declares starting a transformation for a map module, and stopping or cancelling it, either
 * outright or by numeric id.
 */
namespace Zenletia.XMapStudio.Infrastructure
{
    public interface IProcessManager
    {
        void StartTransformation(IMapModule mapModule);
        void CancelTransformation();
        void CancelTransformation(int id);
        void StopTransformation();
    }
}
