/*
 * Turns task progress reports from a running transformation into view state: a list of weighted
 * phases, a combined percentage, titles, and events for other views. Reports arrive through the
 * nested callback, which passes non-error data to Report and errors to OnError. Report dispatches
 * on the task state to the setup, progress, requirement, binary, fingerprint and abort handlers.
 * Phases subscribe to TaskProgressEvent, so this class mostly publishes events rather than
 * changing phases directly. Each matched phase update publishes OverallProgressEvent, which makes
 * this class raise CurrentProgress again. Init resets the phases, title and error flag when a
 * process starts, finishes or is cancelled.
 */
namespace Zenletia.XMapProgressManager.ViewModel {
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows.Input;
    using Microsoft.Practices.Prism.Commands;
    using Microsoft.Practices.Prism.Events;
    using Microsoft.Practices.Prism.ViewModel;
    using CommonServiceLocator;
    using Zenletia.XMapStudio.Infrastructure;
    using Zenletia.XMapStudio.Infrastructure.Events;
    using System.Collections.ObjectModel;
    using Zenletia.Common.TaskController.Tools.ProgressReporter;

    #endregion

    /// <summary>
    /// Provides progress visualization before, during, and after the transformatoin occured.
    /// </summary>
    public sealed class AdvanceProgressManagerViewModel : ProgressManagerViewModel {
        private readonly IEventAggregator _eventAggregator;
        private bool _detail;
        private string _detailText;
        /// <summary>
        /// Title applied on every ProcessProgress report; it stays null until DefaultTitle is set.
        /// </summary>
        private string defaultTitle;
        private string _title;
        /// <summary>
        /// While false, TaskSetup creates new phases; while true, it republishes setup data to the
        /// existing phases instead.
        /// </summary>
        private bool _setup;

        public string DefaultTitle
        {
            get { return defaultTitle; }
            set { defaultTitle = value; }
        }
        private List<Pair> missingDll;
        /// <summary>
        /// File count handed to the LoadProjectsToAssessTask phase on its next setup, then reset to
        /// 0.
        /// </summary>
        public int FileCount { get; set; }
        /// <summary>
        /// Passed to CancelTransformation when the user cancels; the constructor starts it at -1.
        /// </summary>
        public override int ProcessId { get; set; }


        /// <summary>
        /// Command to go in and out the detail view.
        /// </summary>
        public ICommand DetailCommand { get; private set; }

        /// <summary>
        /// Command to cancell the transformation
        /// </summary>
        public ICommand CancelCommand { get; private set; }

        /// <summary>
        /// Collection with the tasks of the transformation.
        /// </summary>
        private ObservableCollection<PhaseViewModel> _phases = new ObservableCollection<PhaseViewModel>();
        public ObservableCollection<PhaseViewModel> Phases
        {
            get { return _phases; }
            set { _phases = value; }
        }

        /// <summary>
        /// Gets or sets the detail text which indicates in its content the detail state.
        /// </summary>
        /// <value>The detail text.</value>
        public string DetailText {
            get { return _detailText; }
        }

        /// <summary>
        /// Gets or sets the detail.
        /// </summary>
        /// <value>The detail.</value>
        public bool Detail {
            get { return _detail; }
            set {
                _detail = value;
                // The text switches between the hide and detail resource strings on each toggle,
                // and both names are raised so bindings refresh together.
                _detailText = _detail ? Properties.Resources.ProgressManager_Hide : Properties.Resources.ProgressManager_Detail;
                RaisePropertyChanged("Detail");
                RaisePropertyChanged("DetailText");
            }
        }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>The title.</value>
        public string Title {
            get { return _title; }
            set {
                _title = value;
                RaisePropertyChanged("Title");
            }
        }

        /// <summary>
        /// Gets or sets the current stage.
        /// </summary>
        /// <value>The current stage.</value>
        public bool Setup {
            get { return _setup; }
            set {
                _setup = value;
                RaisePropertyChanged("Setup");
            }
        }

