/*
 * Lists the five points in a composite delegate's run, from Enter to Exit, at which a context can
 * enable or disable a delegate.
 */
namespace Zenletia.Common.Tools.Composition;

public enum CompositeDelegateContext
{
	Enter,
	Visit,
	BeforeChildren,
	AfterChildren,
	Exit,
}
