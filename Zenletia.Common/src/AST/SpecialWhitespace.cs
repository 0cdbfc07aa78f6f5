namespace Zenletia.Common.AST;

using System.Text;

/// <summary>
/// Replaces every character in a run other than space, tab, carriage return and line feed with a
/// single space, so the length never changes. Any other character is replaced too, so "a\t" becomes
/// " \t".
/// </summary>
public static class SpecialWhitespace
{
    public static string NormalizeToAscii(string whitespaceRun)
    {
        // Null comes back as null.
        if (whitespaceRun is null)
        {
            return whitespaceRun;
        }

        // Scanning first lets a run made only of the four kept characters be returned as the same
        // instance, with nothing allocated.
        bool containsUnassignedSpecial = false;
        foreach (char character in whitespaceRun)
        {
            if (!IsKeptAsciiWhitespace(character))
            {
                containsUnassignedSpecial = true;
                break;
            }
        }

        if (!containsUnassignedSpecial)
        {
            return whitespaceRun;
        }

        // Each character maps to exactly one character, so the input length is the exact capacity
        // needed.
        StringBuilder normalized = new(whitespaceRun.Length);
        foreach (char character in whitespaceRun)
        {
            if (IsKeptAsciiWhitespace(character))
            {
                normalized.Append(character);
            }
            else
            {
                normalized.Append(' ');
            }
        }

        return normalized.ToString();
    }

    private static bool IsKeptAsciiWhitespace(char character) =>
        character is ' ' or '\t' or '\r' or '\n';
}
