/*
 * Drives a dialog that migrates the project selected in Solution Explorer into a new output
 * directory. The constructor loads display texts through the data service callback, sets the
 * starting flags, wires the commands and subscribes to progress and error/warning events. Loading
 * a project gathers it, its qualifying project references, the solution path and a free output
 * folder. Migrate checks that folder and starts a ProcessManager, and the event handlers then
 * update the flags that the view and CloseWindow read. Defining TELE here keeps the calls to the
 * Conditional("TELE") telemetry methods below compiled into this file.
 */
#define TELE

namespace Miberia.MigrationTool.ViewModel
{
    using Zenletia.Common.TaskController.Tools.EventLogger;
    using Zenletia.XMapProgressManager;
    using Zenletia.XMapStudio.Infrastructure;
    using Zenletia.XMapStudio.Infrastructure.Events;
    using Microsoft.Practices.Prism.Events;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.OLE.Interop;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using Model;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Windows.Input;
    using System.ServiceModel;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using Core;
    using System;
    using System.Collections.ObjectModel;
    using System.ServiceModel.Channels;

    /// <summary>
    /// Bound view model for the migration window: each notifying setter compares the new value with
    /// the stored one and returns early on equality, so PropertyChanged is raised only when a value
    /// actually changes.
    /// </summary>
    public sealed class MainViewModel : INotifyPropertyChanged
    {

        /// <summary>
        /// Source of the startup texts; used once, in the constructor.
        /// </summary>
        private readonly IDataService _dataService;
        /// <summary>
        /// Injected aggregator used to subscribe to progress and error/warning events and handed to
        /// the progress manager view model.
        /// </summary>
        private IEventAggregator _eventAggregator;

        #region Logic Members
        /// <summary>
        /// Created by each successful Migrate call and stopped by ProgressHandler when the matching
        /// Completed event arrives.
        /// </summary>
        private ProcessManager processManager;

        /// <summary>
        /// File names of the selected project and of its qualifying referenced projects, in
        /// discovery order; copied into ListViewContent for display.
        /// </summary>
        private List<string> projects;
        /// <summary>
        /// Project GUIDs appended alongside the names in projects.
        /// </summary>
        private List<Guid> guidList;
        #endregion
        /// <summary>
        /// Starts true when the constructor finishes and becomes false once a migration is started.
        /// </summary>
        private bool _isProjectSelectionVisible;

        /// <summary>
        /// Closes the window passed as the command parameter; see CloseWindow.
        /// </summary>
        public RelayCommand CloseWindowCommand { get; private set; }

        /// <summary>
        /// Set after an error, a cancellation request or a completed run; CloseWindow reads it to
        /// decide whether the main view model is rebuilt.
        /// </summary>
        public bool ResetOnClose { get; set; }

        #region Public Members

        /// <summary>
        /// Concrete aggregator exposed for binding; assigned from the injected interface inside the
        /// data callback.
        /// </summary>
        public EventAggregator EventAggregator { get; set; }

        /// <summary>
        /// The <see cref="WelcomeTitle" /> property's name.
        /// </summary>
        public const string WelcomeTitlePropertyName = "WelcomeTitle";
        /// <summary>
        /// Each constant holds the public property name passed to RaisePropertyChanged, not the
        /// constant's own name: LabelTargetTextPropertyName is "LabelTarget",
        /// NewSolutionButtonVisibilityPropertyName is "NewSolutionVisibility" and
        /// LogButtonTextPropertyName is "LogButton", matching the properties the view binds to.
        /// </summary>
        public const string MainTitlePropertyName = "MainTitle";
        public const string DescriptionTextPropertyName = "DescriptionText";
        public const string LabelFilePropertyName = "LabelFile";
        public const string LabelTargetTextPropertyName = "LabelTarget";
        public const string ButtonTextPropertyName = "ButtonText";
        public const string ContactButtonTextPropertyName = "ContactButtonText";
        public const string SubTitlePropertyName = "SubTitle";
        public const string ProgressManagerPropertyName = "ProgressManager";
        public const string GridVisibilityPropertyName = "GridVisibility";
        public const string ListViewVisibilityPropertyName = "ListViewVisibility";
        public const string LogButtonVisibilityPropertyName = "LogButtonVisibility";
        public const string TargetDirectoryPropertyName = "TargetDirectory";
        public const string ProjectPropertyName = "Project";
        public const string SolutionPropertyName = "Solution";
        public const string ErrorMsgPropertyName = "ErrorMsg";
        public const string NewSolutionPropertyName = "NewSolution";
        public const string ErrorVisibilityPropertyName = "ErrorVisibility";
        public const string ViewlogCommandPropertyName = "ViewlogCommand";
        public const string NewSolutionButtonVisibilityPropertyName = "NewSolutionVisibility";
        public const string MigrateButtonEnabledPropertyName = "MigrateButtonEnabled";
        public const string LogButtonTextPropertyName = "LogButton";
        public const string ProgressBarVisibilityPropertyName = "ProgressBarVisibility";
        public const string OpenNewSolutionCommandPropertyName = "OpenNewSolutionCommand";
        public const string ListViewContentPropertyName = "ListViewContent";

        /// <summary>
        /// Upper bound of the suffix search in GetAvailableOutputDirectory; with 1000 the
        /// candidates checked are the base name and suffixes 1 through 998.
        /// </summary>
        private const int TargetDirectoryNameAttempts = 1000;

        private bool _gridVisibility;
        private bool _listViewVisibility;
        private bool _progressBarVisibility;
        private bool _errorVisibility;
        private bool _logButtonVisibility;
        private bool _NewSolutionButtonVisibility;
        /// <summary>
        /// True while a migration is running; CloseWindow uses it to choose between closing
        /// directly and asking to stop the run.
        /// </summary>
        private bool _inProcess;
        private bool _canceled;
        /// <summary>
        /// Created at the end of the constructor; filled by the error/warning event handler.
        /// </summary>
        private ObservableCollection<EWI> _errorsAndWarnings;

        private List<string> _listViewContent;
        /// <summary>
        /// Project file names shown in the list view; the setter compares references, so a new list
        /// instance is needed to raise a change.
        /// </summary>
        public List<string> ListViewContent
        {
            get { return _listViewContent; }
            set
            {
                if (_listViewContent == value) return;

                _listViewContent = value;
                RaisePropertyChanged(ListViewContentPropertyName);
            }
        }

