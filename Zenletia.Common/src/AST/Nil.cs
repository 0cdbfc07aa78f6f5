namespace Zenletia.Common;

/// <summary>
/// An empty value, for generic data slots that carry nothing.
/// </summary>
public readonly struct Nil
{
}
