using System;
using System.Diagnostics;

namespace Zenletia.Common.TaskController.Tools.EventLogger
{
    /// <summary>
    /// Writes errors and warnings to the trace listeners; logging never throws to the caller.
    /// </summary>
    public static class EventLogger
    {
        public static void Error(Exception exception)
        {
            Write(TraceEventType.Error, exception);
        }

        public static void Error(string message)
        {
            Write(TraceEventType.Error, message);
        }

        public static void Warning(Exception exception)
        {
            Write(TraceEventType.Warning, exception);
        }

        /// <summary>
        /// Logs an error reported by the transformation process.
        /// </summary>
        public static void ErrorProcess(Exception exception)
        {
            Write(TraceEventType.Error, "Process: " + exception);
        }

        private static void Write(TraceEventType type, object message)
        {
            try
            {
                if (type == TraceEventType.Error)
                    Trace.TraceError(Convert.ToString(message));
                else
                    Trace.TraceWarning(Convert.ToString(message));
            }
            catch (Exception)
            {
            }
        }
    }
}