        #region Commands

        private ICommand saveFileCommand;
        private ICommand loadProjectNameCommand;
        private ICommand contactButtonCommand;
        private ICommand migrateButtonCommand;
        private ICommand viewLogCommand;
        private ICommand openNewSolutionCommand;

        #endregion

        #region Startup Properties

        #region NonUpdateble

        private string _welcomeTitle = string.Empty;

        private string _mainTitle = string.Empty;

        private string _descriptionText = string.Empty;

        private string _labelFile = string.Empty;

        private string _labelTarget = string.Empty;

        private string _buttonText = string.Empty;

        private string _contactButtonText = string.Empty;

        private string _supportButtonText = string.Empty;

        private string _subtitle = string.Empty;

        private string _logButtonText = string.Empty;

        #endregion

        #region Dynamic Properties

        private string _errorMsg = string.Empty;

        private string _viewLogCommand = string.Empty;

        private string _openNewSolutionCommand = string.Empty;

        private string _newSolution = string.Empty;

        /// <summary>
        /// Starts enabled; Migrate disables it when a run starts, and a cancellation during a run
        /// enables it again.
        /// </summary>
        private bool _migrateButtonEnabled = true;

        /// <summary>
        /// Filled by GetAvailableOutputDirectory or the folder dialog; the report, log, output-path
        /// and new-solution commands all build their paths from it.
        /// </summary>
        private string _targetDirectory = string.Empty;

        /// <summary>
        /// Full path of the selected project file; Migrate checks its extension and
        /// GetAvailableOutputDirectory derives the output folder from its directory.
        /// </summary>
        private string _project = string.Empty;

        /// <summary>
        /// Full path of the open solution; OpenNewSolution reuses its file name inside the target
        /// directory.
        /// </summary>
        private string _solution = string.Empty;

        #endregion

        #endregion

        #region Updateble

        /// <summary>
        /// Sets and gets the WelcomeTitle property.
        /// Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public string WelcomeTitle
        {
            get
            {
                return _welcomeTitle;
            }

            set
            {
                if (_welcomeTitle == value)
                {
                    return;
                }

                _welcomeTitle = value;

                RaisePropertyChanged(WelcomeTitlePropertyName);
            }
        }

        /// <summary>
        /// Vale that indicates that the migration is executing
        /// </summary>
        public bool InProcess
        {
            get
            {
                return _inProcess;
            }

            // Unlike most setters here, this one raises no PropertyChanged, so the view is not
            // told when the run state changes.
            set
            {
                if (_inProcess == value)
                {
                    return;
                }

                _inProcess = value;
            }
        }

        /// <summary>
        /// Value that indicates if the log button should appear
        /// </summary>
        public bool LogButtonVisibility
        {
            get
            {
                return _logButtonVisibility;
            }

            set
            {
                if (_logButtonVisibility == value)
                {
                    return;
                }

                _logButtonVisibility = value;

                RaisePropertyChanged(LogButtonVisibilityPropertyName);
            }
        }

        /// <summary>
        /// Value to check status of the process
        /// </summary>
        public bool Canceled
        {
            get
            {
                return _canceled;
            }

            // Set to true at startup, on an error event, on a cancellation request and on a
            // confirmed close; the setter raises no change notification.
            set
            {
                if (_canceled == value)
                {
                    return;
                }

                _canceled = value;
            }
        }

        /// <summary>
        /// Value to control the behavior of the buttons
        /// </summary>
        public bool MigrateButtonEnabled
        {
            get
            {
                return _migrateButtonEnabled;
            }

            // Disabling this stops a second Migrate click while a run is in progress, provided the
            // view binds the button's enabled state to it.
            set
            {
                if (_migrateButtonEnabled == value)
                {
                    return;
                }

                _migrateButtonEnabled = value;
                RaisePropertyChanged(MigrateButtonEnabledPropertyName);
            }
        }

        /// <summary>
        /// Sets dynamic error message content
        /// </summary>
        public string ErrorMsg
        {
            get
            {
                return _errorMsg;
            }

            // Migrate clears this at the start and later derives ErrorVisibility from whether it
            // is non-empty, so each validation step reports failure only by assigning a message.
            set
            {
                if (_errorMsg == value)
                {
                    return;
                }

                _errorMsg = value;

                RaisePropertyChanged(ErrorMsgPropertyName);
            }
        }

        /// <summary>
        /// Sets binding property to fill ListBox
        /// </summary>
        public ObservableCollection<EWI> ErrorsAndWarnings
        {
            // Read-only; items are appended by the ErrorWarningIssueEvent subscription and never
            // removed in this class.
            get
            {
                return _errorsAndWarnings;
            }
        }

        /// <summary>
        /// Text loaded from the data service; it has no change notification, so the view sees only
        /// the value present when it first reads it.
        /// </summary>
        public string OpenConversionReport { get; set; }

        /// <summary>
        /// Sets dynamic new solution button content
        /// </summary>
        public string NewSolution
        {
            get
            {
                return _newSolution;
            }

            set
            {
                if (_newSolution == value)
                {
                    return;
                }

                _newSolution = value;

                RaisePropertyChanged(NewSolutionPropertyName);
            }
        }

        /// <summary>
        /// Turned on by Migrate when a run starts.
        /// </summary>
        public bool GridVisibility
        {
            get
            {
                return _gridVisibility;
            }

            set
            {
                if (_gridVisibility == value)
                {
                    return;
                }

                _gridVisibility = value;

                RaisePropertyChanged(GridVisibilityPropertyName);
            }
        }

        /// <summary>
        /// Uses a literal name instead of a constant; it must stay equal to the property name for
        /// bindings to update.
        /// </summary>
        public bool IsProjectSelectionVisible
        {
            get { return this._isProjectSelectionVisible; }
            set 
            {
                if (this._isProjectSelectionVisible == value)
                {
                    return;
                }
                this._isProjectSelectionVisible = value;
                RaisePropertyChanged("IsProjectSelectionVisible");
            }
        }

        /// <summary>
        /// Migrate and ProgressHandler always set this to the opposite of ProgressBarVisibility, so
        /// the list shows only when the bar is hidden.
        /// </summary>
        public bool ListViewVisibility
        {
            get
            {
                return _listViewVisibility;
            }

            set
            {
                if (_listViewVisibility == value)
                {
                    return;
                }

                _listViewVisibility = value;

                RaisePropertyChanged(ListViewVisibilityPropertyName);
            }
        }