        /// <summary>
        /// Gets the overall progress
        /// </summary> 
        public override int CurrentProgress {
            // Weighted mean of the phase percentages: each phase contributes its Progress times
            // its share of the total weight. With weights 30 and 70 at 50% and 100%, the sum is 15
            // + 70 = 85. An empty Phases list yields 0.
            get {
                double progress = 0;
                int totalWeight = 0;
                foreach (var phase in Phases) {
                    totalWeight += phase.Weight;
                }
                foreach (var phase in Phases) {
                    progress += (phase.Progress / 100d) * phase.Weight / totalWeight * 100;
                }
                return Convert.ToInt32(Math.Round(progress));
            }
            // The setter stores the value in the base and raises notifications, but reads always
            // recompute from Phases, so bindings that refresh here show the weighted value.
            set {
                base.CurrentProgress = value;
                RaisePropertyChanged("CurrentProgress");
                RaisePropertyChanged("HasFinished");
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdvanceProgressManagerViewModel"/> class.
        /// </summary>
        public AdvanceProgressManagerViewModel(IEventAggregator eventAggregator) : base(eventAggregator) {
            InError = false;
            _eventAggregator = eventAggregator;
            DetailCommand = new DelegateCommand(DetailProgress);
            CancelCommand = new DelegateCommand(Cancel);
            // Reports from the task controller enter through this callback object.
            TransformationProcessCallback = new ProgressCallback(this);

            // Assigning Detail already sets and raises the detail text; the fields and raises
            // below repeat that and set the initial title without a notification.
            Detail = false;
            _setup = false;
            _detailText = Properties.Resources.ProgressManager_Detail;
            _title = Properties.Resources.ProgressManager_Setup;

            RaisePropertyChanged("Detail");
            RaisePropertyChanged("DetailText");
            // Each phase publishes OverallProgressEvent after a matched update, so this
            // subscription keeps CurrentProgress bindings current.
            OverallProgressEvent overallProgressEvent = eventAggregator.GetEvent<OverallProgressEvent>();
            overallProgressEvent.Subscribe(OverallProgressChanged);
            ProcessId = -1;
        }

        /// <summary>
        /// Adapts the task controller callback to this view model. Non-error data goes to Report
        /// and, when flagged as project finished, also ends the run. Error data goes only to
        /// OnError, so its state is never dispatched.
        /// </summary>
        private class ProgressCallback : ITaskReporterCallback {
            private readonly AdvanceProgressManagerViewModel _progressManager;

            public ProgressCallback(AdvanceProgressManagerViewModel progressManager) {
                _progressManager = progressManager;
            }

            public void Report(TaskProgressData t) {
                if (!t.InError) {
                    _progressManager.Report(t);
                    if (t.InProjectFinished)
                        _progressManager.OnTransformationFinished();
                } else {
                    _progressManager.OnError(t.Message);
                }
            }
        }

        /// <summary>
        /// Show or Hide the Detail
        /// </summary>
        private void DetailProgress() {
            Detail = !Detail;
        }

        /// <summary>
        /// Cancels the transformation
        /// </summary>
        private void Cancel() {
            // The running process is cancelled first, then the abort title and event are shown,
            // and Init then resets the view. Init runs after the abort title is set and replaces
            // it with the setup or error title. Setup is cleared so the next run creates its phases.
            this.ProcessManager.CancelTransformation(this.ProcessId);
            Setup = false;
            OnTransformationAborted();
            Init();
        }


        /// <summary>
        /// Methods to invoke when the overall progress has changed.
        /// </summary>
        public void OverallProgressChanged(OverallProgressEventInfo e) {
            // No data is read from the event; raising the name makes bindings re-read the getter,
            // which recomputes from Phases.
            RaisePropertyChanged("CurrentProgress");
        }

        /// <summary>
        /// Methods to invoke when the Transformation is started.
        /// </summary>
        protected override void OnProcessStarted() {
            // Init runs before the base start handling, so phases and title are already reset.
            Init();
            base.OnProcessStarted();
        }

        private void Init() {
            // InError is read before it is cleared below, so a run that reported an error shows
            // the error title once when it ends or the next one starts.
            if (InError)
                Title = Properties.Resources.ProgressManager_Finish_Error;
            else
                Title = Properties.Resources.ProgressManager_Setup;
            CurrentTaskName = string.Empty;
            // Clearing empties the list, so TaskSetup calls made while Setup is false build a
            // fresh set of phases.
            Phases.Clear();
            InError = false;
            // Setting 0 stores it in the base and raises CurrentProgress and HasFinished.
            CurrentProgress = 0;
        }

        private static bool IsValidTask(string name) {
            // These three task names never get a phase or a setup event.
            return !"SetContextProp".Equals(name) && !"GetContextProp".Equals(name) && !"CreateContext".Equals(name);
        }

        /// <summary>
        /// Methods invoked for each phase when the required setup is available.
        /// </summary>
        /// <param name="name">The name of the task phase.</param>
        /// <param name="weight">The weight of the (sub)task</param>
        /// <param name="subtasks">Number of subtasks.</param>
        public void TaskSetup(string name, int weight, int subtasks) {
            // When Setup is false, a new phase is added with zero subtasks and the subtasks
            // argument is not used. When Setup is true, a Setup event is published instead, so the
            // phase with this name adds the subtasks and takes the weight if it is non-zero.
            if (IsValidTask(name) && !Setup) {
                PhaseViewModel phase = new PhaseViewModel(name, _eventAggregator) { Progress = 0, Weight = weight, CurrentElement = "", Subtasks = 0 };
                Phases.Add(phase);
            } else if (IsValidTask(name) && Setup)
                OnTaskProgress(name, "", weight, subtasks, Zenletia.Common.TaskController.Tools.ProgressReporter.TaskProgressData.TaskState.Setup);

            // The pending FileCount is sent once as extra subtasks for this task. Resetting it to
            // 0 first keeps a later setup of the same task from adding it again. A phase created
            // just above already subscribed in its constructor, so it receives this event too.
            if (FileCount != 0 && name == "LoadProjectsToAssessTask") {
                var c = FileCount;
                FileCount = 0;
                OnTaskProgress(name, "", weight, c, Zenletia.Common.TaskController.Tools.ProgressReporter.TaskProgressData.TaskState.Setup);
            }
        }

        private void OnTaskProgress(string name, string current, int weight, int subtasks, Zenletia.Common.TaskController.Tools.ProgressReporter.TaskProgressData.TaskState state) {
            TaskProgressEvent taskProgressEvent = _eventAggregator.GetEvent<TaskProgressEvent>();
            // The state is cast between two enum types, which relies on their numeric values
            // matching.
            taskProgressEvent.Publish(new TaskProgressEventInfo { Task = name, Current = current, Weight = weight, Subtasks = subtasks, State = (TaskProgressEventInfo.TaskState)state });
        }

        /// <summary>
        /// Invokes when the progress has change
        /// </summary>
        public override void OnProgress(string message) {
            Title = defaultTitle;
            base.OnProgress(message);
        }

        /// <summary>
        /// Invokes when an error is reported.
        /// </summary>
        /// <param name="errorDescription">Description of the error</param>
        public void OnError(string errorDescription) {
            // Fields are pipe-separated in the order message, file, line, project, stack trace,
            // and missing trailing fields become empty. For example "Bad ref|A.cs|12" gives
            // message "Bad ref", file "A.cs", line "12", and an empty project and stack trace.
            // Split returns at least one element, so the message comes from the first part.
            var errorDetail = errorDescription.Split('|');
            string message = errorDetail.Length >= 1 ? errorDetail[0] : errorDescription,
                   file = errorDetail.Length >= 2 ? errorDetail[1] : string.Empty,
                   line = errorDetail.Length >= 3 ? errorDetail[2] : string.Empty,
                   project = errorDetail.Length >= 4 ? errorDetail[3] : string.Empty,
                   stackTrace = errorDetail.Length >= 5 ? errorDetail[4] : string.Empty;

            EWI error = new EWI { Type = EWI.EWIType.Error, InmediateDisplay = true, Message = message, File = file, Line = line, Project = project, StackTrace = stackTrace };
            EWIReporter.Publish(error, _eventAggregator);

            // InError stays set until Init runs, which picks the error title from it.
            InError = true;
            Zenletia.Common.TaskController.Tools.EventLogger.EventLogger.ErrorProcess(new Exception(errorDescription));
        }

        /// <summary>
        /// Invokes when the process has been cancelled
        /// </summary>
        public override void OnTransformationAborted() {
            base.OnTransformationAborted();
            // The abort title is set after the base handler runs, so it is the title in place when
            // OnProcessAborted follows.
            Title = Properties.Resources.ProgressManager_Abort;
            OnProcessAborted();
        }

        public override void OnTransformationFinished() {
            // Init must run before closing because it reads InError before clearing it, so a
            // failed run ends with the error title. Init also sets CurrentProgress back to 0 after
            // the TotalTasks value set here.
            CurrentProgress = TotalTasks;
            CurrentTaskName = "";
            Setup = false;
            Init();
            CloseCommand.Execute(null);
        }


        public override void Report(Zenletia.Common.TaskController.Tools.ProgressReporter.TaskProgressData t) {

            // States not listed here are ignored. Setup and Started become events that the phases
            // consume. Aborted clears Setup so the next run builds its phases again.
            switch (t.State) {
                case Zenletia.Common.TaskController.Tools.ProgressReporter.TaskProgressData.TaskState.CheckFingerprint:
                    OnFingerprint(t.Message);
                    break;
                case Zenletia.Common.TaskController.Tools.ProgressReporter.TaskProgressData.TaskState.Binaries:
                    OnBinaries(t.MissingDll);
                    break;
                case Zenletia.Common.TaskController.Tools.ProgressReporter.TaskProgressData.TaskState.Requirements:
                    OnRequirements(t);
                    break;
                case Zenletia.Common.TaskController.Tools.ProgressReporter.TaskProgressData.TaskState.NoProjects:
                    OnNoProjects(t);
                    break;
                case Zenletia.Common.TaskController.Tools.ProgressReporter.TaskProgressData.TaskState.ProcessProgress:
                    OnProgress(t.Message);
                    break;
                case Zenletia.Common.TaskController.Tools.ProgressReporter.TaskProgressData.TaskState.Setup:
                    TaskSetup(t.TaskName, t.Weight, t.Total);
                    break;
                case Zenletia.Common.TaskController.Tools.ProgressReporter.TaskProgressData.TaskState.Started:
                    OnTaskProgress(t.TaskName, t.Message, t.Weight, t.Total, t.State);
                    break;
                case Zenletia.Common.TaskController.Tools.ProgressReporter.TaskProgressData.TaskState.Aborted:
                    Setup = false;
                    OnTransformationAborted();
                    break;
                case Zenletia.Common.TaskController.Tools.ProgressReporter.TaskProgressData.TaskState.InProjectFinished:
                    // Publishes only when the flag on the data is also set.
                    if (t.InProjectFinished)
                        OnTaskProgress(t.TaskName, t.Message, t.Weight, t.Total, t.State);
                    break;
            }
        }

        private void OnNoProjects(Zenletia.Common.TaskController.Tools.ProgressReporter.TaskProgressData t) {
            var conversionProgressEvent = _eventAggregator.GetEvent<ConversionProgressEvent>();
            // The task data is not used; only the event type is sent.
            conversionProgressEvent.Publish(new ConversionProgressEventInfo { EventType = ConversionProgressEventInfo.ConversionProgressEventType.NoProjects });
        }

        private void OnRequirements(Zenletia.Common.TaskController.Tools.ProgressReporter.TaskProgressData t) {
            // An empty message publishes the requirements event without a count; otherwise Count
            // carries t.Total.
            if (string.IsNullOrEmpty(t.Message)) {
                var conversionProgressEvent = _eventAggregator.GetEvent<ConversionProgressEvent>();
                conversionProgressEvent.Publish(new ConversionProgressEventInfo() { EventType = ConversionProgressEventInfo.ConversionProgressEventType.Requirements });
            } else {
                var conversionProgressEvent = _eventAggregator.GetEvent<ConversionProgressEvent>();
                conversionProgressEvent.Publish(new ConversionProgressEventInfo() { Count = t.Total, EventType = ConversionProgressEventInfo.ConversionProgressEventType.Requirements });
            }
        }

        private void OnBinaries(List<string> list) {
            List<Pair> binaries = new List<Pair>();
            // Each entry is split on '|'. Entries with fewer than two parts are dropped and parts
            // after the second are ignored, so "a.dll|b|c" becomes Pair("a.dll", "b").
            foreach (var component in list) {
                var info = component.Split('|');
                if (info.Length > 1)
                    binaries.Add(new Pair(info[0], info[1]));
            }
            // The list is assigned before the event is published, so subscribers reading
            // MissingDll see the new list.
            MissingDll = binaries;

            var conversionProgressEvent = _eventAggregator.GetEvent<ConversionProgressEvent>();
            conversionProgressEvent.Publish(new ConversionProgressEventInfo { EventType = ConversionProgressEventInfo.ConversionProgressEventType.Binaries });
        }

        private void OnFingerprint(string fingerprint) {
            // The license manager is resolved from the service locator on each fingerprint report.
            var licenseManager = ServiceLocator.Current.GetInstance<ILicenseManager>();
            if (!licenseManager.ValidateFingerPrint(MapModule, fingerprint)) {
                // An invalid fingerprint aborts the run first, then publishes an Invalid license
                // request.
                OnTransformationAborted();
                LicenseRequestEvent licenseRequestEvent = _eventAggregator.GetEvent<LicenseRequestEvent>();
                licenseRequestEvent.Publish(new LicenseRequestEvent.LicenseRequestInfo() { EventType = LicenseRequestEvent.LicenseRequestInfo.LicenseEventType.Invalid });
            }
        }


        public List<Pair> MissingDll {
            get { return missingDll; }
            set {
                missingDll = value;
                RaisePropertyChanged("MissingDll");
            }
        }

        /// <summary>
        /// Two-string holder for the MissingDll entries; the parameterless constructor leaves both
        /// strings null.
        /// </summary>
        public class Pair {
            public Pair() { }

            public Pair(string item1, string item2) {
                this.Item1 = item1;
                this.Item2 = item2;
            }

            public string Item1 { get; set; }
            public string Item2 { get; set; }
        }
    }
}
