namespace Zenletia.Common.AST
{
	/// <summary>
	/// The type ids of <see cref="AstTypes"/>, grouped by what the nodes stand for.
	/// </summary>
	public static class AstKinds
	{
		public static class Comment
		{
			public const int Line = AstTypes.LineComment;
			public const int Block = AstTypes.BlockComment;
			public const int Tag = AstTypes.TagComment;
		}

		public static class Error
		{
			/// <summary>
			/// A node that failed to parse is kept commented out inside a CommentedNode.
			/// </summary>
			public const int Node = AstTypes.CommentedNode;
		}
	}
}
