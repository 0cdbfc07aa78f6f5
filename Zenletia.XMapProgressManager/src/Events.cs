/*
 * Prism aggregator events and their payload classes for progress reporting. Publishers call
 * GetEvent<T>().Publish with the matching info object, and the event aggregator delivers that
 * object to subscribers.
 */
using Microsoft.Practices.Prism.Events;

namespace Zenletia.XMapProgressManager
{
	public class ConversionProgressEvent : CompositePresentationEvent<ConversionProgressEventInfo>
	{ }
	
	public class OverallProgressEvent : CompositePresentationEvent<OverallProgressEventInfo>
	{ }
	
	public class TaskProgressEvent : CompositePresentationEvent<TaskProgressEventInfo>
	{ }
	
	public class ConversionProgressEventInfo
	{
		public int Count { get; set; }
		/// <summary>
		/// Identifies the process the event concerns. The progress view model fills it from its
		/// ProcessId, which stays -1 until assigned.
		/// </summary>
		public int ProcessID { get; set; }
		public ConversionProgressEventType EventType { get; set; }
		
		public enum ConversionProgressEventType
		{
			Started,
			Finished,
			Aborted,
			Binaries,
			Requirements, 
			NoProjects,
			RequestCancellation,
			Completed
		}
	}
	public class OverallProgressEventInfo
	{
	}
	
	public class TaskProgressEventInfo
	{
		
		public string Task { get; set; }		
		public string Current { get; set; }
		public int Subtasks { get; set; }
		public int Weight { get; set; }
		public TaskState State { get; set; }
		
		public enum TaskState
		{			
			Setup,
			info,
			Started,
			Finished,
			Aborted,
			Requirements
		}
	}
}
