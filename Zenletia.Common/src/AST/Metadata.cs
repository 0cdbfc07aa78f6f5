/*
 * Ref structs that group internal state for a source, an atom and emission; as ref structs they
 * live only on the stack and cannot be boxed, captured or stored in class fields.
 */
namespace Zenletia.Common.AST;

using Zenletia.Common.Tools;
using Zenletia.Common.Tools.Parser;

public ref struct AstSourceMetadata
{
    internal BaseParser parser;
    internal string indentString;
    internal Compound root;
    internal AstLocator locator;
}

public ref struct AtomMetadata
{
    internal IAtomContent Content;
    internal LocationInfo Location;
}

public ref struct EmitMetadata
{
    internal Comments Comments;
    internal LanguageServices Services;
}
