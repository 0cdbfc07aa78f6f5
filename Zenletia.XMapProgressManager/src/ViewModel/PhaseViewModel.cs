/*
 * Tracks one named phase of a transformation: its weight, subtask count, completed count and
 * state. Every phase subscribes to the shared TaskProgressEvent and acts only on events that carry
 * its own name. Setup events add subtasks, and Started events count one more completed subtask.
 * Each matched event publishes OverallProgressEvent so the owner recomputes the weighted total.
 */
namespace Zenletia.XMapProgressManager.ViewModel {
    using System;
    using Microsoft.Practices.Prism.Events;
    using Microsoft.Practices.Prism.ViewModel;

    public class PhaseViewModel : NotificationObject {
        string _taskName;
        double _completed;
        string _currentElement;
        TaskState _state;
        IEventAggregator _eventAggregator;
        public int Weight { get; set; }

        public PhaseViewModel(string name, IEventAggregator eventAggregator) {
            _taskName = name;
            _eventAggregator = eventAggregator;
            _completed = 0;
            Subtasks = 0;
            _currentElement = string.Empty;
            _state = TaskState.Setup;
            TaskProgressEvent taskProgressEvent = eventAggregator.GetEvent<TaskProgressEvent>();
            taskProgressEvent.Subscribe(TaskProgressChanged);
        }

        public enum TaskState {
            Setup,
            info,
            Started,
            Finished,
            Aborted
        }

        public TaskState State {
            get { return _state; }
            set {
                _state = value;
                // Finishing sets the completed count to Subtasks, so a phase with subtasks reads
                // 100.
                if (_state == TaskState.Finished)
                    Progress = Subtasks;
                RaisePropertyChanged("State");
            }
        }

        public string TaskName {
            get { return _taskName; }
        }

        public double Progress {
            // With subtasks, the result is the completed count as a percentage of them, so 3 of 4
            // gives 75. With no subtasks, the raw completed count is returned.
            get { return this.Subtasks != 0 ? Math.Round((float)_completed / this.Subtasks * 100) : _completed; }
            set {
                _completed = Convert.ToInt32(Math.Round(value));
                RaisePropertyChanged("Progress");
            }
        }

        public string CurrentElement {
            get { return _currentElement; }
            set {
                _currentElement = value;
                RaisePropertyChanged("CurrentElement");
            }
        }

        public int Subtasks { get; set; }

        public void TaskProgressChanged(TaskProgressEventInfo Info) {
            if (Info.Task == TaskName) {
                // The cast relies on matching numeric values between the two enums.
                State = (TaskState)Info.State;
                CurrentElement = Info.Current;

                if (Info.State == TaskProgressEventInfo.TaskState.Started) {
                    // The setter stores the value as the completed count, so each Started event
                    // adds one.
                    Progress = _completed + 1;
                }
                if (Info.State == TaskProgressEventInfo.TaskState.Setup) {
                    // A zero weight keeps the previous weight, while subtasks accumulate across
                    // repeated Setup events.
                    Weight = (Info.Weight != 0 ? Info.Weight : this.Weight);
                    Subtasks += Info.Subtasks;
                }
                ReportOverallProgressChanged();
            }
        }

        public void ReportOverallProgressChanged() {
            OverallProgressEvent overallProgressEvent = _eventAggregator.GetEvent<OverallProgressEvent>();

            overallProgressEvent.Publish(new OverallProgressEventInfo { });
        }
    }
}
