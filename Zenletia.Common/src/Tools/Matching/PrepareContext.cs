/*
 * Records variable names declared while a pattern is prepared. Adding a name twice has no effect,
 * and lookups use the default case-sensitive string comparison.
 */
using System.Collections.Generic;

namespace Zenletia.Common.Tools.Matching
{
    public class PrepareContext : IPrepareContext
    {
        HashSet<string> variables = new HashSet<string>();

        public void AddVariable(string variableName)
        {
            variables.Add(variableName);
        }

        public bool HasVariable(string variableName)
        {
            return variables.Contains(variableName);
        }
    }
}
