namespace Zenletia.XMapStudio.Infrastructure.Events
{
    /// <summary>
    /// An error or warning found during a transformation, with where it was found.
    /// </summary>
    public class EWI
    {
        public EWIType Type { get; set; }
        /// <summary>
        /// True when the issue should be shown as soon as it is reported.
        /// </summary>
        public bool InmediateDisplay { get; set; }
        public string Message { get; set; }
        public string File { get; set; }
        public string Line { get; set; }
        public string Project { get; set; }
        public string StackTrace { get; set; }

        public enum EWIType
        {
            Error,
            Warning
        }
    }
}
