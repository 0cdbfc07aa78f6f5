using System;

namespace Zenletia.Common.AST
{
	/// <summary>
	/// Represents an HSpacing that does not correspond to an anchoring text.
	/// That mean this element will never be showed on a text output.
	/// </summary>
	public class EmptyHSpacing : HSpacing
	{
		/// <summary>
		/// The single shared instance. It has no entries, writes nothing, and leaves the column
		/// unchanged.
		/// </summary>
		internal static readonly EmptyHSpacing Singleton = new EmptyHSpacing();

		private EmptyHSpacing() { }

		public override void Write(IHSpacingOutput output)
		{ }

		internal override int GetColumn(int currentCol, int colsPerIndent, int colsPerTab, int startPos, int len)
		{
			return currentCol;
		}

		internal override bool Equals(int len, ushort[] indTbs, ushort[] spaces)
		{
			throw new NotSupportedException();
		}

		internal override HSpacing Next
		{
			get
			{
				throw new NotSupportedException();
			}

			set
			{
				throw new NotSupportedException();
			}
		}

		internal override int Count
		{
			get { return 0; }
		}

		internal override void Get(int index, out ushort indTb, out ushort spaces)
		{
			// With Count = 0, every index is out of range.
			throw new IndexOutOfRangeException();
		}

		/// <summary>
		/// Fills slot 0 with zeros, so callers that read one entry see an empty one. Both arrays
		/// need at least one element.
		/// </summary>
		internal override void Get(ushort[] indTbs, ushort[] spaces)
		{
			indTbs[0] = 0;
			spaces[0] = 0;
		}
	}
}
