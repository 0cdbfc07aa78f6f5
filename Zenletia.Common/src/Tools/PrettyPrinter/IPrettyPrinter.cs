using Zenletia.Common.AST;
using System.IO;

namespace Zenletia.Common.Tools.PrettyPrinter;

/// <summary>
/// Prints an AST or an AST source for one language, to a file, a writer or an output.
/// </summary>
public interface IPrettyPrinter
{
	string Language { get; }

	/// <summary>
	/// Print the AST to the give filename, without decoration
	/// </summary>
	/// <param name="node">The root of the AST to print</param>
	/// <param name="filename">The file to print the AST to</param>
	/// <param name="options">Options to pass to the PrettyPrinterOptions</param>
	void Print(
		ICompound node,
		string filename,
		PrettyPrinterOptions options,
		IDecorated decorated = null,
		AstLocatorToken locator = default);

	/// <summary>
	/// Print the AST to the given output writer, without decoration
	/// </summary>
	/// <param name="node">The root of the AST to print</param>
	/// <param name="output">the output naked writer, default encoding is UTF8 without BOM</param>
	/// <param name="options">Options to pass to the PrettyPrinterOptions</param>
	void Print(
		ICompound node,
		TextWriter output,
		PrettyPrinterOptions options,
		IDecorated decorated = null,
		AstLocatorToken locator = default);

	/// <summary>
	/// Print the AST to the given output stream, without decoration
	/// </summary>
	/// <param name="node">The root of the AST to print</param>
	/// <param name="output">the output naked writer, default encoding is UTF8 without BOM</param>
	/// <param name="options">Options to pass to the PrettyPrinterOptions</param>
	void Print(
		ICompound node,
		PrettyPrinterOutput output,
		PrettyPrinterOptions options,
		IDecorated decorated = null,
		AstLocatorToken locator = default);

	/// <summary>
	/// Print the IAstSource to the give filename, without decoration
	/// </summary>
	/// <param name="source">The source of the AST to print</param>
	/// <param name="filename">The file to print the AST to</param>
	/// <param name="options">Options to pass to the PrettyPrinterOptions</param>
	void Print(
		IAstSource source,
		string filename,
		PrettyPrinterOptions options);

	/// <summary>
	/// Print the IAstSource to the given output writer, without decoration
	/// </summary>
	/// <param name="source">The source of the AST to print</param>
	/// <param name="output">the output naked writer, default encoding is UTF8 without BOM</param>
	/// <param name="options">Options to pass to the PrettyPrinterOptions</param>
	void Print(
		IAstSource source,
		TextWriter output,
		PrettyPrinterOptions options);
}
