/*
 * Counts a value as failed when it is null or whenever T is a value type, so every struct input
 * fails, whether or not it holds a value.
 */
using System.ComponentModel;

namespace Zenletia.Matchine.Runtime.FailTest.AnyTypeButStructFail
{
  [System.Diagnostics.DebuggerStepThrough]
  public static class MatcherOps
  {
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool MλIsFail<T>(this T referent) => referent == null || Helper<T>.IsValueType;
    private struct Helper<T>
    {
      internal static readonly bool IsValueType = typeof(T).IsValueType;
    }
  }
}
