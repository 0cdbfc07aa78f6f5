#pragma warning disable CS0618 // Type or member is obsolete

using Zenletia.Common.AST;
using Zenletia.Common.Tools.Search;
using System;

namespace Zenletia.Common.Tools
{
	/// <summary>
	/// A class that help us to create easily a Searcher Spec of any type
	/// </summary>
	public class Spec
	{
		/// <summary>
		///  Factory
		/// </summary>
		public static SearchDelegate<T, SearchState> New<T>(
			Action<T> visit = null,
			Action<T> beforeChildren = null,
			Action<T> afterChildren = null,
			Action<T> enterNodeAction = null, 
			Action<T> exitNodeAction = null)
			where T : class, IAst
			=> new FullActionWoStateSearchDelegate<T, SearchState>(visit, beforeChildren, afterChildren, enterNodeAction, exitNodeAction);

		/// <summary>
		/// Factory
		/// </summary>
		public static SearchDelegate<T, TContext> New<T, TContext>(
			Action<T, TContext> visit = null,
			Action<T, TContext> beforeChildren = null,
			Action<T, TContext> afterChildren = null,
			Action<T, TContext> enterNodeAction = null, 
			Action<T, TContext> exitNodeAction = null)
			where T : class, IAst
			=> new FullActionSearchDelegate<T, TContext>(visit, beforeChildren, afterChildren, enterNodeAction, exitNodeAction);
	}
}
