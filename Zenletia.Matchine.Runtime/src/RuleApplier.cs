/*
 * Runs a rule dispatcher: rules are tried in index order, and a rule whose Match yields bindings
 * has its Body run with them. ruleParams goes by ref to both calls, so later rules see any change
 * the calls make.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Zenletia.Matchine.Runtime
{
  [DebuggerStepThrough]
  public class RuleApplier
  {
    public static TReturn Apply<TReturn, TParams, TBindings>(IRuleDispatcher<TReturn, TParams, TBindings> dispatcher, TParams ruleParams)
    {
      if (dispatcher == null)
        throw new ArgumentNullException("dispatcher");

      int count = dispatcher.RuleCount;
      for (int i = 0; i < count; i++)
      {
        // Only the first bindings of the first matching rule are used, and returning from the
        // foreach disposes the match enumerator. With no match, the result is default(TReturn).
        foreach (var ruleBindings in dispatcher.Match(i, ref ruleParams))
        {
          var bindings = ruleBindings;
          return dispatcher.Body(i, ref ruleParams, ref bindings);
        }
      }

      return default(TReturn);
    }

    public static IEnumerable<TReturn> Apply<TReturn, TParams, TBindings>(IMultiRuleDispatcher<TReturn, TParams, TBindings> dispatcher, TParams ruleParams)
    {
      // This method is an iterator, so the null check runs on the first MoveNext, not at the call.
      if (dispatcher == null)
        throw new ArgumentNullException("dispatcher");

      var result = new MultiResult<TReturn>();
      int count = dispatcher.RuleCount;
      for (int i = 0; i < count; i++)
      {
        foreach (var ruleBindings in dispatcher.Match(i, ref ruleParams))
        {
          var bindings = ruleBindings;
          dispatcher.Body(i, ref ruleParams, ref bindings, ref result);
          
          // Body either sets one value or fills values; values is cleared after its items are
          // yielded, so the next binding starts fresh.
          if (result.values == null)
          {
            yield return result.value;
          }
          else
          {
            foreach (TReturn item in result.values)
            {
              yield return item;
            }
            result.values = null;
          }
        }
      }
    }
  }
}
