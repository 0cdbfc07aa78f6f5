using System;

namespace System.Diagnostics;

/// <summary>
/// Pauses the process for a debugger when it is turned on through an environment variable.
/// </summary>
public class DebuggerExt
{
    /// <summary>
    /// The variables are captured once, so changes made after this class first loads are not seen.
    /// </summary>
    private static System.Collections.IDictionary vars = Environment.GetEnvironmentVariables();

    private static string? procName = null;

    /// <summary>
    /// Attach a debugger when it's available when an environment variable is set. If not,<br/> the debugger
    /// is lunched and then waits for closing.
    /// </summary>
    /// <param name="envVar">The environment variable that indicates the debuger will be attach.</param>
    /// <exception cref="NotImplementedException">The lunch of the debugger is not possible
    /// on <see cref="Environment.OSVersion"/> platform.</exception>
    public static void BreakOrWaitAttach(string envVar)
    {
        // An unset or empty variable means no debugger is wanted.
        if (vars[envVar] is not string v || String.IsNullOrEmpty(v)) // debugger attach requirement is disabled
            return;

        if (System.Diagnostics.Debugger.IsAttached) Debugger.Break();

        else if (OperatingSystem.IsWindows())
        {
            if (!System.Diagnostics.Debugger.Launch())
            {
                // The BreakOrWaitAttach variable can name the process to start. The caller is
                // blocked until that process exits, which gives time to attach, and the process
                // name is cached after first use.
                procName ??= (string)vars["BreakOrWaitAttach"]! ?? "cmd.exe";
                Process.Start(procName).WaitForExit();
                System.Diagnostics.Debugger.Break();
            }
        }
        else if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
        {
            procName ??= (string)vars["BreakOrWaitAttach"]! ?? "/bin/bash";
            Process.Start(procName).WaitForExit();
            System.Diagnostics.Debugger.Break();
        }
        else throw new NotImplementedException();
    }
}
