/*
 * ILocatable resolves a node's position through a locator token into a short or a full location;
 * the bool reports whether a location was produced, and TagComment returns false with a default
 * one.
 */
namespace Zenletia.Common.AST;

using Zenletia.Common.Tools;
using Zenletia.Common.Tools.Parser;
using System.Collections.Frozen;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[CLSCompliant(true)]
public interface ILocatable
{
    bool GetLocation(AstLocatorToken locator, out Location location);
    bool GetLocation(AstLocatorToken locator, out FullLocation location);
}

/// <summary>
/// LayoutKind.Auto lets the runtime reorder fields, so code must not assume a byte layout or pass
/// this struct to native code.
/// </summary>
[StructLayout(LayoutKind.Auto)]
public struct LocationInfo
{
    //For compounds
    internal uint Serial1;
    internal int LineCount;
    internal bool AtEnd;
}
