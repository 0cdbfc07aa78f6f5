/*
 * Gives ref access to the current ItemData, so callers can change it in place.
 */
namespace Zenletia.Common.Tools.Transform;

public interface IContextItem
{
	ref ItemData CurrentItem { get; }
}
