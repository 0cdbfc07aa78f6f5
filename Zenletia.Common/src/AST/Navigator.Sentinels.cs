/*
 * Holds two distinct static object instances, each usable as a unique identity marker.
 */
namespace Zenletia.Common.AST;

internal struct Navigator
{
    public static object CompoundSentinel = new object();
    public static object SequenceSentinel = new object();
}
