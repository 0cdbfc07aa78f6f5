/*
 * A replace state is a search state that also carries a copy tracker token and exposes its
 * ReplaceState.
 */
namespace Zenletia.Common.Tools;

public interface IReplaceState : ISearchState, ICopyTrackerTokenSource
{
	ReplaceState ReplaceState { get; }
}
