using Zenletia.Common.AST;
using System;

namespace Zenletia.Common.Tools
{
	/// <summary>
	/// Obsolete. Use <see cref="SearchState"/> instead.
	/// </summary>
	[Obsolete]
	public sealed class SearchState<T>: SearchState { }
}
