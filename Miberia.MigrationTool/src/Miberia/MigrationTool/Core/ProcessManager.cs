using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Xml.Linq;
using CommonServiceLocator;
using Microsoft.Practices.Prism.Events;
using Miberia.MigrationTool.Communication;
using Zenletia.Common.TaskController.Tools.ProgressReporter;
using Zenletia.XMapProgressManager;
using Zenletia.XMapStudio.Infrastructure;

namespace Miberia.MigrationTool.Core
{
    /// <summary>
    /// Runs one migration in the transformation process: fills the configuration script with the
    /// project and target, starts the process, connects to it over a named pipe and hands each of
    /// its reports to the progress manager.
    /// </summary>
    public class ProcessManager
    {
        const string Ns = "http://schemas.microsoft.com/developer/msbuild/2003";

        /// <summary>
        /// The transformation process's program, next to this assembly.
        /// </summary>
        const string ProcessFileName = "TransformationProcess.exe";

        private readonly string _project;
        private readonly string _targetDirectory;
        private readonly bool _createLog;
        private readonly bool _createReport;
        private readonly bool _createSolution;

        private Process _process;
        private TransformationProcessClient _client;
        private IProgressManager _progressManager;

        public ProcessManager(string project, string targetDirectory, bool createLog, bool createReport, bool createSolution)
        {
            _project = project;
            _targetDirectory = targetDirectory;
            _createLog = createLog;
            _createReport = createReport;
            _createSolution = createSolution;
        }

        /// <summary>
        /// configurationFile is relative to this assembly's folder. The process prints one line once
        /// its endpoint is open, so the client connects only after that.
        /// </summary>
        public void StartTransformation(IProgressManager progressManager, string configurationFile)
        {
            _progressManager = progressManager;
            var directory = Path.GetDirectoryName(typeof(ProcessManager).Assembly.Location);
            var configuration = FillConfiguration(File.ReadAllText(Path.Combine(directory, configurationFile)));
            progressManager.SetupProgress(configuration);

            var address = "net.pipe://localhost/TransformationProcess/" + Guid.NewGuid().ToString("N");
            _process = Process.Start(new ProcessStartInfo(Path.Combine(directory, ProcessFileName), address)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            });
            _process.StandardOutput.ReadLine();

            progressManager.ProcessId = _process.Id;
            _client = new TransformationProcessClient(new InstanceContext(new ProcessCallback(this)), new NetNamedPipeBinding(), new EndpointAddress(address));
            ExecutionProcessHelper.Current = this;
            progressManager.Start();
            _client.Start(configuration);
        }

        /// <summary>
        /// Asks the process to end, drops the connection and kills the process if it is still
        /// there.
        /// </summary>
        public void StopTransformation()
        {
            if (ExecutionProcessHelper.Current == this)
                ExecutionProcessHelper.Current = null;

            if (_client != null)
            {
                try
                {
                    _client.Kill();
                }
                catch (Exception)
                {
                }
                _client.Abort();
                _client = null;
            }

            if (_process != null)
            {
                if (!_process.WaitForExit(2000))
                    _process.Kill();
                _process.Dispose();
                _process = null;
            }
        }

        /// <summary>
        /// Stops the tasks of the running process and publishes RequestCancellation for its run.
        /// </summary>
        public void CancelTransformation()
        {
            if (_client != null)
                _client.Cancel();
            Publish(ConversionProgressEventInfo.ConversionProgressEventType.RequestCancellation);
            StopTransformation();
        }

        private string FillConfiguration(string configuration)
        {
            var script = XDocument.Parse(configuration);
            var properties = script.Root.Element(XName.Get("PropertyGroup", Ns));
            properties.SetElementValue(XName.Get("SourceProject", Ns), _project);
            properties.SetElementValue(XName.Get("TargetDirectory", Ns), _targetDirectory);
            properties.SetElementValue(XName.Get("CreateLog", Ns), _createLog);
            properties.SetElementValue(XName.Get("CreateReport", Ns), _createReport);
            properties.SetElementValue(XName.Get("CreateSolution", Ns), _createSolution);
            return script.ToString();
        }

        private void Publish(ConversionProgressEventInfo.ConversionProgressEventType eventType)
        {
            ServiceLocator.Current.GetInstance<IEventAggregator>()
                .GetEvent<ConversionProgressEvent>()
                .Publish(new ConversionProgressEventInfo { ProcessID = _progressManager.ProcessId, EventType = eventType });
        }

        /// <summary>
        /// Receives the process's reports on the thread that connected (the window's), passes them
        /// to the progress manager and, once the project is finished, publishes Completed.
        /// </summary>
        private class ProcessCallback : ITransformationProcessCallback
        {
            private readonly ProcessManager _processManager;

            public ProcessCallback(ProcessManager processManager)
            {
                _processManager = processManager;
            }

            public void Report(TaskProgressData t)
            {
                _processManager._progressManager.TransformationProcessCallback.Report(t);
                if (t.InProjectFinished)
                    _processManager.Publish(ConversionProgressEventInfo.ConversionProgressEventType.Completed);
            }
        }
    }
}
