namespace Zenletia.Common.AST;

public interface IVSpacingOutput
{
    void NewLine(int count);
}

/// <summary>
/// Extension on ushort: 0 (Empty) writes nothing, and any other value is passed to NewLine as the
/// line count.
/// </summary>
public static class VSpacing
{
    public const ushort Empty = 0;

    public static void Write(this ushort vspacing, IVSpacingOutput output)
    {
        if (vspacing > 0)
            output.NewLine(vspacing);
    }
}
