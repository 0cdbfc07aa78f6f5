/*
 * Represents a multi-line comment as an array of lines, each paired with a serial that a locator
 * turns into a source position. Emit builds comments from code with serial 0 and index 0, while
 * Create takes serials from parsed input along with a mark index. The nested serializer writes the
 * line count, each line's text and serial, then the index, and reads them back in that order. The
 * constructor refuses empty input, so a first and last line always exist for location and mark
 * lookups.
 */
using Zenletia.Common.Serialization;
using Miberia.Common.Collections;
using System.ComponentModel.Composition;
using System.Runtime.CompilerServices;

namespace Zenletia.Common.AST
{
	public class BlockComment : Comment
	{
		public struct Line
		{
			public readonly string Text;
			/// <summary>
			/// 0 for lines with no source position.
			/// </summary>
			internal readonly uint Serial;

			internal Line(string text, uint serial) { Text = text; Serial = serial; }

			internal string GetText(Miberia.Common.Text.EolFinder eolFinder) => LineComment.GetText(Text, eolFinder);

			public bool GetLocation(AstLocatorToken locator, out Location location)
				=> locator.GetLocation(Serial, out location, false);
		}

		[Export(typeof(ISerializerDelegate))]
		private class Serializer : SerializerDelegate<BlockComment>
		{
			public override long Key { get { return 637109620072107058; } }

			protected override void Serialize(BlockComment node, SerializerContext ctx)
			{
				var writer = ctx.Writer;
				var len = (uint)node.LineCount;
				// The count is packed, then each line gives its text and serial, in the order
				// CreateObject reads them.
				ctx.WritePacked(len);
				for (var i = 0; i < len; i++)
				{
					ref readonly var line = ref node.text[i];
					writer.Write(line.Text);
					writer.Write(line.Serial);
				}
				ctx.WritePacked(node.Index);
			}
			protected override BlockComment CreateObject(SerializerContext ctx)
			{
				var len = (int)ctx.ReadPacked();
				var text = new Line[len];
				var reader = ctx.Reader;
				for (var i = 0; i < len; i++)
					text[i] = new Line(reader.ReadString(), reader.ReadUInt32());
				return new BlockComment(text, ctx.ReadPacked());
			}
		}

		private readonly Line[] text;
		/// <summary>
		/// Selects which pair of opening and closing marks the language services supply for this
		/// comment.
		/// </summary>
		internal readonly uint Index;

		private BlockComment(Line[] text, uint index)
		{
			ArgumentNullException.ThrowIfNull(text);
			if (text.Length == 0) throw new ArgumentException("Empty block comment");
			this.text = text;
			Index = index;
		}

		protected override int AstType => AstTypes.BlockComment;
		protected override IAst Start => this;
		protected override IAst End => this;
		public override bool IsLineComment => false;

		/// <summary>
		/// The start comes from the first line's serial; the full range spans the first to the last
		/// line.
		/// </summary>
		public override bool GetLocation(AstLocatorToken locator, out Location location)
			=> text[0].GetLocation(locator, out location);
		public override bool GetLocation(AstLocatorToken locator, out FullLocation location)
			=> locator.GetLocation(text[0].Serial, text[^1].Serial, out location);

		protected override int PartCount => text.Length;

		/// <summary>
		/// Item2 is the line's length, plus the opening marks on the first line and the closing
		/// marks on the last, so a one-line comment gets both. Example: text of length 3 with
		/// two-character marks gives 3 + 2 + 2 = 7. Item1 is the source line, or 0 when the serial
		/// is 0 or the locator finds nothing.
		/// </summary>
		protected override void GetPartInfo(int i, LanguageServices services, AstLocatorToken locator, ref (int, uint) info)
		{
			ref readonly var line = ref text[i];
			info.Item2 = (uint)line.Text.Length;
			info.Item1 = line.Serial > 0 && locator.GetLocation(line.Serial, out Location location, false) ? location.Line : 0;

			if (i == 0)
				info.Item2 += (uint)services.GetBlockCommentMarks(Index).Item1.Length;

			if (i == text.Length - 1)
				info.Item2 += (uint)services.GetBlockCommentMarks(Index).Item2.Length;
		}

		public IEnumerable<string> Lines
		{
			get
			{
				foreach (var line in text)
					yield return line.Text;
			}
		}

		public Line this[int index] { get { return text[index]; } }

		public int LineCount { get { return text.Length; } }

		/// <summary>
		/// Compares only line texts and ignores serials and Index, so an emitted comment equals a
		/// parsed one with the same lines.
		/// </summary>
		public override bool SEquals(IAst other)
		{
			if (other is BlockComment comment)
			{
				var len = text.Length;
				if (len == comment.text.Length)
				{
					for (var i = 0; i < len; i++)
						if (text[i].Text != comment.text[i].Text)
							return false;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Each line is passed to LineComment.Check before it is stored.
		/// </summary>
		public static BlockComment Emit(LanguageServices services, IEnumerable<string> lines)
		{
			var list = new ArrayList<Line>();

			foreach (var line in lines)
			{
				LineComment.Check(line, services);
				list.Add(new Line(line, 0));
			}

			return new BlockComment(list.MoveToArray(), 0);
		}
		public static BlockComment Emit(LanguageServices services, params string[] lines)
			=> Emit(services, (IEnumerable<string>)lines);

		internal static BlockComment Create(IEnumerable<(string, LocationInfo)> lines, uint index)
		{
			var list = new ArrayList<Line>();

			foreach (var (text, location) in lines)
				list.Add(new Line(text, location.Serial1));

			return new BlockComment(list.MoveToArray(), index);
		}

		internal static BlockComment Create(uint index, params string[] lines)
		{
			var list = new ArrayList<Line>(lines.Length, false);

			for (var i = 0; i < lines.Length; i++)
				list.Add(new Line(lines[i], 0));

			return new BlockComment(list.MoveToArray(), index);
		}
	}
}
