namespace Zenletia.Common.AST
{
	/// <summary>
	/// Provides access to the AST types handled by the parser and the language internally.
	/// </summary>
	public class AstTypes
	{
		/// <summary>Unique type identifier for the <c>Empty</c> atom.</summary>
		public const int EmptyAtom = 0x40000001;
		/// <summary>Unique type identifier for the <c>Err</c> atom.</summary>
		public const int ErrorAtom = 0x40000002;
		/// <summary>Unique type identifier for the <c>LineComment</c> atom.</summary>
		public const int LineComment = 0x40000003;
		/// <summary>Unique type identifier for the <c>BlockComment</c> atom.</summary>
		public const int BlockComment = 0x40000004;
		/// <summary>Unique type identifier for the <c>TagComment</c> atom.</summary>
		public const int TagComment = 0x40000005;
		/// <summary>Unique type identifier for the <c>CommentedNode</c> compound.</summary>
		public const int CommentedNode = 0x40000006;
		/// <summary>Unique type identifier for the <c>CommentedRoot</c> compound.</summary>
		public const int CommentedRoot = 0x40000007;
		/// <summary>Unique type identifier for the <c>Compound</c> base type.</summary>
		public const int CompoundStart = 0;
	}
}
