using Zenletia.Common.TaskController.Tools.ProgressReporter;

namespace Zenletia.XMapProgressManager.ViewModel
{
	public partial class ProgressManagerViewModel
	{
		/// <summary>
		/// Progress messages advance the count, an abort marks the run in error, and a report
		/// flagged InProjectFinished ends the run.
		/// </summary>
		public virtual void Report(TaskProgressData t)
		{
			switch (t.State)
			{
				case TaskProgressData.TaskState.ProcessProgress:
					OnProgress(t.Message);
					break;
				case TaskProgressData.TaskState.Aborted:
					OnTransformationAborted();
					break;
			}
			if (t.InProjectFinished)
				OnTransformationFinished();
		}
	}
}
