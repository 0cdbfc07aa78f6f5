/*
 * Renders a message and an exception chain as one string, either on many indented lines or on a
 * single line where brackets mark nesting and line breaks become '|'. Format writes the message,
 * then each exception's message, Data entries and stack trace, recursing into inner exceptions up
 * to a depth limit, and ends with the outer stack trace. eol is null exactly in single-line mode,
 * and that choice drives the layout in every method.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using Miberia.Common.Text;

namespace Zenletia.Common.Text;


public class ExceptionFormatter
{
	private readonly int indentSize;
	private readonly int indentIncreaseForExceptionData;
	private readonly int aggregateExceptionsToPrint;
	private readonly int aggregateExceptionDeep;
	private readonly int regularExceptionDeep;
	private readonly string? eol;
	private static ExceptionFormatter? defaultFormatter;

	public readonly Func<object?, Exception, string> Formatter;

	public ExceptionFormatter(
		int indentSize = 2,
		int indentIncreaseForExceptionData = 2,
		int aggregateExceptionsToPrint = 3,
		int aggregateExceptionDeep = 3,
		int regularExceptionDeep = 4,
		string? eol = null/*null represent OSNewLine*/,
		bool stripNewLines = false)
	{
		// Single-line mode drops all indentation and leaves eol null.
		if (stripNewLines)
		{
			indentSize = indentIncreaseForExceptionData = 0;
		}
		else
		{
			this.eol = eol ?? Environment.NewLine;
		}

		this.indentSize = indentSize;
		this.indentIncreaseForExceptionData = indentIncreaseForExceptionData;
		this.aggregateExceptionsToPrint = aggregateExceptionsToPrint;
		this.aggregateExceptionDeep = aggregateExceptionDeep;
		this.regularExceptionDeep = regularExceptionDeep;

		Formatter = Format;
	}

	/// <summary>
	/// Builds the shared matcher for line breaks inside messages and stack traces from the runtime
	/// newline, also accepting CR-LF on Windows.
	/// </summary>
	private static EolFinder InitEolFinder()
	{
		if (Environment.NewLine == "\n\r")
		{
			return new EolFinder(
				matchCrLf: false,
				matchLfCr: true,
				'\n'
				);
		}
		else
		{
			return new EolFinder(
				matchCrLf: RuntimeInformation.IsOSPlatform(OSPlatform.Windows),
				matchLfCr: false,
				Environment.NewLine.ToCharArray()
				);
		}
	}
	private static readonly EolFinder eolFinder = InitEolFinder();

	/// <summary>
	/// If two threads race, CompareExchange keeps the first stored formatter and both callers
	/// return that one.
	/// </summary>
	public static ExceptionFormatter Default => defaultFormatter != null ? defaultFormatter : Interlocked.CompareExchange(ref defaultFormatter, new ExceptionFormatter(), null) ?? defaultFormatter;

	private string Format(object? msg, Exception exception)
	{
		var user_text = new StringBuilder();

		if (msg != null)
		{
			user_text.Append(msg);
			if (eol != null)
				user_text.Append(eol);
		}

		Exception e;
		// The wrapper's own message is skipped, at most aggregateExceptionsToPrint inner
		// exceptions are printed, and the closing stack trace is that of InnerException.
		if (exception is AggregateException aggregateException)
		{
			e = aggregateException.InnerException;
			for (int i = 0, end = Math.Min(aggregateException.InnerExceptions.Count, aggregateExceptionsToPrint); i < end; i++)
				AppendException(user_text, aggregateException.InnerExceptions[i], aggregateExceptionDeep, 1);
		}
		else
		{
			AppendException(user_text, e = exception, regularExceptionDeep, 1);
		}

		if (eol == null)
			user_text.Append('[');
		AppendText(user_text, e.StackTrace, 0, 0, true);
		if (eol == null)
			user_text.Append(']');

		return user_text.ToString();
	}

	/// <summary>
	/// levels is the remaining depth: with 4, an exception and up to three inner ones print, each
	/// one indent level deeper.
	/// </summary>
	private void AppendException(StringBuilder text, Exception? ex, int levels, int indentLevel)
	{
		if (levels == 0 || ex == null)
			return;

		if (eol == null)
			text.Append(" [");
		AppendText(text, ex.Message, indentLevel, 0, false);
		if (eol != null)
			text.Append(eol);

		AppendExceptionData(text, ex, indentLevel + indentIncreaseForExceptionData);
		AppendException(text, ex.InnerException, levels - 1, indentLevel + 1);

		if (eol == null)
			text.Append(']');
	}

	private void AppendExceptionData(StringBuilder text, Exception ex, int indentLevel)
	{
		var data = ex.Data;
		if (data != null)
		{
			if (eol == null)
				text.Append(" {");

			int pos;
			foreach (DictionaryEntry entry in data)
			{
				// pos marks the start of the entry so that value continuation lines align after
				// "key = ": indentSize 2, level 3 and key "id" give 6 + 2 + 3 = 11 spaces.
				pos = text.Length;
				AppendText(text, entry.Key.ToString(), indentLevel);
				AppendText(text, " = ", 0);
				if (eol == null)
					text.Append('[');
				AppendText(text, entry.Value?.ToString(), 0, text.Length - pos);
				if (eol == null)
					text.Append("]; ");
				else
					text.Append(eol);
			}

			pos = text.Length;
			AppendText(text, "StackTrace", indentLevel);
			AppendText(text, " = ", 0);
			if (eol == null)
				text.Append('[');
			AppendText(text, ex.StackTrace, 0, text.Length - pos, true);
			if (eol == null)
				text.Append("]}");
			else
				text.Append(eol);
		}
	}

	private void AppendText(StringBuilder text, string? value, int indentLevel, int extraWidthForLineBreak = 0, bool isStackTrace = false)
	{
		if (value == null)
			value = "null";

		AppendIndent(text, indentLevel);
		// The first line's indent is written just above, and only continuation lines use this
		// width.
		int indent = indentSize * indentLevel + extraWidthForLineBreak;

		unsafe
		{
			fixed (char* ptrValue = value)
			{
				var ptr = ptrValue;
				int len = value.Length;

				// In single-line mode stack-trace lines lose their leading spaces, so frames join
				// as "at A|at B".
				if (isStackTrace && eol == null)
					LTrim(ref ptr, ref len);

				while (true)
				{
					// Gives the offset of the next line break within len characters and its
					// length, or a negative value when none remains.
					var pos = eolFinder.Search(ptr, len, out var eolLen);
					if (pos < 0) break;

					text.Append(ptr, pos);

					if (eol is not null)
					{
						text.Append(eol);
						text.Append(' ', indent);
					}
					else
					{
						text.Append('|');
					}

					ptr += pos + eolLen;
					len -= pos + eolLen;

					if (isStackTrace && eol == null)
						LTrim(ref ptr, ref len);
				}
				// Appends whatever follows the last line break.
				text.Append(ptr, len);
			}
		}
	}

	private static unsafe void LTrim(ref char* ptr, ref int len)
	{
		while (len > 0 && *ptr == ' ')
		{
			ptr++;
			len--;
		}
	}

	private StringBuilder AppendIndent(StringBuilder text, int indentCount) => text.Append(' ', indentSize * indentCount);
}
