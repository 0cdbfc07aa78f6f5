/*
 * Runs the progress manager view models on a shared aggregator and checks the conversion events
 * they publish. The basic manager reads an MSBuild-style script for its task list, then counts
 * progress reports by task name. The advanced manager builds weighted phases from setup reports
 * and handles a refused fingerprint, error reports, missing binaries, the detail toggle and
 * cancellation. A service locator stub refuses every licence, and a process manager stub records
 * which process ids are cancelled.
 */
using CommonServiceLocator;
using Microsoft.Practices.Prism.Events;
using Zenletia.Common.TaskController.Tools.ProgressReporter;
using Zenletia.Licensing.Stub;
using Zenletia.XMapProgressManager;
using Zenletia.XMapProgressManager.ViewModel;
using Zenletia.XMapStudio.Infrastructure;
using Zenletia.XMapStudio.Infrastructure.Events;
using State = Zenletia.Common.TaskController.Tools.ProgressReporter.TaskProgressData.TaskState;
using EventType = Zenletia.XMapProgressManager.ConversionProgressEventInfo.ConversionProgressEventType;

namespace Wizard.Tests;

public class ProgressManagerTests
{
    /// <summary>
    /// Four tasks run inside one target; SetContextProp is the context task, which the managers
    /// leave out of the count.
    /// </summary>
    const string Script = "<Project xmlns='http://schemas.microsoft.com/developer/msbuild/2003'><Target Name='Run'>"
        + "<SetContextProp /><LoadProjects /><Convert /><Save /></Target></Project>";

    readonly EventAggregator _events = new EventAggregator();
    /// <summary>
    /// Event types in the order they were published, filled by the subscription made in the
    /// constructor.
    /// </summary>
    readonly List<EventType> _published = new List<EventType>();

    public ProgressManagerTests()
    {
        _events.GetEvent<ConversionProgressEvent>().Subscribe(e => _published.Add(e.EventType));
    }

    [Fact]
    public void SetupProgressCountsTasksWithoutContextTasks()
    {
        var vm = new ProgressManagerViewModel(_events);
        vm.SetupProgress(Script);
        // Setting up twice still gives three tasks, so setup replaces the list instead of adding
        // to it.
        vm.SetupProgress(Script);
        Assert.Equal(3, vm.TotalTasks);
        Assert.Equal(new[] { "LoadProjects", "Convert", "Save" }, vm.Tasks);
    }

    [Fact]
    public void ProgressReportsAdvanceAndPublishStartedAndFinished()
    {
        var vm = new ProgressManagerViewModel(_events);
        vm.SetupProgress(Script);
        vm.Start();
        vm.TransformationProcessCallback.Report(new TaskProgressData { State = State.ProcessProgress, Message = "LoadProjects" });
        vm.TransformationProcessCallback.Report(new TaskProgressData { State = State.ProcessProgress, Message = "SetContextProp" });
        vm.TransformationProcessCallback.Report(new TaskProgressData { State = State.ProcessProgress, Message = "Convert" });
        // LoadProjects counts 1, SetContextProp is skipped, and Convert counts 2.
        Assert.Equal(2, vm.CurrentProgress);
        Assert.Equal("Executing: Convert", vm.CurrentTaskMessage);
        Assert.False(vm.HasFinished);
        // A report with InProjectFinished ends the run and publishes Finished after the Started
        // that Start published.
        vm.TransformationProcessCallback.Report(new TaskProgressData { State = State.ProcessProgress, Message = "Save", InProjectFinished = true });
        Assert.True(vm.HasFinished);
        Assert.Equal(new[] { EventType.Started, EventType.Finished }, _published);
    }

