/*
 * Anything that can hand out a CopyTrackerToken through a read-only property.
 */
namespace Zenletia.Common.Tools;

public interface ICopyTrackerTokenSource
{
	CopyTrackerToken Token { get; }
}
