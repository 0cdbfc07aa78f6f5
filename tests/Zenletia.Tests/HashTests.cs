/*
 * Verifies the hashing helpers. Name-based GUIDs must match fixed expected values through both the
 * static Create and a reusable generator instance. SHA1Value must round-trip through its text
 * form. Hasher must hash strings as UTF-8 bytes and start over after each GetHash. Number
 * conversion is checked across bases, padding widths, character sets and the exact ulong overflow
 * boundary in parsing.
 */
using System.Security.Cryptography;
using System.Text;
using Miberia.Common.Hash;
using Miberia.Common.Text;
using Version = Miberia.Common.Hash.NameBasedGuidGenerator.Version;

namespace Zenletia.Tests;

public class HashTests
{
    /// <summary>
    /// Namespace GUID passed to every name-based generation in these tests.
    /// </summary>
    private static readonly Guid Dns = new("6ba7b810-9dad-11d1-80b4-00c04fd430c8");

    [Theory]
    [InlineData(Version.V5, "886313e1-3b8a-5372-9b90-0c9aee199e5d")]
    [InlineData(Version.V3, "6fa459ea-ee8a-3ca4-894e-db77e160355e")]
    public void NameBasedGuidOfPythonOrgIsTheRfcValue(Version version, string expected)
    {
        Assert.Equal(new Guid(expected), NameBasedGuidGenerator.Create(Dns, "python.org", version));
        // The instance is disposed by using, while the static call needs no disposal; both paths
        // must give the same GUID.
        using var generator = new NameBasedGuidGenerator(Dns, version);
        Assert.Equal(new Guid(expected), generator.Create("python.org"));
    }

    [Fact]
    public void EmptyNamespaceGivesTheSameIdOnBothPaths()
    {
        using var generator = new NameBasedGuidGenerator(Guid.Empty, Version.V5);
        // An empty namespace GUID is valid input and still gives a fixed, repeatable id.
        Assert.Equal(new Guid("f3e951bb-a80b-5e6c-a038-a56ee0caa25d"), generator.Create("x"));
        using var sha1 = new NameBasedSHA1Generator(Guid.Empty);
        Assert.Equal(NameBasedSHA1Generator.Create(Guid.Empty, "x"), sha1.Create("x"));
        // Disposing a generator that was never used must not throw.
        new NameBasedSHA1Generator(Guid.Empty).Dispose();
    }

    [Fact]
    public void SHA1ValueTextRoundTrips()
    {
        var value = NameBasedSHA1Generator.Create(Dns, "python.org");
        var text = value.ToString();
        // The text form has a fixed length, EncodedLength, for every value.
        Assert.Equal(SHA1Value.EncodedLength, text.Length);
        Assert.True(SHA1Value.TryParse(text, out var parsed));
        Assert.Equal(value, parsed);
        // Changing one part of the name must give a different value.
        Assert.NotEqual(value, NameBasedSHA1Generator.Create(Dns, "python.com"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("abc")]
    [InlineData("€")]
    [InlineData("0123456789abcdefghijklmnopqrstuvwxyz-0123456789abcdefghijklmnopqrstuvwxyz-0123456789abcdefghijklmnopqrstuvwxyz-ñ€")]
    public void HasherHashesTextAsUtf8(string text)
    {
        using var hasher = new Hasher(SHA1.Create());
        hasher.Write(text);
        Assert.Equal(SHA1.HashData(Encoding.UTF8.GetBytes(text)), hasher.GetHash());
        // After GetHash the instance starts over.
        hasher.Write(2u);
        // A uint is written as four little-endian bytes, so 2u is hashed as 2, 0, 0, 0.
        Assert.Equal(SHA1.HashData(new byte[] { 2, 0, 0, 0 }), hasher.GetHash());
    }

    [Theory]
    [InlineData(255UL, 16, 0, Number.CharSet.az09_36, "ff")]
    [InlineData(35UL, 36, 4, Number.CharSet.AZ09_36, "000Z")]
    [InlineData(ulong.MaxValue, 2, 0, Number.CharSet.az09_36, null)]
    public void NumberTextRoundTrips(ulong number, byte @base, int width, Number.CharSet charSet, string expected)
    {
        var text = Number.ToText(number, @base, width, charSet);
        if (expected != null)
            Assert.Equal(expected, text);
        Assert.True(Number.TryParse(text, out ulong parsed, @base, charSet));
        Assert.Equal(number, parsed);
    }

    [Fact]
    public void NumberPadsWithTheCharsetZeroAndRejectsWhatDoesNotFit()
    {
        // In Printable94 the zero digit is '!', so 5 padded to three digits starts with two '!'
        // characters.
        var text = Number.ToText(5UL, new StringBuilder(), 94, 3, Number.CharSet.Printable94).ToString();
        Assert.Equal("!!&", text);
        Assert.True(Number.TryParse(text, out ulong parsed, 94, Number.CharSet.Printable94));
        Assert.Equal(5UL, parsed);
        // 12345 needs five decimal digits, so a two-character span throws instead of truncating.
        Assert.Throws<ArgumentException>(() => Number.ToText(12345UL, new char[8].AsSpan(0, 2)));

        // Leading zeros are accepted as long as the value fits, so this 21-character string parses
        // to ulong.MaxValue.
        Assert.True(Number.TryParse("018446744073709551615", out parsed));
        Assert.Equal(ulong.MaxValue, parsed);
        // One more than ulong.MaxValue must fail instead of wrapping around.
        Assert.False(Number.TryParse("18446744073709551616", out _));
        Assert.False(Number.TryParse("100000000000000000000", out _));
        Assert.True(Number.TryParse("0ffffffffffffffff", out parsed, 16));
        Assert.Equal(ulong.MaxValue, parsed);
        // Seventeen hex digits starting with 1 equal 2^64, one past the largest value.
        Assert.False(Number.TryParse("10000000000000000", out _, 16));
    }
}
