/*
 * Walks the keys of a compound node one at a time. The Key struct holds the current value and an
 * opaque continuation context between calls, and is passed by ref. GetKey returns false once no
 * further key exists.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Visitor;
using Miberia.Common.Events;
using Miberia.Common.Tools;

namespace Zenletia.Common.Tools.Composition;

public abstract class KeySelector
{
    protected abstract object GetFirstKey(ICompound node, out object nextKeyContext);
    protected abstract object GetNextKey(ICompound node, ref object nextKeyContext);

    /// <summary>
    /// A null Value starts the sequence from GetFirstKey; afterwards GetNextKey runs only while the
    /// context is non-null. A null first key leaves Value null, so the next call starts over.
    /// </summary>
    internal bool GetKey(ICompound node, ref Key key)
    {
        object value;
        if (key.Value is null)
        {
            key.Value = value = GetFirstKey(node, out key.ValueContex);
            return value is not null;
        }
        if (key.ValueContex is not null)
        {
            key.Value = value = GetNextKey(node, ref key.ValueContex);
            return value is not null;
        }
        return false;
    }

    internal struct Key
    {
        public object Value;
        public object ValueContex;
    }
}
