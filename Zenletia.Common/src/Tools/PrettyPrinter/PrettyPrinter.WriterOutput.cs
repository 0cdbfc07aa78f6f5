/*
 * Holds a formatted text fragment and a pretty-printer output that writes to a TextWriter. Text
 * packs spacing, print operations, the value, an id and flag bits, and reads the flags back as
 * boolean properties. WriterOutput writes repeated characters one by one, and writes a string
 * slice in one of three ways: whole, appended to a StringWriter's builder, or copied in chunks of
 * up to 128 characters.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Runtime.Versioning;
using Zenletia.Common.AST;

namespace Zenletia.Common.Tools.PrettyPrinter
{
	#region Public classes

	/// <summary>
	/// Text with associated formatting operations.
	/// </summary>
	[StructLayout(LayoutKind.Auto), DebuggerDisplay("{Value}")]
	internal struct Text
	{
		internal HSpacing HSpacing;
		internal PrintOp[] Operations;
		internal string Value;
		internal int Id;
		private PrettyPrinterContext.Flags flags;

		#region Method

		/// <summary>
		/// Sets all five fields, so a reused struct keeps nothing from earlier values.
		/// </summary>
		internal void Init(HSpacing hspacing, string value, int id, PrintOp[] operations, PrettyPrinterContext.Flags flags)
		{
			this.HSpacing = hspacing;
			this.Value = value;
			this.Id = id;
			this.Operations = operations;
			this.flags = flags;
		}

		/// <summary>
		/// A fragment is breakable unless the NonBreakable flag bit is set.
		/// </summary>
		internal readonly bool IsBreakable
		{
			get => (flags & PrettyPrinterContext.Flags.NonBreakable) == 0;
		}
		internal readonly bool StripNewLines => (flags & PrettyPrinterContext.Flags.StripNewLines) != 0;
		internal readonly bool MayHaveNewLines => (flags & PrettyPrinterContext.Flags.MayHaveEol) != 0;
		#endregion
	}



	/// <summary>
	/// Provides a pretty printer output that writes to a TextWriter.
	/// </summary>
	public class WriterOutput : PrettyPrinterOutput
	{
		protected readonly TextWriter textWriter;

		public WriterOutput(string indentStr, string newLineStr, TextWriter textWriter) : base(indentStr, newLineStr)
		{
			this.textWriter = textWriter;
		}

		protected override void WriteImpl(char ch, int repeatCount)
		{
			while (repeatCount-- > 0) textWriter.Write(ch);
		}

		/// <summary>
		/// Created on first chunked write and reused by later calls.
		/// </summary>
		private char[] writeBuffer;

		protected override void WriteImpl(string str, int start, int count)
		{
			// A zero or negative count writes nothing.
			if (count <= 0) return;
			if (start == 0 && str.Length == count)
				textWriter.Write(str);
			else if (textWriter is StringWriter w)
			{
				w.Flush();
				// Appending the slice to the builder avoids building a substring or copying
				// through the buffer.
				w.GetStringBuilder().Append(str, start, count);
			}
			else
			{
				var buffer = writeBuffer ?? (writeBuffer = new char[128]);
				while (count > 0)
				{
					// For example, a count of 300 writes chunks of 128, 128 and 44, moving start
					// forward each time.
					int c = Math.Min(128, count);
					str.CopyTo(start, buffer, 0, c);
					textWriter.Write(buffer, 0, c);
					count -= c;
					start += c;
				}
			}
		}
	}

	#endregion
}
