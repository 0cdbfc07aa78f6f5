/*
 * Anything that exposes a SearchState through a read-only property.
 */
namespace Zenletia.Common.Tools;

public interface ISearchState
{
	SearchState SearchState { get; }
}
