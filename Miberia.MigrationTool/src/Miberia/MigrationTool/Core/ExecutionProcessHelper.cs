namespace Miberia.MigrationTool.Core
{
    /// <summary>
    /// Reaches the running transformation from places that do not hold its ProcessManager, such as
    /// the window closing during a run.
    /// </summary>
    public static class ExecutionProcessHelper
    {
        /// <summary>
        /// The ProcessManager whose transformation runs now; null when none does.
        /// </summary>
        public static ProcessManager Current { get; set; }

        public static void StopTransformation()
        {
            var current = Current;
            if (current != null)
                current.CancelTransformation();
        }
    }
}