    [Fact]
    public void AbortedReportEndsWithAbortedInsteadOfFinished()
    {
        var vm = new ProgressManagerViewModel(_events);
        vm.SetupProgress(Script);
        // Start is never called, so nothing is published while the run is aborted and finished.
        vm.TransformationProcessCallback.Report(new TaskProgressData { State = State.Aborted });
        vm.TransformationProcessCallback.Report(new TaskProgressData { InProjectFinished = true });
        Assert.Empty(_published);
        Assert.True(vm.HasFinished);
        vm.CloseCommand.Execute(null);
        // Closing after an abort publishes Aborted, not Finished.
        Assert.Equal(new[] { EventType.Aborted }, _published);
    }

    [Fact]
    public void AbortNotifiesAndARestartedRunFinishes()
    {
        var vm = new ProgressManagerViewModel(_events);
        var changed = new List<string>();
        vm.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
        vm.SetupProgress(Script);
        vm.Start();
        changed.Clear();
        vm.TransformationProcessCallback.Report(new TaskProgressData { State = State.Aborted });
        // The abort changes only HasFinished.
        Assert.Equal(new[] { "HasFinished" }, changed);
        // Calling Start again clears HasFinished and publishes a second Started.
        vm.Start();
        Assert.False(vm.HasFinished);
        vm.TransformationProcessCallback.Report(new TaskProgressData { State = State.ProcessProgress, Message = "Save", InProjectFinished = true });
        Assert.Equal(new[] { EventType.Started, EventType.Started, EventType.Finished }, _published);
    }

    [Fact]
    public void PhaseReachesFullProgressWhenItsTaskFinishes()
    {
        var vm = new AdvanceProgressManagerViewModel(_events);
        vm.Report(new TaskProgressData { State = State.Setup, TaskName = "Convert", Weight = 3 });
        vm.Report(new TaskProgressData { State = State.Setup, TaskName = "Save", Weight = 1 });
        // Weights Convert 3 and Save 1 give a total of 4. SetContextProp gets no phase and no
        // share of the weight.
        vm.Report(new TaskProgressData { State = State.Setup, TaskName = "SetContextProp", Weight = 1 });
        vm.Setup = true;
        // A setup report sent after Setup is true gives Convert its element count, 4.
        vm.Report(new TaskProgressData { State = State.Setup, TaskName = "Convert", Total = 4 });
        vm.Report(new TaskProgressData { State = State.Started, TaskName = "Convert", Message = "a.cs" });
        var convert = vm.Phases[0];
        Assert.Equal(2, vm.Phases.Count);
        Assert.Equal(25d, convert.Progress);
        Assert.Equal("a.cs", convert.CurrentElement);
        // One of four elements gives Convert 25%. Its weight is 3 of 4, so 25 × 3/4 = 18.75, shown
        // as 19.
        Assert.Equal(19, vm.CurrentProgress);
        // The state alone does not finish the phase; progress moves only when the
        // InProjectFinished flag is set.
        vm.Report(new TaskProgressData { State = State.InProjectFinished, TaskName = "Convert" });
        Assert.Equal(25d, convert.Progress);
        vm.Report(new TaskProgressData { State = State.InProjectFinished, TaskName = "Convert", InProjectFinished = true });
        Assert.Equal(100d, convert.Progress);
        Assert.Equal(PhaseViewModel.TaskState.Finished, convert.State);
        // Convert at 100% adds its full share, 100 × 3/4 = 75.
        Assert.Equal(75, vm.CurrentProgress);
    }

    [Fact]
    public void RefusedFingerprintAbortsAndRequestsLicence()
    {
        // Every service the view model resolves is a licence manager that refuses, so the
        // fingerprint check fails.
        ServiceLocator.SetLocatorProvider(() => new Locator());
        var licence = new List<LicenseRequestEvent.LicenseRequestInfo.LicenseEventType>();
        _events.GetEvent<LicenseRequestEvent>().Subscribe(e => licence.Add(e.EventType));
        var vm = new AdvanceProgressManagerViewModel(_events);
        // The refused check publishes Invalid on the licence event and Aborted on the progress
        // event, and sets the error state and title.
        vm.Report(new TaskProgressData { State = State.CheckFingerprint, Message = "fingerprint" });
        Assert.Equal(new[] { LicenseRequestEvent.LicenseRequestInfo.LicenseEventType.Invalid }, licence);
        Assert.Equal(new[] { EventType.Aborted }, _published);
        Assert.True(vm.InError);
        Assert.Equal("Abort", vm.Title);
    }

