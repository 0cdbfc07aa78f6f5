// Part of the transformation process stand-in (see Program.cs).
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;
using Miberia.MigrationTool.Communication;
using Zenletia.Common.TaskController.Tools.ProgressReporter;

namespace TransformationProcess
{
    /// <summary>
    /// One instance serves the wizard's single session; calls run concurrently so Cancel and Kill
    /// arrive while the tasks are reported from a worker thread.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class TransformationProcessService : ITransformationProcess
    {
        const string Ns = "http://schemas.microsoft.com/developer/msbuild/2003";

        private volatile bool _canceled;

        public readonly ManualResetEvent Stopped = new ManualResetEvent(false);

        public void Start(string configurationFileContent)
        {
            var callback = OperationContext.Current.GetCallbackChannel<ITransformationProcessCallback>();
            OperationContext.Current.Channel.Closed += (s, e) => Stopped.Set();
            OperationContext.Current.Channel.Faulted += (s, e) => Stopped.Set();
            new Thread(() => Run(configurationFileContent, callback)) { IsBackground = true }.Start();
        }

        public void Cancel()
        {
            _canceled = true;
        }

        public void Kill()
        {
            _canceled = true;
            Stopped.Set();
        }

        /// <summary>
        /// Tasks are the elements inside the script's Targets, in document order; each gets a Setup
        /// report first, then a Beginning report as it runs.
        /// </summary>
        private void Run(string configuration, ITransformationProcessCallback callback)
        {
            try
            {
                var script = XDocument.Parse(configuration);
                var properties = script.Root.Element(XName.Get("PropertyGroup", Ns));
                var tasks = script.Root.Elements(XName.Get("Target", Ns)).SelectMany(t => t.Elements()).Select(e => e.Name.LocalName).ToList();
                string log = null;
                if (properties != null && (bool?)properties.Element(XName.Get("CreateLog", Ns)) == true)
                    log = Path.Combine((string)properties.Element(XName.Get("TargetDirectory", Ns)), "MigrationLog.txt");

                foreach (var task in tasks)
                    callback.Report(new TaskProgressData { State = TaskProgressData.TaskState.Setup, TaskName = task, Weight = 1, Total = 1 });

                foreach (var task in tasks)
                {
                    if (_canceled)
                        return;
                    if (log != null)
                        File.AppendAllText(log, task + Environment.NewLine);
                    callback.Report(new TaskProgressData { State = TaskProgressData.TaskState.Beginning, TaskName = task, Message = task });
                }

                if (!_canceled)
                    callback.Report(new TaskProgressData { State = TaskProgressData.TaskState.InProjectFinished, InProjectFinished = true });
            }
            catch (Exception)
            {
                // The wizard is gone or the script is unreadable: nothing is left to report to.
                Stopped.Set();
            }
        }
    }
}
