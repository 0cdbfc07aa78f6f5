/*
 * Adapts task progress reports from the transformation into a progress window's state. Report
 * dispatches each TaskProgressData by state: setup reports create phase entries or republish setup
 * details, and in-process and completed reports are republished as TaskProgressEvent through the
 * shared event aggregator. Completed tasks also advance CurrentProgress, and a report flagged as
 * the project's end resets the window and closes it. Errors arrive as pipe-separated text that is
 * split into fields and published as EWI entries.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.Practices.Prism.Events;
using Zenletia.XMapProgressManager;
using Zenletia.XMapProgressManager.ViewModel;
using EventAggregator = Microsoft.Practices.Prism.Events.EventAggregator;
using Zenletia.Common.TaskController.Tools.ProgressReporter;
using Zenletia.XMapStudio.Infrastructure.Events;
using Zenletia.Common.TaskController.Tools.EventLogger;

namespace Miberia.MigrationTool.ViewModel
{
    public class WP8UWPProgressManagerViewModel : ProgressManagerViewModel
    {
        /// <summary>
        /// Shared with PhaseViewModel instances and used for all publishing, so phases and this
        /// view model see the same events.
        /// </summary>
        private IEventAggregator _eventAggregator;
        private ObservableCollection<PhaseViewModel> _phases
        { 
            get; 
            set; 
        }
        private string _title;
        private string defaultTitle;
        private bool _setup;

        public WP8UWPProgressManagerViewModel(IEventAggregator eventAggregator) : base(eventAggregator)
        {
            this._eventAggregator = eventAggregator;
            this.Phases = new ObservableCollection<PhaseViewModel>();
            // The handler only raises a CurrentProgress change so bound views re-read the value.
            eventAggregator.GetEvent<OverallProgressEvent>().Subscribe(OverallProgressChanged);
        }

        public string Title
        {
            get { return this._title; }
            set 
            {
                this._title = value;
                this.RaisePropertyChanged("Title");
            }
        }

        public bool Detail
        {
            get { return false; }
        }

        public string DefaultTitle
        {
            get { return this.defaultTitle; }
            set { this.defaultTitle = value; }
        }

        public bool Setup
        {
            get { return _setup; }
            set
            {
                this._setup = value;
                this.RaisePropertyChanged("Setup");
            }
        }

        public override void Report(TaskProgressData data)
        {
            switch (data.State)
            {
                case TaskProgressData.TaskState.Beginning:
                    this.OnProgress(data.Message);

                    break;
                case TaskProgressData.TaskState.Setup:
                    TaskSetup(data.TaskName, data.Weight, data.Total);

                    break;
                case TaskProgressData.TaskState.InProcess:
                    this.OnTaskProgress(data.TaskName, data.Message, data.Weight, data.Total, data.State);

                    break;
                case TaskProgressData.TaskState.FinishedWithErrors:
                    this.OnTransformationAborted();

                    break;
                case TaskProgressData.TaskState.Completed:
                    if (data.InProjectFinished)
                    {
                        this.OnTaskProgress(data.TaskName, data.Message, data.Weight, data.Total, data.State);   
                    }

                    // Each completed task adds an equal integer share of 100; with TotalTasks = 3
                    // each adds (int)33.33 = 33, so three completions reach 99, not 100.
                    this.CurrentProgress += (int) (100 / (double) this.TotalTasks);

                    break;
            }

            // Checked after the switch so a final report is first handled by its state; returning
            // here means an error flag on that same report is not passed to OnError.
            if (data.InProjectFinished)
            {
                this.OnTransformationFinished();

                return;
            }

            if (data.InError)
            {
                this.OnError(data.Message);
            }
        }

        /// <summary>
        /// The state is cast by numeric value, so TaskProgressEventInfo.TaskState has to keep the
        /// same values as TaskProgressData.TaskState for the published state to be correct.
        /// </summary>
        private void OnTaskProgress(string name, string current, int weight, int subtasks, TaskProgressData.TaskState state)
        {
            _eventAggregator.GetEvent<TaskProgressEvent>().Publish(
                new TaskProgressEventInfo
                {
                    Task     = name,
                    Current  = current,
                    Weight   = weight,
                    Subtasks = subtasks,
                    State    = (TaskProgressEventInfo.TaskState)state
                });
        }

        public override void OnProgress(string message)
        {
            // Restores the default heading each time progress starts, overwriting any finish or
            // error title set by Init.
            this.Title = this.defaultTitle;

            base.OnProgress(message);
        }

        public void TaskSetup(string name, int weight, int subtasks)
        {
            // IsValidTask always returns true, so only Setup decides the branch. While it is
            // false, each setup report adds a new phase starting at zero progress with Subtasks 0,
            // regardless of the reported count. Once Setup is true, the same report is republished
            // as a Setup-state event carrying the subtask count instead.
            if (IsValidTask(name) && !Setup)
            {
                PhaseViewModel tvm = new PhaseViewModel(name, this._eventAggregator)
                {
                    Progress = 0,
                    Weight = weight,
                    CurrentElement = "",
                    Subtasks = 0
                };
                this.Phases.Add(tvm);
            }
            else if (IsValidTask(name) && Setup)
            {
                this.OnTaskProgress(name, "", weight, subtasks, TaskProgressData.TaskState.Setup);
            }
        }

        private bool IsValidTask(string name)
        {
            return true;
        }

        public ObservableCollection<PhaseViewModel> Phases
        {
            get { return _phases; }
            set { _phases = value; }
        }

        private void OnWarning(string warningDescription)
        {
            var parts = warningDescription.Split('|');
            var description = parts.Length >= 1 ? parts[0] : warningDescription;
            var filePath = parts.Length >= 2 ? parts[1] : string.Empty;
            var line = parts.Length >= 3 ? parts[2] : string.Empty;
            var project = parts.Length >= 4 ? parts[3] : string.Empty;
            var stack = parts.Length >= 5 ? parts[4] : string.Empty;

            EWIReporter.Publish(
                    new EWI()
                    {
                        Type = EWI.EWIType.Warning,
                        InmediateDisplay = true,
                        Message = description,
                        File = filePath,
                        Line = line,
                        Project = project,
                        StackTrace = stack
                    },
                    this._eventAggregator
                );

            this.InError = true;
            EventLogger.ErrorProcess(new Exception(warningDescription));
        }

        private void OnError(string errorDescription)
        {
            // Expected form is description|file|line|project|stack; missing trailing fields become
            // empty and fields past the fifth are ignored. For "Missing type|Page.xaml|14",
            // Message is "Missing type", File "Page.xaml", Line "14", Project and StackTrace
            // empty. Split always returns at least one element, so parts[0] is always present.
            var parts = errorDescription.Split('|');
            var description = parts.Length >= 1 ? parts[0] : errorDescription;
            var filePath = parts.Length >= 2 ? parts[1] : string.Empty;
            var line = parts.Length >= 3 ? parts[2] : string.Empty;
            var project = parts.Length >= 4 ? parts[3] : string.Empty;
            var stack = parts.Length >= 5 ? parts[4] : string.Empty;

            EWIReporter.Publish(
                    new EWI()
                    {
                        Type = EWI.EWIType.Error,
                        InmediateDisplay = true,
                        Message = description,
                        File = filePath,
                        Line = line,
                        Project = project,
                        StackTrace = stack
                    },
                    this._eventAggregator
                );

            // Marks the run as failed so Init picks the error title when the transformation
            // finishes.
            this.InError = true;
            EventLogger.ErrorProcess(new Exception(errorDescription));
        }

        public override void OnTransformationFinished()
        {
            // Order matters: Init reads InError to choose the title before clearing it. It also
            // resets CurrentProgress to 0 and CurrentTaskName, so the view model is ready for
            // another run before the close command runs.
            this.CurrentProgress = this.TotalTasks;
            this.CurrentTaskName = "";
            this.Setup = false;
            Init();
            this.CloseCommand.Execute(null);
        }

        private void Init()
        {
            if (this.InError)
            {
                this.Title = Zenletia.XMapProgressManager.Resources.ProgressManager_Finish_Error;
            }
            else
            {
                this.Title = Zenletia.XMapProgressManager.Resources.ProgressManager_Setup;
            }

            this.CurrentTaskName = string.Empty;
            this.InError = false;
            this.CurrentProgress = 0;
        }

        public void OverallProgressChanged(OverallProgressEventInfo e)
        {
            RaisePropertyChanged("CurrentProgress");
        }

    }
}