    [Fact]
    public void ErrorReportPublishesErrorParts()
    {
        var issues = new List<EWI>();
        _events.GetEvent<ErrorWarningIssueEvent>().Subscribe(issues.Add);
        var vm = new AdvanceProgressManagerViewModel(_events);
        // The message splits on '|' into text, file and line. No fourth part is given, so the
        // project is empty, and the error does not move progress.
        vm.TransformationProcessCallback.Report(new TaskProgressData { State = State.ProcessProgress, InError = true, Message = "Bad ref|a.cs|12" });
        var error = Assert.Single(issues);
        Assert.Equal((EWI.EWIType.Error, "Bad ref", "a.cs", "12", ""), (error.Type, error.Message, error.File, error.Line, error.Project));
        Assert.True(vm.InError);
        Assert.Equal(0, vm.CurrentProgress);
    }

    [Fact]
    public void BinariesKeepNameValueEntriesAndPublish()
    {
        var vm = new AdvanceProgressManagerViewModel(_events);
        // Each entry splits on '|' into a name and a version; "broken" has no separator and is
        // dropped.
        vm.Report(new TaskProgressData { State = State.Binaries, MissingDll = new List<string> { "a.dll|1.0", "broken" } });
        var pair = Assert.Single(vm.MissingDll);
        Assert.Equal(("a.dll", "1.0"), (pair.Item1, pair.Item2));
        Assert.Equal(new[] { EventType.Binaries }, _published);
    }

    [Fact]
    public void DetailToggleAndCancel()
    {
        // This ProcessId is the one passed to CancelTransformation.
        var vm = new AdvanceProgressManagerViewModel(_events) { ProcessId = 5 };
        var processes = new Processes();
        vm.ProcessManager = processes;
        vm.DetailCommand.Execute(null);
        Assert.Equal((true, "Hide"), (vm.Detail, vm.DetailText));
        vm.DetailCommand.Execute(null);
        Assert.Equal((false, "Detail"), (vm.Detail, vm.DetailText));
        // Cancelling during setup cancels process 5, publishes Aborted and sets the "Finished with
        // errors" title, but does not mark the run as in error.
        vm.Setup = true;
        vm.CancelCommand.Execute(null);
        Assert.Equal(new[] { 5 }, processes.Cancelled);
        Assert.Equal(new[] { EventType.Aborted }, _published);
        Assert.Equal("Finished with errors", vm.Title);
        Assert.False(vm.InError);
        // After a restart the phases are rebuilt from the new setup reports, in the order they
        // were reported.
        vm.Start();
        vm.Report(new TaskProgressData { State = State.Setup, TaskName = "LoadSources", Weight = 1 });
        vm.Report(new TaskProgressData { State = State.Setup, TaskName = "MapTypes", Weight = 1 });
        Assert.Equal(new[] { "LoadSources", "MapTypes" }, vm.Phases.Select(p => p.TaskName));
    }

    /// <summary>
    /// Resolves every type to a licence manager that refuses, and returns no instances when all are
    /// asked for.
    /// </summary>
    class Locator : ServiceLocatorImplBase
    {
        protected override object DoGetInstance(Type serviceType, string key) => new RefusingLicenseManager();
        protected override IEnumerable<object> DoGetAllInstances(Type serviceType) => new object[0];
    }

    /// <summary>
    /// Records the ids passed to CancelTransformation(int); the other methods do nothing.
    /// </summary>
    class Processes : IProcessManager
    {
        public List<int> Cancelled = new List<int>();
        public void StartTransformation(IMapModule mapModule) { }
        public void CancelTransformation() { }
        public void CancelTransformation(int id) => Cancelled.Add(id);
        public void StopTransformation() { }
    }
}