        /// <summary>
        /// Becomes true only when a run completes without any error or warning having made
        /// ErrorVisibility true.
        /// </summary>
        public bool NewSolutionVisibility
        {
            get
            {
                return _NewSolutionButtonVisibility;
            }

            set
            {
                if (_NewSolutionButtonVisibility == value)
                {
                    return;
                }

                _NewSolutionButtonVisibility = value;

                RaisePropertyChanged(NewSolutionButtonVisibilityPropertyName);
            }
        }

        /// <summary>
        /// Shown when a run starts and hidden when the matching Completed event arrives.
        /// </summary>
        public bool ProgressBarVisibility
        {
            get
            {
                return _progressBarVisibility;
            }

            set
            {
                if (_progressBarVisibility == value)
                {
                    return;
                }

                _progressBarVisibility = value;

                RaisePropertyChanged(ProgressBarVisibilityPropertyName);
            }
        }

        /// <summary>
        /// Raised by error and warning events, by a cancellation during a run and by a failed check
        /// in Migrate.
        /// </summary>
        public bool ErrorVisibility
        {
            get
            {
                return _errorVisibility;
            }

            set
            {
                if (_errorVisibility == value)
                {
                    return;
                }

                _errorVisibility = value;

                RaisePropertyChanged(ErrorVisibilityPropertyName);
            }
        }
        /// <summary>
        /// Reset to false at the start of each version check; change notification is raised only
        /// when it turns true.
        /// </summary>
        public bool ANewVersionIsAvailable { get; private set; }

        //Object use to store the name and version of the tool
        private string _toolVersion;

        public string ToolVersion
        {
            get
            {
                if (_toolVersion == null)
                    _toolVersion = GetToolVersionNumber();

                return _toolVersion;
            }
        }

        /// <summary>
        /// Also used by PerformNewVersionVerification as the current version for comparison.
        /// </summary>
        private static string GetToolVersionNumber()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public string MainTitle
        {
            get
            {
                return _mainTitle;
            }

            set
            {
                if (_mainTitle == value)
                {
                    return;
                }

                _mainTitle = value;

                RaisePropertyChanged(MainTitlePropertyName);
            }
        }

        public string DescriptionText
        {
            get
            {
                return _descriptionText;
            }

            set
            {
                if (_descriptionText == value)
                {
                    return;
                }

                _descriptionText = value;

                RaisePropertyChanged(DescriptionTextPropertyName);
            }
        }

        public string LabelFile
        {
            get
            {
                return _labelFile;
            }

            set
            {
                if (_labelFile == value)
                {
                    return;
                }

                _labelFile = value;

                RaisePropertyChanged(LabelFilePropertyName);
            }
        }

        public string LabelTarget
        {
            get
            {
                return _labelTarget;
            }

            set
            {
                if (_labelTarget == value)
                {
                    return;
                }

                _labelTarget = value;

                RaisePropertyChanged(LabelTargetTextPropertyName);
            }
        }

        public string ButtonText
        {
            get
            {
                return _buttonText;
            }

            set
            {
                if (_buttonText == value)
                {
                    return;
                }

                _buttonText = value;

                RaisePropertyChanged(ButtonTextPropertyName);
            }
        }

        public string ContactButtonText
        {
            get
            {
                return _contactButtonText;
            }

            set
            {
                if (_contactButtonText == value)
                {
                    return;
                }

                _contactButtonText = value;

                RaisePropertyChanged(ContactButtonTextPropertyName);
            }
        }

        /// <summary>
        /// The only text property whose setter neither compares values nor raises PropertyChanged.
        /// </summary>
        public string SupportButtonText
        {
            get
            {
                return _supportButtonText;
            }

            set
            {
                _supportButtonText = value;
            }
        }

        public string SubTitle
        {
            get
            {
                return _subtitle;
            }

            set
            {
                if (_subtitle == value)
                {
                    return;
                }

                _subtitle = value;

                RaisePropertyChanged(SubTitlePropertyName);
            }
        }

        public string LogButton
        {
            get
            {
                return _logButtonText;
            }

            set
            {
                if (_logButtonText == value)
                {
                    return;
                }

                _logButtonText = value;

                RaisePropertyChanged(LogButtonTextPropertyName);
            }
        }

        /// <summary>
        /// A value produced by GetAvailableOutputDirectory ends with a backslash; a path picked in
        /// the folder dialog is used as the dialog returns it.
        /// </summary>
        public string TargetDirectory
        {
            get
            {
                return _targetDirectory;
            }

            set
            {
                if (_targetDirectory == value)
                {
                    return;
                }

                _targetDirectory = value;

                RaisePropertyChanged(TargetDirectoryPropertyName);
            }
        }

        public string Project
        {
            get
            {
                return _project;
            }

            set
            {
                if (_project == value)
                {
                    return;
                }

                _project = value;

                RaisePropertyChanged(ProjectPropertyName);
            }
        }

        public string Solution
        {
            get
            {
                return _solution;
            }

            set
            {
                if (_solution == value)
                {
                    return;
                }

                _solution = value;

                RaisePropertyChanged(SolutionPropertyName);
            }
        }

        private WP8UWPProgressManagerViewModel _progressManager;

        /// <summary>
        /// Passed to ProcessManager.StartTransformation; its ProcessId is compared with each
        /// Completed event so that only events from this run are acted on.
        /// </summary>
        public WP8UWPProgressManagerViewModel ProgressManager
        {
            get
            {
                return _progressManager;
            }

            set
            {
                if (_progressManager == value)
                {
                    return;
                }

                _progressManager = value;

                RaisePropertyChanged(ProgressManagerPropertyName);
            }
        }

        #endregion
        #region Variables
        /// <summary>
        /// Each flag backs a CanExecute* property read by a command predicate; all start true.
        /// </summary>
        private bool canExecuteSaveFileCommand = true;
        private bool canExecuteLoadProjectNameCommand = true;
        private bool canExecuteContactCommand = true;
        private bool canExecuteMigrateButtonCommand = true;
        private bool canExecuteViewLogCommand = true;
        private bool canExecuteOpenNewSolutionCommand = true;
        #endregion

        #endregion

        #region Constructor

