/*
 * Runs a replace search over an AST passed by ref, so the root itself may be swapped, either with
 * or without a state.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Visitor;

namespace Zenletia.Common.Tools;

public interface IReplaceSearcher<in TState>
{
	bool Execute<T>(ref T ast, Traversal traversal) where T : class, IAst;
	bool Execute<T>(ref T ast, Traversal traversal, TState state) where T : class, IAst;
}
