/*
 * Declares progress tracking for one map module's transformation. It holds task totals and current
 * progress, error and finished flags, and a callback that receives task reports. It also declares
 * setup from a configuration string, plus Start and Abort.
 */
namespace Zenletia.XMapStudio.Infrastructure
{
    public interface IProgressManager
    {
        int ProcessId { get; set; }
        IProcessManager ProcessManager { get; set; }
        ITaskReporterCallback TransformationProcessCallback { get; }

        int TotalTasks { get; set; }

        int CurrentProgress { get; set; }

        bool InError { get; }

        bool HasFinished { get; }

        IMapModule MapModule { get; set; }

        void SetupProgress(string configuration);

        void Start();

        void Abort();
    }
}