        public MainViewModel(IDataService dataService, IEventAggregator eventAggregator)
        {
            // Any exception during construction is logged and swallowed, so the object may be
            // returned only partly wired.
            try
            {
                this._eventAggregator = eventAggregator;
                this._dataService = dataService;
                // Every assignment below runs inside the callback; on error only the message is
                // logged, so the texts keep their empty defaults and the project and GUID lists
                // stay unassigned.
                _dataService.GetData(
                    (item, error) =>
                    {
                        if (error != null)
                        {
                            EventLogger.Error(error.Message);
                            return;
                        }

                        WelcomeTitle = item.Title;
                        DescriptionText = item.Description;
                        LabelFile = item.LabelFile;
                        LabelTarget = item.LabelTarget;
                        ButtonText = item.ButtonText;
                        MainTitle = item.MainTitle;
                        ContactButtonText = item.ContactButtonText;
                        SupportButtonText = item.SupportButtonText;
                        SubTitle = item.SubTitle;
                        NewSolution = item.NewSolutionButton;
                        OpenConversionReport = item.OpenConversionReport;
                        OpenOutputPathButtonText = item.OpenOutputDirectoryButton;
                        LogButton = item.LogButton;

                        // Starting state: only the migrate button is active, and error, log,
                        // progress, grid, list and new-solution elements are hidden.
                        LogButtonVisibility = false;
                        GridVisibility = false;
                        ErrorVisibility = false;
                        ListViewVisibility = false;
                        MigrateButtonEnabled = true;
                        ProgressBarVisibility = false;
                        NewSolutionVisibility = false;
                        Canceled = true;
                        InProcess = false;

                        projects = new List<string>();
                        guidList = new List<Guid>();

                        // The cast succeeds only when the injected aggregator is the concrete
                        // Prism EventAggregator class; any other implementation throws
                        // InvalidCastException here.
                        EventAggregator = (EventAggregator)_eventAggregator;
                    });

                // Each predicate reads its CanExecute* property when it is invoked, so it reflects
                // the current flag rather than a value captured at construction.
                SaveFileCommand = new RelayCommand(OpenSaveFile, param => this.CanExecuteSaveFileCommand);
                LoadProjectNameCommand = new RelayCommand(GetProjectName, param => this.CanExecuteLoadProjectNameCommand);
                MigrateButttonCommand = new RelayCommand(Migrate, param => this.CanExecuteMigrateCommand);
                ContactButttonCommand = new RelayCommand(ContactUs, param => this.CanExecuteContactCommand);
                // No predicate is given, so this command and CloseWindowCommand below have no
                // can-execute condition of their own.
                GetSupportButtonCommand = new RelayCommand(GetSupport);
                ProgressManager = new WP8UWPProgressManagerViewModel(_eventAggregator);
                ViewLogCommand = new RelayCommand(ViewMigrationLog, param => this.CanExecuteViewLogCommand);
                OpenNewSolutionCommand = new RelayCommand(OpenNewSolution, param => this.CanExecuteOpenNewSolutionCommand);
                // The report and output-path commands reuse the new-solution flag, so a single
                // setting enables or disables all three.
                OpenConversionReportCommand = new RelayCommand(this.OpenConversionReportAction, param => this.CanExecuteOpenNewSolutionCommand);
                OpenOutputPathCommand = new RelayCommand(this.OpenOutputPath, param => this.CanExecuteOpenNewSolutionCommand);
                this.CloseWindowCommand = new RelayCommand(this.CloseWindow);

                ProgressManager = new WP8UWPProgressManagerViewModel(_eventAggregator);

                // Progress events route to ProgressHandler, which handles only cancellation
                // requests and completion.
                this._eventAggregator
                    .GetEvent<ConversionProgressEvent>()
                    .Subscribe(ProgressHandler);

                // Every issue is added to ErrorsAndWarnings; only errors and warnings also change
                // the visible state, and any other type stops after being added.
                _eventAggregator
                    .GetEvent<ErrorWarningIssueEvent>()
                    .Subscribe(ewi =>
                    {
                        this.ErrorsAndWarnings.Add(ewi);
                        switch (ewi.Type)
                        {
                            case EWI.EWIType.Error:
                                // An error marks the run for reset on close and replaces any
                                // earlier message with a fixed error text.
                                ResetOnClose = true;
                                Canceled = true;
                                ErrorMsg = "Some errors occurred";
                                SubTitle = "Process finished with errors";
                                ErrorVisibility = true;
                                NotifyCollectorOfError(ewi);
                                return;
                            case EWI.EWIType.Warning:
                                ErrorVisibility = true;
                                // A warning keeps an existing message, so a previous error text is
                                // not overwritten by the warning text.
                                ErrorMsg = string.IsNullOrEmpty(ErrorMsg) ? "Finished with warnings" : ErrorMsg;
                                NotifyCollectorOfWarning(ewi);
                                return;
                            default:
                                break;
                        }
                    }
                        );
                _errorsAndWarnings = new ObservableCollection<EWI>();
                // Assigned to the field directly, so no change notification is raised for this
                // starting value.
                _isProjectSelectionVisible = true;
            }
            catch (Exception ex)
            {
                var message = ex.ToString() + "\r\n" + ex.StackTrace;
                EventLogger.Error(ex);
            }
        }

        #endregion

        #region help methods
        private void OpenConversionReportAction(object obj)
        {
            // Opens the upgrade report file in the target directory with the program associated
            // with its file type.
            System.Diagnostics.Process.Start(System.IO.Path.Combine(TargetDirectory, "UpgradeReport.html"));
        }

        private void OpenOutputPath(object obj)
        {
            // Opens the target directory itself in the shell.
            System.Diagnostics.Process.Start(this.TargetDirectory);
        }

        #endregion
        public void Cleanup()
        {
        }

        #region Commands
        public bool CanExecuteSaveFileCommand
        {
            get
            {
                return this.canExecuteSaveFileCommand;
            }

            set
            {
                if (this.canExecuteSaveFileCommand == value)
                {
                    return;
                }

                this.canExecuteSaveFileCommand = value;
            }
        }
        public ICommand SaveFileCommand
        {
            get
            {
                return saveFileCommand;
            }
            set
            {
                saveFileCommand = value;
            }
        }

