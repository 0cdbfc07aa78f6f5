/*
 * Per-type template overrides that apply once: reading an entry removes it. The dictionary is
 * created on the first write, so callers must pass the struct by ref to keep that dictionary.
 */
using Zenletia.Common.AST;
using System.Collections.Generic;

namespace Zenletia.Common.Tools.PrettyPrinter
{
    struct TemplateOverrides 
    {
        Dictionary<int,Template> overrides;

        internal Template this[int nodeType]
        {
            get {
                Template result = null;
                if (overrides != null
                    && overrides.TryGetValue(nodeType, out result))
                    overrides.Remove(nodeType);

                return result;
            }
            set {
                if (overrides == null)
                    overrides = new Dictionary<int, Template>();
                overrides[nodeType] = value;
            }
        }
    }
}
