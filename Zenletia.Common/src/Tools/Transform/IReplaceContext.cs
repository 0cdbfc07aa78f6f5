/*
 * A replace state with a current item that exposes its ReplaceContext.
 */
using Zenletia.Common.AST;

namespace Zenletia.Common.Tools.Transform;

public interface IReplaceContext : IReplaceState, IContextItem
{
	ReplaceContext ReplaceContext { get; }
}
