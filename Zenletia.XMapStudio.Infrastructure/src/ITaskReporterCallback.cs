/*
 * Declares a single callback that receives task progress data.
 */
namespace Zenletia.XMapStudio.Infrastructure
{
    public interface ITaskReporterCallback
    {
        void Report(Common.TaskController.Tools.ProgressReporter.TaskProgressData t);
    }
}
