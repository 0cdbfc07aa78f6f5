/*
 * Tracks the progress of a task-based conversion for a WPF view. SetupProgress reads MSBuild-style
 * project XML to list task names and set the total, and Start clears error state and publishes
 * Started. OnProgress advances the count per reported task, and OnTransformationFinished or
 * OnTransformationAborted ends the run. Closing publishes Finished or Aborted, tagged with
 * ProcessId, through the shared event aggregator. ProgressCallback hands ITaskReporterCallback
 * reports to this instance.
 */
using System;
using System.Collections.Generic;
using Zenletia.XMapStudio.Infrastructure;
using Microsoft.Practices.Prism.ViewModel;
using System.Windows.Input;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Events;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml;
using Zenletia.XMapProgressManager;
using Zenletia.Common.TaskController.Tools.ProgressReporter;

namespace Zenletia.XMapProgressManager.ViewModel
{
	public partial class ProgressManagerViewModel : NotificationObject, IProgressManager
	{
		ICommand _closeCommand;
		int _currentProgress = 0;
		IEventAggregator _eventAggregator;

		int _totalTasks;
		string _currentTaskName;
        IList<string> _tasks = new List<string>();
        /// <summary>
        /// MSBuild project XML namespace. SetupProgress maps it to the mb prefix so the XPath can
        /// match namespaced elements.
        /// </summary>
        const string Ns = "http://schemas.microsoft.com/developer/msbuild/2003";


        public string TaskProcessingText { get; set; }
        public ICommand CloseCommand { get { return _closeCommand; } }


        public virtual int ProcessId { get; set; }
        public IProcessManager ProcessManager { get; set; }
		public IList<string> Tasks { get { return _tasks; } }
		public string CurrentTaskMessage
		{
			get
			{
				// A null or whitespace name yields an empty message. For example, "Transform"
				// gives "Executing: Transform".
				if (String.IsNullOrWhiteSpace(_currentTaskName))
					return string.Empty;
				else
					return String.Format("Executing: {0}", _currentTaskName);
			}
		}

		public string CurrentTaskName
		{
			get { return _currentTaskName; }
			set
			{
				_currentTaskName = value;
				RaisePropertyChanged("CurrentTaskName");
				// CurrentTaskMessage is derived from the name, so it is announced together with
				// it.
				RaisePropertyChanged("CurrentTaskMessage");
			}
		}
		public int TotalTasks
		{
			get { return _totalTasks; }
			set
			{
				_totalTasks = value;
				RaisePropertyChanged("TotalTasks");
				RaisePropertyChanged("HasFinished");
			}
		}
		public virtual int CurrentProgress
		{
			get { return _currentProgress; }
			set
			{
				_currentProgress = value;
				RaisePropertyChanged("CurrentProgress");
				RaisePropertyChanged("HasFinished");
			}
		}

		public bool HasFinished
		{
			// True once the count equals the total or an error is flagged. Before setup both
			// values are 0, and a setup with no valid tasks also reads as finished.
			get
			{ return CurrentProgress == TotalTasks || InError; }
        }
        
        /// <summary>
        /// Plain auto-property with no change notification; Abort and OnTransformationAborted
        /// raise HasFinished themselves.
        /// </summary>
        public bool InError { get; set; }
        public IMapModule MapModule { get; set; }
        public ITaskReporterCallback TransformationProcessCallback { get; protected set; }

		public ProgressManagerViewModel(IEventAggregator eventAggregator)
		{
			_eventAggregator = eventAggregator;
            this.TransformationProcessCallback = new ProgressCallback(this);
            _closeCommand = new DelegateCommand(CloseProgressManager);
            this.ProcessId = -1;
		}

        /// <summary>
        /// Adapter exposing only ITaskReporterCallback; each Report call is forwarded to the owning
        /// view model's Report.
        /// </summary>
        private class ProgressCallback : ITaskReporterCallback
        {
            private ProgressManagerViewModel _progressManager;


            public ProgressCallback(ProgressManagerViewModel progressManager)
            {
                this._progressManager = progressManager;                
            }

            public void Report(TaskProgressData t)
            {
                _progressManager.Report(t);
            }
        }

        public void SetupProgress(string configuration)
        {
            // DTDs are ignored and no resolver is set, so external references in the configuration
            // are not resolved.
            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            XDocument configurationContent;
            using (var reader = XmlReader.Create(new StringReader(configuration), readerSettings))
                configurationContent = XDocument.Load(reader);
            var nameTable = new NameTable();
            var xmlns = new XmlNamespaceManager(nameTable);
            xmlns.AddNamespace("mb", Ns);
			// Clearing first lets SetupProgress run again without duplicating entries.
			_tasks.Clear();
            // Every direct child of each Target counts as a task. For children CreateContext,
            // Transform and Validate, the list becomes Transform, Validate and TotalTasks is 2. A
            // repeated name is counted each time it appears.
            foreach (var element in configurationContent.XPathSelectElements("/mb:Project/mb:Target/*", xmlns))
            {
                if (IsValidTask(element.Name.LocalName))
                    _tasks.Add(element.Name.LocalName);
            }
            TotalTasks = _tasks.Count;
        }

        public void Start()
        {
            // InError is cleared before CurrentProgress is set, so the HasFinished notification
            // raised by that setter reflects the cleared error.
            InError = false;
            CurrentProgress = 0;
            OnProcessStarted();
        }

		public void Abort()
		{
			InError = true;
			RaisePropertyChanged("HasFinished");
		}		
		
		static bool IsValidTask(string name)
		{
			// Context setup steps are excluded both when counting tasks and when counting
			// progress, which keeps the two counts in step.
			return !"SetContextProp".Equals(name) && !"CreateContext".Equals(name);
		}

        
        void CloseProgressManager()
        {
            if (!InError)
                OnProcessFinished();
            else
                OnProcessAborted();
        }

        protected virtual void OnProcessStarted()
        {
            _eventAggregator.GetEvent<ConversionProgressEvent>().Publish(new ConversionProgressEventInfo { ProcessID = this.ProcessId, EventType = ConversionProgressEventInfo.ConversionProgressEventType.Started });
        }

        protected virtual void OnProcessFinished()
        {
            _eventAggregator.GetEvent<ConversionProgressEvent>().Publish(new ConversionProgressEventInfo { ProcessID = this.ProcessId, EventType = ConversionProgressEventInfo.ConversionProgressEventType.Finished });
        }

        protected virtual void OnProcessAborted()
        {
            _eventAggregator.GetEvent<ConversionProgressEvent>().Publish(new ConversionProgressEventInfo { ProcessID = this.ProcessId, EventType = ConversionProgressEventInfo.ConversionProgressEventType.Aborted });
        }

        public virtual void OnTransformationFinished()
        {
            if (!InError)
            {
                // Forcing the count to the total makes HasFinished true even if some progress
                // messages were filtered or missed. Executing CloseCommand then publishes
                // Finished. When InError is set, nothing happens here.
                CurrentProgress = TotalTasks;
                CurrentTaskName = "";
                CloseCommand.Execute(null);
            }
        }


        public virtual void OnTransformationAborted()
        {
            InError = true;
            RaisePropertyChanged("HasFinished");
        }


        public virtual void OnProgress(string message)
        {
            // Only names that pass IsValidTask advance the count, matching how TotalTasks was
            // computed. For example, with TotalTasks 2, two valid messages bring CurrentProgress
            // to 2 and HasFinished to true.
            if (IsValidTask(message))
            {
                CurrentTaskName = message;
                CurrentProgress++;
            }
        }
    }
}
