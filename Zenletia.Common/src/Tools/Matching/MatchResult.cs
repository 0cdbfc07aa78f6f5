/*
 * Holds a success flag and named bindings. Combine builds a new result that succeeds only when
 * both inputs succeed and holds the union of their bindings. SetBinding changes the instance in
 * place, which is why SingleElementBindMatcher applies it to a fresh result from Combine rather
 * than to the incoming one.
 */
using System.Collections.Generic;
using System.Linq;

using Zenletia.Common.AST;

namespace Zenletia.Common.Tools.Matching
{

    public class MatchResult : IMatchResult
    {
        Dictionary<string, object> Bindings;

        bool result;
        public MatchResult(bool result)
        {
            this.result = result;
            Bindings = new Dictionary<string, object>();
        }

        public bool Success => result;

        public IMatchResult Combine(IMatchResult matchResult)
        {
            // The receiver's pairs are written last, so they win on a shared name. For example,
            // {x:1} combined with {x:2, y:3} gives {x:1, y:3}.
            MatchResult ret = new MatchResult(this.result && matchResult.Success);
            foreach (var x in (matchResult.BindingNames.Select(x => System.Tuple.Create(x, matchResult[x]))
                .Concat(this.BindingNames.Select(x => System.Tuple.Create(x, this[x])))))
            {
                ret.Bindings[x.Item1] = x.Item2;
            }

            return ret;
        }

        public int BindingCount => this.Bindings.Count;

        /// <summary>
        /// An unknown name throws KeyNotFoundException from the dictionary instead of returning
        /// null.
        /// </summary>
        public object this[string bindingName] => this.Bindings[bindingName];

        public IEnumerable<string> BindingNames => this.Bindings.Select(x => x.Key);

        internal void SetBinding(string name, object element)
        {
            this.Bindings[name] = element;
        }

        public static IMatchResult Fail = new MatchResult(false);
        public static IMatchResult EmptySuccess = new MatchResult(true);

        /// <summary>
        /// Wraps one result as a sequence for callers of the multi-match API.
        /// </summary>
        public static IEnumerable<IMatchResult> SingleElementSequence(IMatchResult currentResult)
        {
            yield return currentResult;
        }
    }
}
