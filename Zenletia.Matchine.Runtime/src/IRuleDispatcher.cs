/*
 * Dispatches numbered rules: Match yields binding sets for a rule, and Body returns a single
 * result.
 */
using System.Collections.Generic;

namespace Zenletia.Matchine.Runtime
{
    public interface IRuleDispatcher<TReturn, TParams, TBindings>
    {
        int RuleCount { get; }

        IEnumerable<TBindings> Match(int rule, ref TParams ruleParams);

        TReturn Body(int rule, ref TParams ruleParams, ref TBindings bindings);
    }
}
