/*
 * Byte-sized opcodes for pretty-printer operations covering spacing, newlines, indentation,
 * margins, and switching the maximum line length and newlines on and off.
 */
namespace Zenletia.Common.Tools.PrettyPrinter;

internal enum PrintOpCode : byte
{ 
	Space,
	OptSpace,
	Anchor,
	NewLine,
	OptNewLine,
	IncIndent,
	DecIndent,
	ResetMargin,
	SaveIndent,
	RestoreIndent,
	SetMargin,
	DelayedNewLine,
	DisableMaxLineLength,
	EnableMaxLineLength,
	DisableNewLines,
	EnableNewLines,
	RestoreFlags,
	Indent,
	Unindent
}
