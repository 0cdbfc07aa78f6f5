using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zenletia.Common.TaskController.Tools.ProgressReporter
{
    /// <summary>
    /// Progress record a running transformation sends to its reporter callback.
    /// </summary>
    [DataContract]
    public class TaskProgressData
    {
        [DataMember]
        public TaskState State { get; set; }

        [DataMember]
        public string TaskName { get; set; }

        /// <summary>
        /// A task name for progress states; for errors, "message|file|line|project|stack trace".
        /// </summary>
        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public int Weight { get; set; }

        [DataMember]
        public int Total { get; set; }

        [DataMember]
        public bool InError { get; set; }

        [DataMember]
        public bool InProjectFinished { get; set; }

        /// <summary>
        /// Missing binaries as "name|value" entries.
        /// </summary>
        [DataMember]
        public List<string> MissingDll { get; set; }

        /// <summary>
        /// The first values line up with TaskProgressEventInfo.TaskState (Setup, info, Started,
        /// Finished, Aborted, Requirements), so a state converts to a task progress state by value.
        /// InProcess and Completed are the wizard's names for Started and InProjectFinished.
        /// </summary>
        public enum TaskState
        {
            Setup = 0,
            ProcessProgress = 1,
            Started = 2,
            InProjectFinished = 3,
            Aborted = 4,
            Requirements = 5,
            CheckFingerprint,
            Binaries,
            NoProjects,
            Beginning,
            FinishedWithErrors,
            InProcess = Started,
            Completed = InProjectFinished
        }
    }
}
