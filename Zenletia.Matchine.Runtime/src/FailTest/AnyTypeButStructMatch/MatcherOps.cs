/*
 * Counts a value as failed only when it is null, so a non-nullable struct never fails.
 */
using System.ComponentModel;

namespace Zenletia.Matchine.Runtime.FailTest.AnyTypeButStructMatch
{
  [System.Diagnostics.DebuggerStepThrough]
  public static class MatcherOps
  {
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool MλIsFail<T>(this T referent) => referent == null;
  }
}
