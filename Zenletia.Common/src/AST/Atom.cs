/*
 * Represents indivisible AST leaves whose text can carry comments above, left of, right of and
 * below it. Each atom stores either the bare string or, once it has comments, an IAtomContent
 * object holding the text and the comments; a byte tag says which, and Text, GetContent, visiting
 * and serialization all branch on that tag. Content objects come in compact shapes chosen from a
 * four-bit code of which positions are non-empty: fixed-size above-only classes, an
 * above-plus-right class, a right/below class, and FullData for the rest. Comment changes through
 * AppendComments and Clone return new atoms, while SetBelowComments edits the atom in place. A
 * nested serializer writes flags, tag, kind, text or content and the location serial, and reads
 * them back in the same order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Miberia.Common.Collections;
using Zenletia.Common.Tools;
using Zenletia.Common.Visitor;
using Zenletia.Common.Serialization;
using static System.Diagnostics.Debug;

namespace Zenletia.Common.AST
{
	/// <summary>An atom holds text that can't be further decomposed. Typically, it is
	/// an identifier, a literal, a keyword or an operator.</summary>
	[DebuggerDisplay("{DebuggerDisplay,nq}")]
	public abstract class Atom : IAtom, IAst, IVisitable<IAst>, ILocatable
	{
		internal const string NewLineSymbol = "␤";

		/// <summary>Bits used to serialize the serial.</summary>
		internal const int SerialBits = 21;

		/// <summary>
		/// Shared generator of tree ids, used only by InitSerial.
		/// </summary>
		private static readonly IdGenerator treeIds = IdGeneratorFactory.Instance.Create(637497654432295208, 32, true);

		/// <summary>
		/// Storage tags for dataKind; they are also written to the stream, so their values must
		/// stay fixed.
		/// </summary>
		private const byte TextData = 0;
		private const byte ContentData = 1;

		/// <summary>
		/// Holds a string when dataKind is TextData and an IAtomContent when it is ContentData; the
		/// two fields must always change together, because Text and GetContent cast data by the tag
		/// without checking its type.
		/// </summary>
		private object data; // string or IAtomContent
		/// <summary>
		/// Location serial used as the key for every AstLocatorToken lookup; CopyWithLocationFrom
		/// copies it from another atom, and the serializer writes it last.
		/// </summary>
		private protected uint serial1;
		private byte dataKind; // TextData or ContentData
		/// <summary>
		/// These three flags are set only by CopyWithLocationFrom and by deserialization, and each
		/// maps to one SerializationFlags bit.
		/// </summary>
		private bool hasCopiedLocation;
		private bool prefersSourceSpacing;
		private bool forcesFollowingNewLine;

		#region Validation

		public abstract bool SEquals(IAst other);

		#endregion Validation

		#region Data

		/// <summary>The AST kind.</summary>
		protected abstract int AstType { get; }

		/// <summary>Initializes a new empty instance of <paramref name="this" /> <see cref="Atom" />.</summary>
		protected Atom() { }

		/// <summary>Initializes a new instance of <paramref name="this" /> <see cref="Atom" />.</summary>
		/// <param name="text">The text.</param>
		/// <param name="md">Super constructors metadata.</param>
		protected Atom(string text, ref EmitMetadata md)
		{
			// Null services means the metadata was not filled in, and the EOL search below needs
			// them.
			if (md.Services == null) throw new ArgumentException("Invalid emit metadata.");
			// EOLs are found by searching the text with the EolFinder; any index of zero or more
			// counts, and Validate rejects it unless Flags includes AllowEol.
			Validate(text, md.Services.EolFinder.Search(text, out _) >= 0);
			// Comments found for this text decide whether the atom starts as TextData or
			// ContentData.
			Init(text, md.Comments.GetComments(text));
		}

		/// <summary>Initializes a new instance of <paramref name="this" /> <see cref="Atom" />.</summary>
		/// <param name="text">The text.</param>
		/// <param name="md">Super constructors metadata.</param>
		protected Atom(string text, ref AtomMetadata md)
		{
			// Here multi-line text is detected from the location's line count rather than by
			// scanning the text; Init then takes the serial and any prebuilt content from the
			// metadata.
			Validate(text, md.Location.LineCount > 1);
			Init(text, ref md);
		}

		/// <summary>Initializes a new instance of <paramref name="this" /> <see cref="Atom" />.</summary>
		/// <param name="text">The text (overrided text).</param>
		/// <param name="kind">The atom kind.</param>
		/// <param name="md">Super constructors metadata.</param>
		protected Atom(string text, int kind, ref EmitMetadata md)
		{
			if (md.Services == null) throw new ArgumentException("Invalid emit metadata.");
			// SetKind runs before Validate, so the kind is set before Flags is checked; the base
			// SetKind throws NotSupportedException, so the kind overloads work only in subclasses
			// that override it.
			SetKind(kind, false);
			Validate(text, md.Services.EolFinder.Search(text, out _) >= 0);
			Init(text, md.Comments.GetComments(text));
		}

		/// <summary>Initializes a new instance of <paramref name="this" /> <see cref="Atom" />.</summary>
		/// <param name="text">The text (overrided text).</param>
		/// <param name="kind">The atom kind.</param>
		/// <param name="md">Super constructors metadata.</param>
		protected Atom(string text, int kind, ref AtomMetadata md)
		{
			SetKind(kind, false);
			Validate(text, md.Location.LineCount > 1);
			Init(text, ref md);
		}

		/// <summary>Initializes a new instance of <paramref name="this" /> <see cref="Atom" />.</summary>
		/// <param name="kind">The atom kind.</param>
		/// <param name="md">Super constructors metadata.</param>
		protected Atom(int kind, ref EmitMetadata md)
		{
			if (md.Services == null) throw new ArgumentException("Invalid emit metadata.");
			// With getText true, SetKind returns the text for the kind, which then goes through
			// the same validation as passed-in text.
			string text = SetKind(kind, true);
			Validate(text, md.Services.EolFinder.Search(text, out _) >= 0);
			Init(text, md.Comments.GetComments(text));
		}

		/// <summary>Initializes a new instance of <paramref name="this" /> <see cref="Atom" />.</summary>
		/// <param name="kind">The atom kind.</param>
		/// <param name="md">Super constructors metadata.</param>
		protected Atom(int kind, ref AtomMetadata md)
		{
			string text = SetKind(kind, true);
			Validate(text, md.Location.LineCount > 1);
			Init(text, ref md);
		}

		Atom IAtom.Instance => this;

		/// <summary>
		/// Unsafe.As skips the cast check, so this depends on data matching dataKind.
		/// </summary>
		public string Text => dataKind == TextData ? (string)data : Unsafe.As<IAtomContent>(data).Text;

		/// <summary>
		/// Returns null for plain-text atoms, which makes the null-conditional chains below fall
		/// back to the atom itself.
		/// </summary>
		internal IAtomContent GetContent() => dataKind == ContentData ? Unsafe.As<IAtomContent>(data) : null;

		/// <summary>
		/// The start is the first comment above, else the first comment on the left, else the atom;
		/// right and below comments never count as the start.
		/// </summary>
		IAst IAst.GetStart() => GetContent()?.GetAbove()?.First ?? GetContent()?.GetLeft()?.First ?? (IAst)this;

		/// <summary>
		/// Mirrors GetStart: the last comment below, else the last on the right, else the atom.
		/// </summary>
		IAst IAst.GetEnd() => GetContent()?.GetBelow()?.Last ?? GetContent()?.GetRight()?.Last ?? (IAst)this;

		/// <summary>
		/// Null both when the atom has no content and when the content has nothing at that
		/// position.
		/// </summary>
		public Sequence<IComment> this[CommentPos position] => GetContent()?[position];

		/// <summary>
		/// Returns false with all four outputs null for text-only atoms; true does not mean every
		/// output is non-null.
		/// </summary>
		public bool GetComments(out Sequence<IComment> above, out Sequence<IComment> left, out Sequence<IComment> right, out Sequence<IComment> below)
		{
			if (dataKind == ContentData)
			{
				GetContent().Get(out above, out left, out right, out below);
				return true;
			}
			above = left = right = below = null;
			return false;
		}

		public bool HasComments => dataKind == ContentData;

		internal uint Serial => serial1;

		/// <summary>
		/// Returns an atom with the given four comment sequences and reuses this instance when
		/// nothing changes; empty sequences are first turned into null so that they compare equal
		/// to a missing position.
		/// </summary>
		internal Atom Clone(Sequence<IComment> above, Sequence<IComment> left, Sequence<IComment> right, Sequence<IComment> below)
		{
			if (above != null && above.IsEmpty) above = null;
			if (left != null && left.IsEmpty) left = null;
			if (right != null && right.IsEmpty) right = null;
			if (below != null && below.IsEmpty) below = null;
			Sequence<IComment> a = null, l = null, r = null, b = null;
			GetContent()?.Get(out a, out l, out r, out b);
			// Reference comparison only: equal but distinct sequence objects still produce a copy.
			if ((object)a == above && (object)l == left && (object)r == right && (object)b == below) return this;
			// The shallow copy keeps serial1 and the three location flags; only data and dataKind
			// are replaced below.
			var atom = (Atom)MemberwiseClone();
			// Example: an empty above (now null), a right sequence of two comments and null left
			// and below give code 2, which builds a TRBData.
			int code = GetCommentsCode(above, left, right, below);
			if (code == 0)
			{
				// With no comments left, the copy falls back to plain text and drops the content
				// object.
				atom.data = Text;
				atom.dataKind = TextData;
			}
			else
			{
				atom.data = CreateAtomComments(Text, code, above, left, right, below);
				atom.dataKind = ContentData;
			}
			return atom;
		}

		#endregion Data

		public int TypeId => AstType;

		AstKind IAst.Kind => Kind;

		internal virtual AstKind Kind => AstKind.Atom;

		/// <summary>
		/// The default has no flags, so base atoms reject EOLs and cannot take an end location;
		/// subclasses override this to opt in.
		/// </summary>
		protected internal virtual Flag Flags => Flag.None;

		/// <summary>
		/// -1 means the atom has no kind; the serializer writes a kind only when this is zero or
		/// more.
		/// </summary>
		protected internal virtual int IntKind => -1;

		/// <summary>Set the atom kind.</summary>
		protected virtual string SetKind(int kind, bool getText) => throw new NotSupportedException("This atom has no kinds.");

		/// <summary>
		/// Adds comments at one position and returns a clone that keeps the other positions; the
		/// existing sequence at that position, or an empty builder, is extended.
		/// </summary>
		IAst IAst.AppendComments(List<IComment> comments, CommentPos position, ICopyTrackerTokenSource copyTracker)
		{
			var content = GetContent();
			Sequence<IComment> above = content?.GetAbove(), left = content?.GetLeft(), right = content?.GetRight(), below = content?.GetBelow();
			// Positions other than Above and Right select the below sequence as the starting
			// builder.
			var comments2 = (position == CommentPos.Above ? above : position == CommentPos.Right ? right : below)?.ToBuilder() ?? Sequence.CreateBuilder<IComment>(0);
			switch (position)
			{
				// Only the variable for the rebuilt position changes before Clone; the flag passed
				// to Comment.AppendComments is false for above and true for right and below.
				case CommentPos.Above: Comment.AppendComments(comments2, comments, false); above = comments2.Build(); break;
				case CommentPos.Right: Comment.AppendComments(comments2, comments, true); right = comments2.Build(); break;
				case CommentPos.Below: Comment.AppendComments(comments2, comments, true); below = comments2.Build(); break;
			}
			// Clone normalizes empty sequences and returns this atom when the resulting sequences
			// are the same objects.
			return Clone(above, left, right, below);
		}

		#region Serialization

		/// <summary>
		/// Dispatch data is derived from NodeIndex, which defaults to AstType.
		/// </summary>
		ulong IAst.GetDispatchData() => DispatchData.Encode(NodeIndex);

		protected virtual int NodeIndex => AstType;

		#region Visiting

		/// <summary>
		/// Visits comments and atom in source order: above, left, the atom, right, below, skipping
		/// null positions.
		/// </summary>
		void IVisitable<IAst>.Accept(IVisitor<IAst> visitor)
		{
			if (dataKind == ContentData)
			{
				var content = GetContent();
				Sequence<IComment> c;
				if ((c = content.GetAbove()) != null) Accept(c, visitor);
				if ((c = content.GetLeft()) != null) Accept(c, visitor);
				visitor.Visit(this);
				if ((c = content.GetRight()) != null) Accept(c, visitor);
				if ((c = content.GetBelow()) != null) Accept(c, visitor);
			}
			else visitor.Visit(this);
		}

		private static void Accept(Sequence<IComment> cmt, IVisitor<IAst> visitor)
		{
			// Each comment accepts the visitor itself, in sequence order.
			for (int i = 0, n = cmt.Count; i < n; i++) cmt[i].Accept(visitor);
		}

		#endregion Visiting

		protected static int GetNodeIndex() => DispatchData.GetNodeIndex();

		#endregion Serialization

		#region ILocatable

		/// <summary>
		/// The locator receives this atom's serial plus whether Flags includes LocateAtEnd.
		/// </summary>
		public bool GetLocation(AstLocatorToken locator, out Location location) => locator.GetLocation(serial1, out location, (Flags & Flag.LocateAtEnd) != 0);

		public bool GetLocation(AstLocatorToken locator, out FullLocation location) => locator.GetLocation(serial1, out location, (Flags & Flag.LocateAtEnd) != 0);
		/// <summary>
		/// Range form: this atom's serial marks the start and end's serial marks the end.
		/// </summary>
		internal void GetLocation(AstLocatorToken locator, Atom end, out FullLocation location) => locator.GetLocation(serial1, end.serial1, out location);

		internal bool GetLocation(AstLocatorToken locator, ref PrettyPrinterLocation location) => locator.GetLocation(serial1, ref location);
		/// <summary>
		/// Unlike Clone, attaches below comments to this atom in place; a null argument is ignored,
		/// and a second attempt throws.
		/// </summary>
		internal void SetBelowComments(Sequence<IComment> below)
		{
			if (below != null)
			{
				if (dataKind == TextData)
				{
					// A text-only atom becomes a TRBData with no right comments.
					data = new TRBData(Text, null, below);
					dataKind = ContentData;
				}
				else
				{
					var content = GetContent();
					// Content classes either update themselves (TRBData, FullData) or return a new
					// FullData (the above-only and TAR shapes), so data is reassigned from the
					// result.
					if (content.GetBelow() == null) data = content.SetBelowComments(below);
					else throw new InvalidOperationException("Below comments already set.");
				}
			}
		}
		#endregion ILocatable

		protected virtual string DebuggerDisplay => Text;

		/// <summary>
		/// Bit code of non-empty positions, with above 8, left 4, right 2 and below 1; for example,
		/// non-empty above and right give 10.
		/// </summary>
		internal static int GetCommentsCode(Sequence<IComment> a, Sequence<IComment> l, Sequence<IComment> r, Sequence<IComment> b) => (a != null && a.Count > 0 ? AboveCommentsCode : 0)
				| (l != null && l.Count > 0 ? LeftCommentsCode : 0)
				| (r != null && r.Count > 0 ? RightCommentsCode : 0)
				| (b != null && b.Count > 0 ? BelowCommentsCode : 0);

		/// <summary>
		/// Same code from plain counts, used when the comments are slices of a shared list.
		/// </summary>
		internal static int GetCommentsCode(int aCount, int lCount, int rCount, int bCount) => (aCount > 0 ? AboveCommentsCode : 0)
				| (lCount > 0 ? LeftCommentsCode : 0)
				| (rCount > 0 ? RightCommentsCode : 0)
				| (bCount > 0 ? BelowCommentsCode : 0);

		/// <summary>
		/// Builds content from a shared comment list in which each position is a (start, len)
		/// slice; returns null when every length is zero, so the caller keeps plain text.
		/// </summary>
		internal static IAtomContent CreateAtomComments(string text, ArrayList<IComment> comments, in (int start, int len) a, in (int start, int len) l, in (int start, int len) r, in (int start, int len) b)
		{
			int code = GetCommentsCode(a.len, l.len, r.len, b.len);
			if (code == 0) return null;

			// Above-only content uses classes that are themselves the comment sequence: a
			// fixed-size class for 1 to 4 comments and an array copy above that. For example,
			// a=(3,2) builds TA2Data from comments[3] and comments[4].
			if (code == AboveCommentsCode)
			{
				return a.len switch
				{
					1 => new TA1Data(text, comments[a.start]),
					2 => new TA2Data(text, comments[a.start], comments[a.start + 1]),
					3 => new TA3Data(text, comments[a.start], comments[a.start + 1], comments[a.start + 2]),
					4 => new TA4Data(text, comments[a.start], comments[a.start + 1], comments[a.start + 2], comments[a.start + 3]),
					_ => new TAnData(text, Sequence.ToArray(comments, a.start, a.len)),
				};
			}
			// Code 10: above plus right only.
			if (code == (AboveCommentsCode | RightCommentsCode))
			{
				return new TARData(text, comments.ToCmtSeq(a.start, a.len), comments.ToCmtSeq(r.start, r.len));
			}
			// Codes 1 to 3 have neither the above nor the left bit, so they are right, below or
			// both; this test depends on above and left having the higher bit values.
			if (code <= (RightCommentsCode | BelowCommentsCode))
			{
				return new TRBData(text, r.len == 0 ? null : comments.ToCmtSeq(r.start, r.len), b.len == 0 ? null : comments.ToCmtSeq(b.start, b.len));
			}
			// generic
			return new FullData(text, a.len == 0 ? null : comments.ToCmtSeq(a.start, a.len), l.len == 0 ? null : comments.ToCmtSeq(l.start, l.len),
				r.len == 0 ? null : comments.ToCmtSeq(r.start, r.len), b.len == 0 ? null : comments.ToCmtSeq(b.start, b.len));
		}

		/// <summary>
		/// Sequence overload: computes the code from the sequences and delegates.
		/// </summary>
		internal static IAtomContent CreateAtomComments(string text, Sequence<IComment> a, Sequence<IComment> l, Sequence<IComment> r, Sequence<IComment> b) => CreateAtomComments(text, GetCommentsCode(a, l, r, b), a, l, r, b);

		/// <summary>
		/// Same shape choice as the slice overload, but reuses the given sequences instead of
		/// slicing.
		/// </summary>
		private static IAtomContent CreateAtomComments(string text, int code, Sequence<IComment> a, Sequence<IComment> l, Sequence<IComment> r, Sequence<IComment> b)
		{
			if (code == 0) return null;

			// The above sequence's own kind picks the class, and each constructor casts it to the
			// matching fixed-size sequence type.
			if (code == AboveCommentsCode)
				return a.SequenceKind switch {
						SeqKind.Of1 => new TA1Data(a, text),
						SeqKind.Of2 => new TA2Data(a, text),
						SeqKind.Of3 => new TA3Data(a, text),
						SeqKind.Of4 => new TA4Data(a, text),
						SeqKind.OfN => new TAnData(a, text),
						_ => throw new InvalidOperationException($"Invalid sequence kind {a.SequenceKind} for atom comments.")
					};
			// Sequences that are themselves text-carrying content are unwrapped with RemoveText,
			// so the new content stores a plain sequence.
			if (code == (AboveCommentsCode | RightCommentsCode))
				return new TARData(text, (a as ISequenceWithText)?.RemoveText() ?? a, (r as ISequenceWithText)?.RemoveText() ?? r);
			if (code <= (RightCommentsCode | BelowCommentsCode))
				return new TRBData(text, (r as ISequenceWithText)?.RemoveText() ?? r, (b as ISequenceWithText)?.RemoveText() ?? b);
			// generic
			return new FullData(text, (a as ISequenceWithText)?.RemoveText() ?? a, (l as ISequenceWithText)?.RemoveText() ?? l,
				(r as ISequenceWithText)?.RemoveText() ?? r, b);
		}

		#region class FullData

		/// <summary>
		/// Content for any combination the compact shapes don't cover; below stays writable for
		/// SetBelowComments.
		/// </summary>
		class FullData : IAtomContent
		{
			readonly string text;
			readonly Sequence<IComment> a, l, r;
			Sequence<IComment> b;

			internal FullData(string text, Sequence<IComment> a, Sequence<IComment> l, Sequence<IComment> r, Sequence<IComment> b)
			{
				this.text = text;
				this.a = a;
				this.l = l;
				this.r = r;
				this.b = b;
			}

			string IAtomContent.Text => text;
			byte IAtomContent.Kind => (byte)DataKind.Full;

			Sequence<IComment> IAtomContent.this[CommentPos pos]
			{
				get
				{
					// Unlike the compact shapes, an unknown position throws here instead of
					// returning null.
					return pos switch {
						CommentPos.Above => a,
						CommentPos.Left => l,
						CommentPos.Right => r,
						CommentPos.Below => b,
						_ => throw new ArgumentException(),
					};
				}
			}

			Sequence<IComment> IAtomContent.GetAbove() => a;
			Sequence<IComment> IAtomContent.GetLeft() => l;
			Sequence<IComment> IAtomContent.GetRight() => r;
			Sequence<IComment> IAtomContent.GetBelow() => b;

			IAtomContent IAtomContent.SetBelowComments(Sequence<IComment> below)
			{
				// Below may be set only once; the same instance is returned, so the owning atom's
				// data reference stays valid.
				if (b != null) throw new InvalidOperationException("Below comments already set.");
				b = below;
				return this;
			}

			void IAtomContent.Get(out Sequence<IComment> above, out Sequence<IComment> left, out Sequence<IComment> right, out Sequence<IComment> below)
			{
				above = a;
				left = l;
				right = r;
				below = b;
			}

			/// <summary>
			/// Writes the optional text, then the four sequences in above, left, right, below
			/// order, which Deserialize reads back.
			/// </summary>
			void IAtomContent.Serialize(bool writeText, SerializerContext ctx)
			{
				if (writeText) ctx.Write(text);

				a.Serialize(ctx);
				l.Serialize(ctx);
				r.Serialize(ctx);
				b.Serialize(ctx);
			}

			internal static object Deserialize(string text, bool readText, SerializerContext ctx)
			{
				// When the text was not written, or was read as null, the text recovered from the
				// kind is used; every content shape follows this rule.
				var text2 = !readText ? text : (string)ctx.Read() ?? text;
				return new FullData(text2, Sequence<IComment>.Read(ctx), Sequence<IComment>.Read(ctx), Sequence<IComment>.Read(ctx), Sequence<IComment>.Read(ctx));
			}
		}

		#endregion class FullData

		/// <summary>
		/// Base serializer for atom subclasses; the stream holds a flags byte, a storage tag byte,
		/// a packed kind when present, then text or content, then the 32-bit serial.
		/// </summary>
		protected abstract class Serializer<TAtom> : SerializerDelegate<TAtom> where TAtom : Atom
		{
			/// <summary>
			/// Bit values are stored in the stream, so they must not be renumbered.
			/// </summary>
			protected enum SerializationFlags : byte
			{
				SerializeText = 0x1,
				SerializeKind = 0x2,
				CopiedLocation = 0x4,
				PreferSourceSpacing = 0x8,
				ForceFollowingNewLine = 0x10
			}

			protected override void Serialize(TAtom node, SerializerContext ctx)
			{
				int kind = node.IntKind;
				var flags = (SerializationFlags)0;
				// Content always carries its text in the stream; plain-text atoms carry it only
				// when SerializeText is true.
				if (node.dataKind == TextData && SerializeText || node.dataKind == ContentData) flags |= SerializationFlags.SerializeText;
				// A kind below zero means none, so nothing is written and SetKind is not called on
				// read.
				if (kind >= 0) flags |= SerializationFlags.SerializeKind;
				if (node.hasCopiedLocation) flags |= SerializationFlags.CopiedLocation;
				if (node.prefersSourceSpacing) flags |= SerializationFlags.PreferSourceSpacing;
				if (node.forcesFollowingNewLine) flags |= SerializationFlags.ForceFollowingNewLine;
				ctx.Writer.Write((byte)flags);
				ctx.Writer.Write(node.dataKind);
				if ((flags & SerializationFlags.SerializeKind) != 0) ctx.WritePacked((uint)kind);
				// one of text or data are written depending on flags
				if (node.dataKind == TextData)
				{
					if ((flags & SerializationFlags.SerializeText) != 0) ctx.Write(node.data);
				}
				else if (node.dataKind == ContentData)
				{
					var content = node.GetContent();
					// The content shape byte comes before its payload, so Deserialize can pick the
					// matching class.
					ctx.Writer.Write(content.Kind);
					content.Serialize((flags & SerializationFlags.SerializeText) != 0, ctx);
				}
				ctx.Writer.Write(node.serial1);
			}

			/// <summary>
			/// Subclasses may return false to omit text for plain atoms, but then the text must
			/// come back from the kind on reading.
			/// </summary>
			protected virtual bool SerializeText => true;

			protected override void Deserialize(TAtom node, SerializerContext ctx)
			{
				// Reads the fields in the order Serialize wrote them.
				var flags = (SerializationFlags)ctx.Reader.ReadByte();
				node.hasCopiedLocation = (flags & SerializationFlags.CopiedLocation) != 0;
				node.prefersSourceSpacing = (flags & SerializationFlags.PreferSourceSpacing) != 0;
				node.forcesFollowingNewLine = (flags & SerializationFlags.ForceFollowingNewLine) != 0;
				node.dataKind = ctx.Reader.ReadByte();
				string text = null;
				bool readText = (flags & SerializationFlags.SerializeText) != 0;
				// SetKind is asked for text only when the stream has none; for example, with
				// SerializeKind set and SerializeText clear, the text comes entirely from the
				// kind.
				if ((flags & SerializationFlags.SerializeKind) != 0) text = node.SetKind((int)ctx.ReadPacked(), !readText);
				// one of text or data are read depending on flags
				if (node.dataKind == TextData)
				{
					var atom = (Atom)node;
					var s = readText ? (string)ctx.Read() : text;
					// Reached when neither the stream nor a kind supplied the text.
					if (s == null) throw new NullReferenceException("Null atom text deserializing " + Delegator.Name + ".");
					atom.data = s;
				}
				else if (node.dataKind == ContentData)
				{
					var dataKind = (DataKind)ctx.Reader.ReadByte();
					// Each shape reads its own payload, and the text read here or taken from the
					// kind is its fallback.
					node.data = dataKind switch {
						DataKind.TA1 => TA1Data.Deserialize(text, readText, ctx),
						DataKind.TA2 => TA2Data.Deserialize(text, readText, ctx),
						DataKind.TA3 => TA3Data.Deserialize(text, readText, ctx),
						DataKind.TA4 => TA4Data.Deserialize(text, readText, ctx),
						DataKind.TAn => TAnData.Deserialize(text, readText, ctx),
						DataKind.TAR => TARData.Deserialize(text, readText, ctx),
						DataKind.TRB => TRBData.Deserialize(text, readText, ctx),
						DataKind.Full => FullData.Deserialize(text, readText, ctx),
						_ => throw new InvalidOperationException($"Unexpected data kind {dataKind} deserializing atom {Delegator.FullName}."),
					};
				}
				// The serial is read last, matching its place in Serialize.
				node.serial1 = ctx.Reader.ReadUInt32();
			}

			/// <summary>
			/// The serializer is nested in the atom type it handles, so its declaring type names
			/// that atom in error messages.
			/// </summary>
			public override Type Delegator => GetType().DeclaringType;
		}

		#region class TA1Data

		/// <summary>
		/// Above-only content with one comment; the object is also the comment sequence, so
		/// GetAbove returns itself and no separate sequence is allocated.
		/// </summary>
		internal sealed class TA1Data : Sequence<IComment>.SeqOf1, IAtomContent, ISequenceWithText
		{
			private readonly string text;

			internal TA1Data(string text, IComment item0) : base(item0) { this.text = text; }

			/// <summary>
			/// Copies the item from an existing one-item sequence; the cast fails for other
			/// sequence kinds.
			/// </summary>
			internal TA1Data(Sequence<IComment> comments, string text) : base((Sequence<IComment>.SeqOf1)comments) { this.text = text; }

			byte IAtomContent.Kind => (byte)DataKind.TA1;

			string IAtomContent.Text => text;

			Sequence<IComment> IAtomContent.this[CommentPos pos] => pos == CommentPos.Above ? this : null;

			Sequence<IComment> IAtomContent.GetAbove() => this;

			Sequence<IComment> IAtomContent.GetLeft() => null;

			Sequence<IComment> IAtomContent.GetRight() => null;

			Sequence<IComment> IAtomContent.GetBelow() => null;

			/// <summary>
			/// Adding below comments moves to FullData, with a text-free copy of the above
			/// sequence.
			/// </summary>
			IAtomContent IAtomContent.SetBelowComments(Sequence<IComment> below) => new Atom.FullData(text, new SeqOf1(item0), null, null, below);

			void IAtomContent.Get(out Sequence<IComment> above, out Sequence<IComment> left, out Sequence<IComment> right, out Sequence<IComment> below)
			{
				above = this;
				left = right = below = null;
			}

			/// <summary>
			/// Yields a plain sequence with the same items, so other content classes don't keep a
			/// text-carrying sequence.
			/// </summary>
			Sequence<IComment> ISequenceWithText.RemoveText() => new Sequence<IComment>.SeqOf1(item0);

			void IAtomContent.Serialize(bool writeText, SerializerContext ctx)
			{
				if (writeText) ctx.Write(text);
				// The single comment is written directly rather than as a sequence, and
				// Deserialize reads it the same way.
				ctx.Write(item0);
			}

			internal static object Deserialize(string text, bool readText, SerializerContext ctx)
			{
				var text2 = !readText ? text : (string)ctx.Read() ?? text;
				return new TA1Data(text2, (IComment)ctx.Read());
			}
		}

		#endregion class TA1Data

		#region class TAnData

		/// <summary>
		/// Above-only content backed by an item array, used for more than four sliced comments or
		/// when the given sequence is of kind OfN.
		/// </summary>
		internal sealed class TAnData : Sequence<IComment>.SeqOfN, IAtomContent, ISequenceWithText
		{
			private readonly string text;

			internal TAnData(Sequence<IComment> items, string text) : base((Sequence<IComment>.SeqOfN)items) { this.text = text; }

			internal TAnData(string text, IComment[] items) : base(items) { this.text = text; }

			byte IAtomContent.Kind => (byte)DataKind.TAn;

			string IAtomContent.Text => text;

			Sequence<IComment> IAtomContent.this[CommentPos pos] => pos == CommentPos.Above ? this : null;

			Sequence<IComment> IAtomContent.GetAbove() => this;

			Sequence<IComment> IAtomContent.GetLeft() => null;

			Sequence<IComment> IAtomContent.GetRight() => null;

			Sequence<IComment> IAtomContent.GetBelow() => null;

			void IAtomContent.Get(out Sequence<IComment> above, out Sequence<IComment> left, out Sequence<IComment> right, out Sequence<IComment> below)
			{
				above = this;
				left = right = below = null;
			}

			IAtomContent IAtomContent.SetBelowComments(Sequence<IComment> below) => new Atom.FullData(text, new SeqOfN(items), null, null, below);

			Sequence<IComment> ISequenceWithText.RemoveText() => new Sequence<IComment>.SeqOfN(items);

			void IAtomContent.Serialize(bool writeText, SerializerContext ctx)
			{
				if (writeText) ctx.Write(text);
				// The inherited sequence serialization writes the items, which DeserializeItems
				// reads back.
				Serialize(ctx);
			}

			internal static object Deserialize(string text, bool readText, SerializerContext ctx)
			{
				var text2 = !readText ? text : (string)ctx.Read() ?? text;
				return new TAnData(text2, DeserializeItems(ctx));
			}
		}

		#endregion class TAnData

		#region class TA2Data

		/// <summary>
		/// Two-comment variant of the above-only pattern.
		/// </summary>
		internal sealed class TA2Data : Sequence<IComment>.SeqOf2, IAtomContent, ISequenceWithText
		{
			private readonly string text;

			internal TA2Data(Sequence<IComment> items, string text) : base((Sequence<IComment>.SeqOf2)items) { this.text = text; }

			internal TA2Data(string text, IComment item0, IComment item1) : base(item0, item1) { this.text = text; }

			byte IAtomContent.Kind => (byte)DataKind.TA2;

			string IAtomContent.Text => text;

			Sequence<IComment> IAtomContent.this[CommentPos pos] => pos == CommentPos.Above ? this : null;

			Sequence<IComment> IAtomContent.GetAbove() => this;

			Sequence<IComment> IAtomContent.GetLeft() => null;

			Sequence<IComment> IAtomContent.GetRight() => null;

			Sequence<IComment> IAtomContent.GetBelow() => null;

			void IAtomContent.Get(out Sequence<IComment> above, out Sequence<IComment> left, out Sequence<IComment> right, out Sequence<IComment> below)
			{
				above = this;
				left = right = below = null;
			}

			IAtomContent IAtomContent.SetBelowComments(Sequence<IComment> below) => new Atom.FullData(text, new SeqOf2(item0, item1), null, null, below);

			Sequence<IComment> ISequenceWithText.RemoveText() => new Sequence<IComment>.SeqOf2(item0, item1);

			void IAtomContent.Serialize(bool writeText, SerializerContext ctx)
			{
				if (writeText) ctx.Write(text);
				Serialize(ctx);
			}

			internal static object Deserialize(string text, bool readText, SerializerContext ctx)
			{
				var text2 = !readText ? text : (string)ctx.Read() ?? text;
				return new TA2Data(text2, (IComment)ctx.Read(), (IComment)ctx.Read());
			}
		}

		#endregion class TA2Data

		#region class TA3Data

		/// <summary>
		/// Three-comment variant of the above-only pattern.
		/// </summary>
		internal sealed class TA3Data : Sequence<IComment>.SeqOf3, IAtomContent, ISequenceWithText
		{
			private readonly string text;

			internal TA3Data(Sequence<IComment> items, string text) : base((Sequence<IComment>.SeqOf3)items) { this.text = text; }

			internal TA3Data(string text, IComment item0, IComment item1, IComment item2) : base(item0, item1, item2) { this.text = text; }

			byte IAtomContent.Kind => (byte)DataKind.TA3;

			string IAtomContent.Text => text;

			Sequence<IComment> IAtomContent.this[CommentPos pos] => pos == CommentPos.Above ? this : null;

			Sequence<IComment> IAtomContent.GetAbove() => this;

			Sequence<IComment> IAtomContent.GetLeft() => null;

			Sequence<IComment> IAtomContent.GetRight() => null;

			Sequence<IComment> IAtomContent.GetBelow() => null;

			void IAtomContent.Get(out Sequence<IComment> above, out Sequence<IComment> left, out Sequence<IComment> right, out Sequence<IComment> below)
			{
				above = this;
				left = right = below = null;
			}

			IAtomContent IAtomContent.SetBelowComments(Sequence<IComment> below) => new Atom.FullData(text, new SeqOf3(item0, item1, item2), null, null, below);

			Sequence<IComment> ISequenceWithText.RemoveText() => new Sequence<IComment>.SeqOf3(item0, item1, item2);

			void IAtomContent.Serialize(bool writeText, SerializerContext ctx)
			{
				if (writeText) ctx.Write(text);
				Serialize(ctx);
			}

			internal static object Deserialize(string text, bool readText, SerializerContext ctx)
			{
				var text2 = !readText ? text : (string)ctx.Read() ?? text;
				return new TA3Data(text2, (IComment)ctx.Read(), (IComment)ctx.Read(), (IComment)ctx.Read());
			}
		}

		#endregion class TA3Data

		#region class TA4Data

		/// <summary>
		/// Four-comment variant, the largest fixed size.
		/// </summary>
		internal sealed class TA4Data : Sequence<IComment>.SeqOf4, IAtomContent, ISequenceWithText
		{
			private readonly string text;

			internal TA4Data(Sequence<IComment> items, string text) : base((Sequence<IComment>.SeqOf4)items) { this.text = text; }

			internal TA4Data(string text, IComment item0, IComment item1, IComment item2, IComment item3) : base(item0, item1, item2, item3) { this.text = text; }

			byte IAtomContent.Kind => (byte)DataKind.TA4;

			string IAtomContent.Text => text;

			Sequence<IComment> IAtomContent.this[CommentPos pos] => pos == CommentPos.Above ? this : null;

			Sequence<IComment> IAtomContent.GetAbove() => this;

			Sequence<IComment> IAtomContent.GetLeft() => null;

			Sequence<IComment> IAtomContent.GetRight() => null;

			Sequence<IComment> IAtomContent.GetBelow() => null;

			void IAtomContent.Get(out Sequence<IComment> above, out Sequence<IComment> left, out Sequence<IComment> right, out Sequence<IComment> below)
			{
				above = this;
				left = right = below = null;
			}

			IAtomContent IAtomContent.SetBelowComments(Sequence<IComment> below) => new Atom.FullData(text, new SeqOf4(item0, item1, item2, item3), null, null, below);

			Sequence<IComment> ISequenceWithText.RemoveText() => new Sequence<IComment>.SeqOf4(item0, item1, item2, item3);

			void IAtomContent.Serialize(bool writeText, SerializerContext ctx)
			{
				if (writeText) ctx.Write(text);
				Serialize(ctx);
			}

			internal static object Deserialize(string text, bool readText, SerializerContext ctx)
			{
				var text2 = !readText ? text : (string)ctx.Read() ?? text;
				return new TA4Data(text2, (IComment)ctx.Read(), (IComment)ctx.Read(), (IComment)ctx.Read(), (IComment)ctx.Read());
			}
		}

		#endregion class TA4Data

		#region class TARData

		/// <summary>
		/// Content with comments above and on the right only (code 10).
		/// </summary>
		private class TARData : IAtomContent
		{
			private readonly string text;
			private readonly Sequence<IComment> a, r;

			internal TARData(string text, Sequence<IComment> a, Sequence<IComment> r)
			{
				this.text = text;
				this.a = a;
				this.r = r;
			}

			byte IAtomContent.Kind => (byte)DataKind.TAR;

			string IAtomContent.Text => text;

			Sequence<IComment> IAtomContent.this[CommentPos pos]
			{
				get => pos switch {
					CommentPos.Above => a,
					CommentPos.Right => r,
					_ => null,
				};
			}

			Sequence<IComment> IAtomContent.GetAbove() => a;

			Sequence<IComment> IAtomContent.GetLeft() => null;

			Sequence<IComment> IAtomContent.GetRight() => r;

			Sequence<IComment> IAtomContent.GetBelow() => null;

			/// <summary>
			/// Adding below comments needs the wider FullData, which keeps the existing sequences.
			/// </summary>
			IAtomContent IAtomContent.SetBelowComments(Sequence<IComment> below) => new Atom.FullData(text, a, null, r, below);

			void IAtomContent.Get(out Sequence<IComment> above, out Sequence<IComment> left, out Sequence<IComment> right, out Sequence<IComment> below)
			{
				above = a;
				right = r;
				left = below = null;
			}

			/// <summary>
			/// Writes above, then right; Deserialize reads them in that order.
			/// </summary>
			void IAtomContent.Serialize(bool writeText, SerializerContext ctx)
			{
				if (writeText) ctx.Write(text);
				a.Serialize(ctx);
				r.Serialize(ctx);
			}

			internal static object Deserialize(string text, bool readText, SerializerContext ctx)
			{
				var text2 = !readText ? text : (string)ctx.Read() ?? text;
				return new TARData(text2, Sequence<IComment>.Read(ctx), Sequence<IComment>.Read(ctx));
			}
		}

		#endregion class TARData

		#region class TRBData

		/// <summary>
		/// Content with right comments, below comments or both (codes 1 to 3); either sequence may
		/// be null.
		/// </summary>
		private class TRBData : IAtomContent
		{
			private readonly string text;
			private readonly Sequence<IComment> r;
			private Sequence<IComment> b;

			internal TRBData(string text, Sequence<IComment> r, Sequence<IComment> b)
			{
				this.text = text;
				this.r = r;
				this.b = b;
			}

			byte IAtomContent.Kind => (byte)DataKind.TRB;

			string IAtomContent.Text => text;

			Sequence<IComment> IAtomContent.this[CommentPos pos]
			{
				get => pos switch {
					CommentPos.Right => r,
					CommentPos.Below => b,
					_ => null,
				};
			}

			Sequence<IComment> IAtomContent.GetAbove() => null;

			Sequence<IComment> IAtomContent.GetLeft() => null;

			Sequence<IComment> IAtomContent.GetRight() => r;

			Sequence<IComment> IAtomContent.GetBelow() => b;

			/// <summary>
			/// Mutates in place and succeeds only while no below comments exist.
			/// </summary>
			IAtomContent IAtomContent.SetBelowComments(Sequence<IComment> below)
			{
				if (b != null) throw new InvalidOperationException("Below comments already set.");
				b = below;
				return this;
			}

			void IAtomContent.Get(out Sequence<IComment> above, out Sequence<IComment> left, out Sequence<IComment> right, out Sequence<IComment> below)
			{
				right = r;
				below = b;
				above = left = null;
			}

			void IAtomContent.Serialize(bool writeText, SerializerContext ctx)
			{
				if (writeText) ctx.Write(text);
				r.Serialize(ctx);
				b.Serialize(ctx);
			}

			internal static object Deserialize(string text, bool readText, SerializerContext ctx)
			{
				var text2 = !readText ? text : (string)ctx.Read() ?? text;
				return new TRBData(text2, Sequence<IComment>.Read(ctx), Sequence<IComment>.Read(ctx));
			}
		}

		#endregion class TRBData

		/// <summary>
		/// Shape tags written to the stream by the serializer; changing these values breaks reading
		/// existing data.
		/// </summary>
		protected enum DataKind : byte
		{
			TA1 = 0,    // TA1Data
			TA2 = 1,    // TA2Data
			TA3 = 2,    // TA3Data
			TA4 = 3,    // TA4Data
			TAn = 4,    // TAnData
			TAR = 5,    // TARData
			TRB = 6,    // TRBData
			Full = 7 // FullData
		}

		[Flags]
		protected internal enum Flag
		{
			None = 0,
			/// <summary>Allow atom text to have EOLs.</summary>
			AllowEol = 1,
			/// <summary>
			/// Lets Init accept an end location and makes GetLocation pass true for the end flag.
			/// </summary>
			LocateAtEnd = 2,
			TextIsConstant = 4
			}
		/// <summary>
		/// Bit weights for GetCommentsCode; shape selection compares codes numerically, so above
		/// and left must keep the higher bits.
		/// </summary>
		private protected const int AboveCommentsCode = 8;
		private protected const int LeftCommentsCode = 4;
		private protected const int RightCommentsCode = 2;
		private protected const int BelowCommentsCode = 1;

		/// <summary>
		/// Rejects an end location unless Flags has LocateAtEnd, then takes the serial and uses
		/// prebuilt content when the metadata has it.
		/// </summary>
		private protected void Init(string text, ref AtomMetadata md)
		{
			if (md.Location.AtEnd && (Flags & Flag.LocateAtEnd) == 0) throw new ArgumentException("Invalid atom location.");
			serial1 = md.Location.Serial1;
			if (md.Content != null)
			{
				dataKind = ContentData;
				data = md.Content;
			}
			else
			{
				dataKind = TextData;
				data = text;
			}
		}
		/// <summary>
		/// Same as the metadata overload, but without the end-location check.
		/// </summary>
		private protected void Init(string text, IAtomContent content, ref LocationInfo loc)
		{
			serial1 = loc.Serial1;
			if (content != null)
			{
				dataKind = ContentData;
				data = content;
			}
			else
			{
				dataKind = TextData;
				data = text;
			}
		}

		/// <summary>
		/// Used by the emit-metadata constructors, which never set serial1, so it stays zero.
		/// </summary>
		private void Init(string text, IAtomContent content)
		{
			if (content != null)
			{
				data = content;
				dataKind = ContentData;
			}
			else
			{
				data = text;
				dataKind = TextData;
			}
		}

		/// <summary>
		/// Null or empty text always throws; EOLs throw unless Flags has AllowEol.
		/// </summary>
		private protected void Validate(string text, bool hasEols)
		{
			if (text == null) throw new ArgumentNullException(nameof(text), "text can't be null.");
			if (text.Length == 0) throw new ArgumentException("text can't be empty.", nameof(text));
			if ((Flags & Flag.AllowEol) == 0 & hasEols)
				throw new InvalidOperationException("EOL chars not allowed in text.");
		}

		/// <summary>
		/// Draws tree ids until shifting one left by SerialBits gives a non-zero value, which
		/// leaves the low 21 bits clear. Example: id 1 gives 2097152, while id 2048 gives 2048
		/// &lt;&lt; 21, which wraps the uint to 0, so another id is drawn.
		/// </summary>
		internal static uint InitSerial(out uint treeId)
		{
			uint serVal = 0;
			treeId = 0;
			while (serVal == 0)
			{
				// we can have atoms with zero location (serial = 0 and serial1 = 0)
				treeId = (uint)treeIds.GetId();
				serVal = treeId << SerialBits;
			}
			return serVal;
		}

		/// <summary>Determines whether the location has been copied from another atom.</summary>
		internal bool HasCopiedLocation => hasCopiedLocation;
		internal bool PrefersSourceSpacing=>prefersSourceSpacing;
		internal bool ForcesFollowingNewLine=>forcesFollowingNewLine;

		/// <summary>Creates a copy of this atom with the location information of another atom.
		/// This is useful to reuse text of atoms for line breaking purposes without
		/// inverting the copy relation. Location information is essential for keeping text integrity.
		/// </summary>
		/// <param name="source">The source atom to borrow location information from.</param>
		public Atom CopyWithLocationFrom(Atom source, bool preferSourceSpacing = true, bool forceFollowingNewLine = false)
		{
			if(source == null)
			{
				throw new ArgumentNullException(nameof(source));
			}
			// The shallow clone shares this atom's text or content object and its kind; only the
			// serial and the three flags differ, and the source atom is not changed.
			var clone = (Atom)MemberwiseClone();
			clone.serial1 = source.serial1;
			clone.hasCopiedLocation = true;
			clone.prefersSourceSpacing = preferSourceSpacing;
			clone.forcesFollowingNewLine = forceFollowingNewLine;
			return clone;
		}
	}
}
