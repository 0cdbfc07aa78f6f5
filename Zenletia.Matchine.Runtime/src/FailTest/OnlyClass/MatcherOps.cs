/*
 * Counts a reference-type value as failed when it is null; the class constraint keeps structs out.
 */
using System.ComponentModel;

namespace Zenletia.Matchine.Runtime.FailTest.OnlyClass
{
  [System.Diagnostics.DebuggerStepThrough]
  public static class MatcherOps
  {
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool MλIsFail<T>(this T referent)
      where T : class => referent == null;
  }
}
