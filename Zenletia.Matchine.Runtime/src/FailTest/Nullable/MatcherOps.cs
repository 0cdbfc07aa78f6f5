/*
 * Counts a nullable struct as failed exactly when it holds no value; any present value matches.
 */
using System;
using System.ComponentModel;

namespace Zenletia.Matchine.Runtime.FailTest.Nullable
{
  [System.Diagnostics.DebuggerStepThrough]
  public static class MatcherOps
  {
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool MλIsFail<T>(this T? referent)
      where T : struct => referent == null;
  }
}