        /// <summary>
        /// The dialog starts in the selected project's folder; TargetDirectory changes only when
        /// the dialog is confirmed with a non-empty path, and a cancel leaves the previous value.
        /// </summary>
        private void OpenSaveFile(object obj)
        {
            IFolderBrowserDialog dialog;
            bool result;
            OpenSaveDialog(out dialog, out result, Path.GetDirectoryName(Project));

            if (result && string.IsNullOrEmpty(dialog.SelectedPath) == false)
                TargetDirectory = dialog.SelectedPath;

            // The dialog is disposed whichever button closed it.
            if (dialog != null)
                dialog.Dispose();
        }

        /// <summary>
        /// Builds and shows the folder dialog; result carries the value returned by ShowDialog, and
        /// the caller owns and disposes the dialog.
        /// </summary>
        private void OpenSaveDialog(out IFolderBrowserDialog dialog, out bool result, string directoryName)
        {
            dialog = new UIFolderBrowserDialog();
            dialog.SelectedPath = directoryName;
            result = dialog.ShowDialog();
        }
        public bool CanExecuteLoadProjectNameCommand
        {
            get
            {
                return this.canExecuteLoadProjectNameCommand;
            }

            set
            {
                if (this.canExecuteLoadProjectNameCommand == value)
                {
                    return;
                }

                this.canExecuteLoadProjectNameCommand = value;
            }
        }
        public ICommand LoadProjectNameCommand
        {
            get
            {
                return loadProjectNameCommand;
            }
            set
            {
                loadProjectNameCommand = value;
            }
        }
        /// <summary>
        /// Requires the first selected Solution Explorer item to wrap an EnvDTE.Project; otherwise
        /// the cast below throws InvalidCastException.
        /// </summary>
        private async void GetProjectName(object obj)
        {
            // Starts a new telemetry collector before anything else; see NotifyCollectionInit.
            NotifyCollectionInit();

            this.projects.Clear();
            EnvDTE80.DTE2 dte = ((EnvDTE80.DTE2)GetCurrentDTE());
            EnvDTE.UIHierarchy objectHierarchy = dte.ToolWindows.SolutionExplorer;
            EnvDTE.UIHierarchyItem item = ((dynamic)objectHierarchy.SelectedItems)[0];
            EnvDTE.Project project = (EnvDTE.Project)item.Object;

            // The selected project is added first, then its qualifying references depth-first, so
            // it always heads the list.
            AddProjectsToList(Path.GetFileName(project.FullName));
            AddGuidToList(GetProjectGuid(project));
            GetValidReferencedProjects(project);

            // A copy is assigned, so the displayed list is a new instance and later Clear calls on
            // projects do not alter what is shown.
            ListViewContent = new List<string>(this.projects);
            // Project must be set before GetAvailableOutputDirectory runs, because that method
            // derives the folder from this.Project.
            Project = project.FullName;
            Solution = dte.Solution.FullName;
            TargetDirectory = GetAvailableOutputDirectory();

            // Not awaited: the check finishes later and reports its result only through
            // ANewVersionIsAvailable.
            PerformNewVersionVerification();

        }

