using System;
using System.Text;

namespace Zenletia.Common.AST
{
	/// <summary>
	/// <para>Defines the contract for putting white spaces on a AST.</para>
	/// <para>Represents the horizontal spacing between two elements of the AST.</para>
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("{ToString()}")]
	public abstract class HSpacing
	{
		/// <summary>
		/// Width is the column reached from column 1, minus 1. For example, two spaces reach column
		/// 3, giving a width of 2.
		/// </summary>
		public int GetWidth(int colsPerIndent, int colsPerTab)
		{
			return GetColumn(1, colsPerIndent, colsPerTab, 0, Count) - 1;
		}

		public int GetColumn(int currentCol, int colsPerIndent, int colsPerTab)
		{
			return GetColumn(currentCol, colsPerIndent, colsPerTab, 0, Count);
		}

		/// <summary>
		/// Create the spacing representation between two elements of an AST.
		/// Any Tab will be represented by a right arrow and a leading indent will be represented left-right arrow.
		/// Any space will be represented by a dot.
		/// </summary>
		/// <returns>The String representation of the hspacing.</returns>
		public override string ToString() => GetText('∙', '→', '↔');

		public string GetText(char spaceChar, char tabChar, char indentChar)
		{
			var strGen = new StringBuilder();

			for (int i = 0, end = Count; i < end; i++)
			{
				Get(i, out ushort indTb, out ushort spaces);
				// An indTb above 32767 holds a tab count of indTb - 32767; otherwise it is a
				// number of indent levels. For example, 32769 means 2 tabs and 3 means 3 indents.
				if (indTb > HSpacingFactory.TAB_BASE)
					strGen.Append(tabChar, indTb - HSpacingFactory.TAB_BASE);
				else
					strGen.Append(indentChar, indTb);
				strGen.Append(spaceChar, spaces);
			}

			return strGen.ToString();
		}


		public abstract void Write(IHSpacingOutput output);

		internal HSpacing() { }

		#region Internal and protected members

		internal abstract int GetColumn(int currentCol, int colsPerIndent, int colsPerTab, int startPos, int len);
		internal abstract bool Equals(int len, ushort[] indTbs, ushort[] spaces);
		internal abstract HSpacing Next { get; set; }
		internal abstract int Count { get; }

		// Base index is 0
		internal abstract void Get(int index, out ushort indTb, out ushort spaces);
		internal abstract void Get(ushort[] indTbs, ushort[] spaces);

		/// <summary>
		/// Builds a single entry with indentLevel indents and zero spaces.
		/// </summary>
		public static HSpacing Create(ushort indentLevel)
		{
			return HSpacingFactory.Create(1, new ushort[] { indentLevel }, new ushort[1]);
		}

		/// <summary>
		/// HSpace values not listed in the switch add nothing.
		/// </summary>
		public static HSpacing Create(params HSpace[] spacing)
		{
			var factory = new HSpacingFactory();

			for (int i = 0, end = spacing.Length; i < end; i++)
				switch (spacing[i])
				{
					case HSpace.Tab: factory.AddTabs(1); break;
					case HSpace.Tab2: factory.AddTabs(2); break;
					case HSpace.Tab3: factory.AddTabs(3); break;
					case HSpace.Tab4: factory.AddTabs(4); break;
					case HSpace.Indent: factory.Indent(1); break;
					case HSpace.Indent2: factory.Indent(2); break;
					case HSpace.Indent3: factory.Indent(3); break;
					case HSpace.Indent4: factory.Indent(4); break;
					case HSpace.Space:
					case HSpace.Space1: factory.AddSpaces(1); break;
					case HSpace.Space2: factory.AddSpaces(2); break;
					case HSpace.Space3: factory.AddSpaces(3); break;
					case HSpace.Space4: factory.AddSpaces(4); break;
					case HSpace.Space5: factory.AddSpaces(5); break;
					case HSpace.Space6: factory.AddSpaces(6); break;
					case HSpace.Space7: factory.AddSpaces(7); break;
					case HSpace.Space8: factory.AddSpaces(8); break;
					case HSpace.Space9: factory.AddSpaces(9); break;
					case HSpace.Space10: factory.AddSpaces(10); break;
				}

			return factory.Create();
		}

		internal HSpacing RemovePreffix(HSpacing prefix)
		{
			var count = Count;
			
			int i = 0;
			for (int end = Math.Min(count, prefix.Count); i < end; i++)
			{
				Get(i, out var tb, out var spcs);
				prefix.Get(i, out var prefixTb, out var prefixSpcs);
				if (tb != prefixTb || spcs != prefixSpcs)
				{
					break;
				}
			}

			// When even the first entry differs from the prefix, the same instance is returned
			// unchanged.
			if (i == 0)
			{
				return this;
			}
			else if (i < count)
			{
				var newLen = count - i;
				var tbs = new ushort[newLen];
				var spcs = new ushort[newLen];
				for (int j = 0; j < newLen; i++, j++)
				{
					Get(i, out tbs[j], out spcs[j]);
				}
				return HSpacingFactory.Create(newLen, tbs, spcs);
			}
			else
				return HSpacingFactory.Empty;
		}

		/// <summary>
		/// Compute the column at the end of this element and then return it.
		/// </summary>
		/// <remarks>
		/// The spacing can be composed by indentations, tabulations and spaces.
		/// The indentation is an adjustment in function of the indentation column size.
		/// The tabs are used to get an new aligned tab.
		/// The spaces are use to separate the elements by n blank spaces.
		/// </remarks>
		/// <param name="col">The current column location.</param>
		protected internal static int ComputeColumn(
			int col, int indTb, int spaces,
			int colsPerIndent, int colsPerTab)
		{
			int tabs = 0;
			int indents = 0;
			// indTb uses the same encoding as in GetText: values above 32767 are tab counts.
			if (indTb > HSpacingFactory.TAB_BASE)
				tabs = indTb - HSpacingFactory.TAB_BASE;
			else
				indents = indTb;
			// Columns here are 0-based. Tabs move to a later multiple of colsPerTab; indents and
			// spaces add fixed widths. For example, col 5, colsPerTab 4, 1 tab and 2 spaces give
			// (5/4 + 1) * 4 + 2 = 10, and col 5 with 2 indents of 4 plus 1 space gives 14.
			return spaces + (indents * colsPerIndent) + (tabs > 0 ? ((col / colsPerTab) + tabs) * colsPerTab : col);
		}

		/// <summary>
		/// Uses the same indTb encoding to choose between writing tabs or indents.
		/// </summary>
		protected static void IndentTab(IHSpacingOutput output, ushort indTb)
		{
			if (indTb > HSpacingFactory.TAB_BASE)
				output.Tabs(indTb - HSpacingFactory.TAB_BASE);
			else
				output.Indent(indTb);
		}

		#endregion
	}
}
