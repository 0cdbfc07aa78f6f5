/*
 * Interfaces for a parsed source and its printer. IAstSource combines a text item, read-only
 * decorations and a root compound, and adds indexed compounds, parse errors, a locator token and
 * summary computation. IDecorable gives writable decorations where IDecorated only reads them,
 * both keyed by a long. IAstSourcePrinter writes a source to a TextWriter for the language it
 * names.
 */
namespace Zenletia.Common.AST;

using Zenletia.Common.Store;
using Zenletia.Common.Tools;
using Zenletia.Common.Tools.Parser;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.IO;

public interface IContextSource
{
    Compound Root { get; }
}

public interface IDecorable
{
    WritableDecoration<T> GetDecoration<T>(long decorationKey);
}

public interface IDecorated
{
    Decoration<T> GetDecoration<T>(long decorationKey);
}

[CLSCompliant(true)]
public interface IAstSource : ITextItem, IDecorated, IContextSource
{
    LanguageServices Services { get; }
    [CLSCompliant(false)]
    public Compound this[int idx] { get; }
    AstLocatorToken GetLocatorToken();
    ImmutableArray<ParseError> Errors { get; }

    /// <summary>
    /// Generic over the categorizer, so a struct categorizer is passed without boxing.
    /// </summary>
    Summary ComputeSummary<T>(T categorizer) where T : INodeCategorizer;
}

[CLSCompliant(true)]
public interface IAstSourcePrinter
{
    string Language { get; }
    void Print(IAstSource source, TextWriter output);
}