        /// <summary>
        /// Queries a web service for the newest tool version over HTTP with binary message
        /// encoding; any failure, network or parsing, is swallowed and leaves the flag false.
        /// </summary>
        private async void PerformNewVersionVerification()
        {
            ANewVersionIsAvailable = false;
            WindowsUAPServiceClient client = null;
            try
            {
                client = new WindowsUAPServiceClient(new CustomBinding(new BinaryMessageEncodingBindingElement(), new HttpTransportBindingElement()), new EndpointAddress("http://updates.vendor.example/WindowsUAPService.svc"));
                var lastVersion = await client.GetLastVersionAsync();

                if (VersionIsGreaterThan(lastVersion, GetToolVersionNumber()))
                {
                    ANewVersionIsAvailable = true;
                    // Raised directly instead of through RaisePropertyChanged, with the same null
                    // check on the handler.
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("ANewVersionIsAvailable"));
                    }
                }


            }
            //I want to continue execution so this is an empty try catch.
            catch (Exception)
            {
            }
        }

        private bool VersionIsGreaterThan(string lastestVersion, string currentVersion)
        {

            var lVersions = (lastestVersion ?? "").Split('.');
            var cVersions = (currentVersion ?? "").Split('.');
            var isGreather = false;
            for (int i = 0; i < Math.Min(lVersions.Length, cVersions.Length); i++)
            {
                int lNumber;
                int cNumber;
                // A pair where either part is not an integer is skipped and the comparison moves
                // on to the next position.
                if (int.TryParse(lVersions[i], out lNumber) && int.TryParse(cVersions[i], out cNumber))
                {
                    // For boxed ints Comparer.Default gives -1, 0 or 1, so the checks for exactly
                    // -1 and 1 cover every unequal case.
                    var comparison = Comparer.Default.Compare(lNumber, cNumber);
                    if (comparison == -1)
                    {
                        isGreather = false;
                        break;
                    }
                    else if (comparison == 1)
                    {
                        isGreather = true;
                        break;
                    }


                }
            }
            return isGreather;
        }


        /// <summary>
        /// Tries the project folder's path plus "_UWP", then the same path with 1, 2 and so on
        /// appended. For C:\Src\App\App.csproj it checks C:\Src\App_UWP\, then C:\Src\App_UWP1\,
        /// and so on up to C:\Src\App_UWP998\. The result always ends with a backslash.
        /// </summary>
        private string GetAvailableOutputDirectory()
        {
            // Trailing backslashes are trimmed before the suffix is appended, so the suffix is
            // joined to the folder name and not added as a child path.
            string availableTargetDirectory = Path.GetDirectoryName(this.Project).TrimEnd('\\') + "_UWP";
            string attemptedTargetDirectory = availableTargetDirectory + "\\";
            int currentTargetAttempt = 1;

            for (; currentTargetAttempt < MainViewModel.TargetDirectoryNameAttempts; currentTargetAttempt++)
            {
                // && binds tighter than ||, so a candidate is accepted when it does not exist or
                // when it exists with no files and no subfolders.
                if (!Directory.Exists(attemptedTargetDirectory) || (Directory.GetFiles(attemptedTargetDirectory).Length == 0) && (Directory.GetDirectories(attemptedTargetDirectory).Length == 0))
                {
                    break;
                }

                attemptedTargetDirectory = availableTargetDirectory + currentTargetAttempt + "\\";
            }
            // When every candidate is taken, the counter reaches the limit and the unsuffixed path
            // is returned even though it is not empty; Migrate then rejects it as non-empty.
            if (currentTargetAttempt == MainViewModel.TargetDirectoryNameAttempts)
            {
                attemptedTargetDirectory = availableTargetDirectory + "\\";
            }
            return attemptedTargetDirectory;
        }

        /// <summary>
        /// Uses the GUID attached to the type as both the service ID and the interface ID for the
        /// lookup.
        /// </summary>
        private object GetService(object pServiceProvider, Type pType)
        {
            try
            {
                return this.GetService(pServiceProvider, pType.GUID);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Gets an specific service from a service provider.
        /// </summary>
        /// <param name="pServiceProviderObject"></param>
        /// <param name="pGuid">GUID of the service.</param>
        /// <returns>A COM object that implements the service requested.</returns>
        private object GetService(object pServiceProviderObject, Guid pGuid)
        {
            try
            {
                Object objService = null;
                IntPtr ptrService;
                int hr = 0;

                // The provider object must implement the OLE IServiceProvider interface;
                // GetProjectGuid passes the project's DTE object.
                Microsoft.VisualStudio.OLE.Interop.IServiceProvider sp = (Microsoft.VisualStudio.OLE.Interop.IServiceProvider)pServiceProviderObject;
                Guid g = pGuid;
                Guid iid = g;

                //Make the QueryService call.
                hr = sp.QueryService(ref g, ref iid, out ptrService);

                //If there was a failure throw an exception, otherwise check that
                //we got a valid service.
                if (hr != 0)
                    Marshal.ThrowExceptionForHR(hr);
                else if (!ptrService.Equals(System.IntPtr.Zero))
                {
                    // The raw pointer from QueryService carries a reference; once the runtime
                    // wrapper has been obtained, the raw reference is released.
                    objService = Marshal.GetObjectForIUnknown(ptrService);
                    Marshal.Release(ptrService);
                }

                return objService;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Works only on project objects exposing VSLangProj.VSProject; any other project type
        /// returns without adding anything.
        /// </summary>
        private void GetValidReferencedProjects(EnvDTE.Project project)
        {
            VSLangProj.VSProject VsProject = project.Object as VSLangProj.VSProject;
            if (VsProject == null)
            {
                return;
            }

            // Nothing checks for duplicates, so a project reached through two reference paths is
            // added once for each path.
            foreach (var reference in VsProject.References)
            {
                var r = (VSLangProj.Reference)reference;
                // Only project-to-project references count, and the Kind string must equal the
                // configured project type exactly, since string.Equals is case-sensitive.
                if (r.SourceProject != null && r.SourceProject.Kind.Equals(Properties.Settings.Default.ValidProjectType.ToString()))

                {
                    AddProjectsToList(Path.GetFileName(r.SourceProject.FullName));
                    AddGuidToList(GetProjectGuid(r.SourceProject));
                    // Recurses into the referenced project so that indirect references are
                    // collected as well.
                    GetValidReferencedProjects(r.SourceProject);
                }
            }
        }

        /// <summary>
        /// Returns the current instance of the Environment DTE Service.
        /// </summary>
        /// <param name="pProvider">System service provider.</param>
        /// <returns>Instance of an EnvDTE.DTE object.</returns>
        /// <exception cref="InvalidOperationException">If the Environment DTE is not found.</exception>
        private EnvDTE.DTE GetCurrentDTE(System.IServiceProvider pProvider)
        {
            EnvDTE.DTE objDTE;

            // A null result from the provider becomes an InvalidOperationException instead of
            // being returned.
            objDTE = (EnvDTE.DTE)pProvider.GetService(typeof(EnvDTE.DTE));
            if (objDTE == null)
                throw new InvalidOperationException("DTE not found.");

            return objDTE;
        }

        /// <summary>
        /// Returns the current instance of the Environment DTE Service.
        /// </summary>
        /// <returns>Instance of an EnvDTE.DTE object.</returns>
        /// <exception cref="InvalidOperationException">If the Environment DTE is not found.</exception>
        private EnvDTE.DTE GetCurrentDTE()
        {
            // Uses the Visual Studio shell's global service provider, so this works only when
            // running inside the IDE.
            ServiceProvider provider = ServiceProvider.GlobalProvider;
            return GetCurrentDTE(provider);
        }

        /// <summary>
        /// Gets the project GUID from an EnvDTE.Project object.
        /// </summary>
        /// <param name="project">Instance of an EnvDTE.Project object.</param>
        /// <returns>GUID Object.</returns>
        private Guid GetProjectGuid(EnvDTE.Project project)
        {
            // Returns Guid.Empty when the solution cannot resolve the project by its unique name.
            Guid projGuid = new Guid();

            IVsHierarchy hierarchy = null;

            // GetProjectOfUniqueName returns 0 (S_OK) on success, and then the root item's
            // ProjectIDGuid is read into projGuid.
            if (((IVsSolution)this.GetService(project.DTE, typeof(IVsSolution))).GetProjectOfUniqueName(project.UniqueName, out hierarchy) == 0)
                hierarchy.GetGuidProperty(VSConstants.VSITEMID_ROOT,
                    (int)__VSHPROPID.VSHPROPID_ProjectIDGuid, out projGuid);

            return projGuid;
        }
        #endregion

        #region Project Transformation
        public bool CanExecuteMigrateCommand
        {
            get
            {
                return this.canExecuteMigrateButtonCommand;
            }

            set
            {
                if (this.canExecuteMigrateButtonCommand == value)
                {
                    return;
                }

                this.canExecuteMigrateButtonCommand = value;
            }
        }
        public ICommand MigrateButttonCommand
        {
            get
            {
                return migrateButtonCommand;
            }
            set
            {
                migrateButtonCommand = value;
            }
        }
        /// <summary>
        /// Reports the start to telemetry and clears the previous error before running the checks;
        /// each failed check only sets ErrorMsg, and the message box at the end reports it.
        /// </summary>
        private void Migrate(object obj)
        {
            this.NotifyConversionProcessStarted();
            ErrorVisibility = false;
            ErrorMsg = string.Empty;

            try
            {
                FileInfo solutionFile = new FileInfo(Solution);

                // The directory containg the target directory must exists in order for the tool to create 
                // the target directory and therefore complete the conversion
                if (!Directory.Exists(Path.GetDirectoryName(this.TargetDirectory)))
                {
                    try
                    {
                        // CreateDirectory also creates any missing parent folders, and a failure
                        // is turned into a message instead of an exception.
                        Directory.CreateDirectory(this.TargetDirectory);
                    }
                    catch
                    {
                        ErrorMsg = "Target Directory not exists and cannot be created!";
                    }
                }

                // Checked again so that a failed creation skips the rest and goes straight to
                // reporting the message.
                if (Directory.Exists(Path.GetDirectoryName(this.TargetDirectory)))
                {
                    // The dir also must be empty
                    if (Directory.GetFiles(this.TargetDirectory).Length != 0 || Directory.GetDirectories(this.TargetDirectory).Length != 0)
                    {
                        this.ErrorMsg = "The target directory is not empty, please select an empty directory.";
                    }
                    else
                    {
                        // Only .csproj and .sln extensions are accepted, compared
                        // case-sensitively, so a file ending in .CSPROJ is rejected.
                        if (Path.GetExtension(Project).Equals(".csproj") || Path.GetExtension(Project).Equals(".sln"))
                        {
                            // The write probe creates and deletes a temporary file, so the folder
                            // is still empty when the transformation starts.
                            if (HasWriteAccessToFolder(TargetDirectory))
                            {
                                GridVisibility = true;
                                ProgressBarVisibility = true;
                                MigrateButtonEnabled = false;
                                // Evaluates to false, because ProgressBarVisibility was set to
                                // true on the previous line.
                                ListViewVisibility = !ProgressBarVisibility;
                                processManager = new ProcessManager(Project, TargetDirectory, true, true, true);
                                // The rules file path is relative, so it is resolved against the
                                // process's current directory.
                                processManager.StartTransformation(ProgressManager, "resources/winph2uap.xml");
                                IsProjectSelectionVisible = false;
                                InProcess = true;
                            }
                            else
                            {
                                ErrorMsg = "Invalid permission to write in selected folder";
                            }
                        }
                        else
                        {
                            ErrorMsg = "File extension not valid!";
                        }
                    }
                }

                //Cleaning notification flags
                ErrorVisibility = ErrorMsg.Length > 0;

                // Display popup if error occurs 
                if (ErrorVisibility)
                {
                    System.Windows.Forms.MessageBox.Show(ErrorMsg, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                // Any unexpected exception is shown to the user and also logged, and Migrate
                // returns without rethrowing.
                System.Windows.Forms.MessageBox.Show("Fatal error: " + ex.Message, "Fatal error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                EventLogger.Error(ex);
            }
        }

        /// <summary>
        /// Handles progress events. A cancellation request always marks the run canceled and the
        /// view model for reset on close, but resets the buttons and message only while a
        /// migration is running.
        /// </summary>
        private void ProgressHandler(ConversionProgressEventInfo obj)
        {
            if (obj.EventType == ConversionProgressEventInfo.ConversionProgressEventType.RequestCancellation)
            {
                this.Canceled = true;
                this.ResetOnClose = true;

                if (this.InProcess)
                {
                    this.InProcess = false;
                    this.ErrorMsg = "Migration Process Canceled";
                    this.ErrorVisibility = true;
                    this.LogButtonVisibility = true;
                    this.MigrateButtonEnabled = true;
                }
            }
            else if (obj.EventType == ConversionProgressEventInfo.ConversionProgressEventType.Completed)
            {
                // Completed events carrying another run's process ID are ignored.
                if (this.ProgressManager.ProcessId == obj.ProcessID)
                {
                    this.processManager.StopTransformation();

                    this.InProcess = false;
                    this.LogButtonVisibility = true;
                    this.ResetOnClose = true;

                    this.ProgressBarVisibility = false;
                    this.ListViewVisibility = !ProgressBarVisibility;
                    // A run that finished with an error or warning showing keeps its message and
                    // does not offer the new-solution button or the done subtitle.
                    if (!ErrorVisibility)
                    {
                        NewSolutionVisibility = true;
                        ErrorVisibility = false;
                        SubTitle = "Process done!";
                    }
                }
            }
        }

        #endregion

        public bool CanExecuteContactCommand
        {
            get
            {
                return this.canExecuteContactCommand;
            }

            set
            {
                if (this.canExecuteContactCommand == value)
                {
                    return;
                }

                this.canExecuteContactCommand = value;
            }
        }

        public ICommand ContactButttonCommand
        {
            get
            {
                return contactButtonCommand;
            }
            set
            {
                contactButtonCommand = value;
            }
        }

        public ICommand GetSupportButtonCommand { get; set; }

        /// <summary>
        /// Opens a fixed web page through the shell, which normally launches the default browser.
        /// </summary>
        private void ContactUs(object obj)
        {
            System.Diagnostics.Process.Start("http://vendor.example/contact/");
        }

        /// <summary>
        /// Opens a fixed forum page through the shell in the same way.
        /// </summary>
        private void GetSupport(object obj)
        {
            System.Diagnostics.Process.Start("http://forums.vendor.example/forum/7-silverlight-bridge/");
        }

        public bool CanExecuteViewLogCommand
        {
            get
            {
                return this.canExecuteViewLogCommand;
            }

            set
            {
                if (this.canExecuteViewLogCommand == value)
                {
                    return;
                }

                this.canExecuteViewLogCommand = value;
            }
        }

        public ICommand ViewLogCommand
        {
            get
            {
                return viewLogCommand;
            }
            set
            {
                viewLogCommand = value;
            }
        }

        private void ViewMigrationLog(object obj)
        {
            // Opens MigrationLog.txt from the target directory with the program associated with
            // text files.
            System.Diagnostics.Process.Start(System.IO.Path.Combine(TargetDirectory, "MigrationLog.txt"));
        }

        /// <summary>
        /// The telemetry session is closed first on every call, even when the user then chooses to
        /// let a running migration continue and the window stays open.
        /// </summary>
        private void CloseWindow(object obj)
        {
            this.NotifyClosed();
            // A null parameter skips straight to the reset check, while any other non-Window
            // object makes this cast throw InvalidCastException.
            System.Windows.Window window = (System.Windows.Window)obj;
            if (window != null)
            {
                if (!this.InProcess)
                {
                    window.Close();
                }
                else
                {
                    // Answering No leaves the window open and the run going; answering Yes closes
                    // the window and then stops the transformation through the helper.
                    if (System.Windows.Forms.MessageBox.Show("The migration process is still running in the background, would you like to stop the migration process?", "Information", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
                    {
                        this.Canceled = true;
                        this.InProcess = false;
                        window.Close();
                        ExecutionProcessHelper.StopTransformation();
                    }
                }
            }
            
            // The main view model is rebuilt on close after an error, a finished or a cancelled
            // run, so the next opening starts fresh.
            if (this.ResetOnClose)
            {
                ViewModelLocator.ResetMain();
            }
        }

        #region IonicCommands
        public bool CanExecuteOpenNewSolutionCommand
        {
            get
            {
                return this.canExecuteOpenNewSolutionCommand;
            }

            set
            {
                if (this.canExecuteOpenNewSolutionCommand == value)
                {
                    return;
                }

                this.canExecuteOpenNewSolutionCommand = value;
            }
        }
        public ICommand OpenNewSolutionCommand
        {
            get
            {
                return openNewSolutionCommand;
            }
            set
            {
                openNewSolutionCommand = value;
            }
        }

        public ICommand OpenConversionReportCommand { get; set; }

        public ICommand OpenOutputPathCommand { get; set; }


        public string OpenOutputPathButtonText { get; set; }


        /// <summary>
        /// Opens the migrated solution, expected in the target folder under the source solution's
        /// file name: C:\Src\App.sln with target C:\Src\App_UWP\ gives C:\Src\App_UWP\App.sln.
        /// </summary>
        private void OpenNewSolution(object obj)
        {
            var solutionPath = Path.Combine(TargetDirectory, Path.GetFileName(Solution));
            System.Diagnostics.Process.Start(solutionPath);
        }

        #endregion

        /// <summary>
        /// Appends without any duplicate check; GetValidReferencedProjects relies on this for both
        /// the first and the nested projects.
        /// </summary>
        private void AddProjectsToList(string project)
        {
            projects.Add(project);
        }

        private void AddGuidToList(Guid guid)
        {
            guidList.Add(guid);
        }

        /// <summary>
        /// Finds the folder to test: an existing directory is used as given, an existing file
        /// stands for its parent, and a missing path is created. It then creates and deletes a file
        /// with a random GUID name. Any exception is shown in a message box and gives false.
        /// </summary>
        private bool HasWriteAccessToFolder(string folderPath)
        {
            try
            {
                System.IO.DirectoryInfo dInfo = new DirectoryInfo(folderPath);
                System.IO.FileInfo fInfo = new FileInfo(folderPath);
                string directoryPath = string.Empty;

                if (dInfo.Exists)
                {
                    directoryPath = folderPath;
                }
                else if (fInfo.Exists)
                {
                    directoryPath = System.IO.Path.GetDirectoryName(folderPath);
                }
                else
                {
                    System.IO.Directory.CreateDirectory(folderPath);
                    directoryPath = folderPath;
                }

                var rndFileName = Guid.NewGuid().ToString();

                // The using block closes the handle at once, so the following delete is not
                // blocked by an open file.
                using (File.Create(Path.Combine(directoryPath, rndFileName)))
                {
                }

                File.Delete(Path.Combine(directoryPath, rndFileName));

                return true;
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
                return false;
            }

        }

        /// <summary>
        /// Raises the PropertyChanged event if needed.
        /// </summary>
        /// <param name="propertyName">The name of the property that changed.</param>
        private void RaisePropertyChanged(string propertyName)
        {
            // Take a copy to prevent thread issues
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                // Handlers run on the calling thread; events raised from background work reach the
                // view on that thread.
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region Notify Tela

        /// <summary>
        /// First thing to instantiate the Collector
        /// </summary>
        [System.Diagnostics.Conditional("TELE")]
        private void NotifyCollectionInit()
        {
            // Replaces any collector from an earlier load; if construction throws, the exception
            // is dropped and the field keeps its earlier value, null on the first load.
            try
            {
                _collector = new TeleCollector.Collector("WP2UWP");
            }
            catch (Exception)
            {
            }
        }

        [System.Diagnostics.Conditional("TELE")]
        private void NotifyConversionProcessStarted()
        {
            // Every telemetry method checks for a collector first, so all of them do nothing when
            // initialisation failed or never ran.
            if (this._collector != null)
            {
                try
                {
                    // Sends the start event with no properties; any failure while reporting is
                    // ignored.
                    this._collector.ReportEvent("ConversionStarted", new Dictionary<string, string>());
                }
                catch
                {
                    return;
                }
            }

        }

        /// <summary>
        /// Notify Closing of window
        /// </summary>
        [System.Diagnostics.Conditional("TELE")]
        private void NotifyClosed()
        {
            if (this._collector != null)
            {
                // Unlike the reporting methods, this call is not wrapped in a try block.
                this._collector.CloseSession();
            }
        }

        /// <summary>
        /// Notify EWI error
        /// </summary>
        /// <param name="ewi"></param>
        [System.Diagnostics.Conditional("TELE")]
        private void NotifyCollectorOfError(EWI ewi)
        {
            if (this._collector != null)
            {
                try
                {
                    // The issue's message is sent as the single "Error" property.
                    this._collector.ReportEvent("ErrorOccurred", new Dictionary<string, string>() { { "Error", ewi.Message } });
                }
                catch
                {
                    return;
                }
            }

        }

        /// <summary>
        /// Notify EWI warning
        /// </summary>
        /// <param name="ewi"></param>
        [System.Diagnostics.Conditional("TELE")]
        private void NotifyCollectorOfWarning(EWI ewi)
        {
            if (this._collector != null)
            {
                try
                {
                    // The issue's message is sent as the single "Warning" property.
                    this._collector.ReportEvent("WarningOccurred", new Dictionary<string, string>() { { "Warning", ewi.Message } });
                }
                catch
                {
                    return;
                }
            }

        }

        #endregion

        #region IonicVars
        /// <summary>
        /// Raised by RaisePropertyChanged and, for ANewVersionIsAvailable, directly by the version
        /// check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Telemetry session created by NotifyCollectionInit, used by the other Notify methods and
        /// closed by NotifyClosed.
        /// </summary>
        private TeleCollector.Collector _collector;

        #endregion
    }
}
