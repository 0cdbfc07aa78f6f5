/*
 * A search state with a current item that exposes its SearchContext.
 */
using Zenletia.Common.AST;
using System.Collections.Immutable;

namespace Zenletia.Common.Tools.Transform;

public interface ISearchContext : ISearchState, IContextItem
{
	SearchContext SearchContext { get; }
}
