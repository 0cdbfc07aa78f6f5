/*
 * Dispatches numbered rules: Match yields binding sets for a rule, and Body writes its outcome
 * into a MultiResult passed by reference.
 */
using System.Collections.Generic;

namespace Zenletia.Matchine.Runtime
{
    public interface IMultiRuleDispatcher<TReturn, TParams, TBindings>
    {
        int RuleCount { get; }

        IEnumerable<TBindings> Match(int rule, ref TParams ruleParams);

        void Body(int rule, ref TParams ruleParams, ref TBindings bindings, ref MultiResult<TReturn> __result);
    }
}
