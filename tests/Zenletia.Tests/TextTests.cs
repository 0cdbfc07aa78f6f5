/*
 * Unit tests for the shared text helpers: a line-break finder searched in both directions, a UTF-8
 * stream codec with an appending encode context, an encoding detector, and an exception formatter.
 * Each test builds its input, calls one helper and compares the result with expected values, and
 * the codec test reads values back in the order they were written.
 */
using System.Text;
using Miberia.Common.Text;
using Snowflake.Common.Text;
using Zenletia.Common.Text;

namespace Zenletia.Tests;

public class TextTests
{
    /// <summary>
    /// Example: with no extra characters, the row "a\nb\r\nc" skips the lone "\n" and finds the
    /// "\r\n" pair at index 3, width 2, while "ab\rc" with only "\n" allowed finds nothing and
    /// reports -1 for both.
    /// </summary>
    [Theory]
    [InlineData(true, true, "\n", "a\r\nb", false, 0, 1, 2)]
    [InlineData(false, true, "x", "abx", false, 0, 2, 1)]
    [InlineData(true, true, "\n", "a\nbcdefghi", true, 1, 1, 1)]
    [InlineData(true, false, "\n", "a\r\nb", true, 3, 1, 2)]
    [InlineData(true, false, "\n", "ab\rc", false, 0, -1, -1)]
    [InlineData(true, true, "", "a\nb\r\nc", false, 0, 3, 2)]
    [InlineData(true, true, "", "a\r\nb\nc", true, 5, 1, 2)]
    public void EolFinderFindsBreaks(bool crLf, bool lfCr, string chars, string target, bool backwards, int start,
        int index, int width)
    {
        var finder = new EolFinder(crLf, lfCr, chars.ToCharArray());
        // The out variable declared in the first branch is in scope for the whole statement, so
        // both searches report their width through w.
        int found = backwards ? finder.SearchBackwards(target, start, out int w) : finder.Search(target, start, out w);
        Assert.Equal((index, width), (found, w));
    }

    [Theory]
    [InlineData("")]
    [InlineData("plain")]
    [InlineData("ñ€ and 😀 past ASCII")]
    [InlineData("😀")]
    [InlineData("€€€€")]
    [InlineData("😀🎉 emoji \uFFFD")]
    [InlineData("ñ€ and 😀 past ASCII", 1100)]
    public void Uf8RoundTrips(string text, int repeat = 1)
    {
        text = string.Concat(Enumerable.Repeat(text, repeat));
        var stream = new MemoryStream();
        Uf8.Write(text, stream);
        Uf8.WriteInt32(-123456, stream);
        // Reading restarts at the beginning and has to follow write order: the string first, then
        // the integer.
        stream.Position = 0;
        Assert.Equal(text, Uf8.DecodeString(stream));
        Assert.Equal(-123456, Uf8.ReadInt32(stream));

        // Encode appends to the text already in the context.
        (System.Buffers.ArrayPool<byte>? pool, byte[]? buff, int len) ctx = default;
        Uf8.Encode(text, ref ctx);
        Uf8.Encode("€" + text, ref ctx);
        // The stream covers only the first len bytes, and the two strings decode in the order they
        // were encoded.
        stream = new MemoryStream(ctx.buff!, 0, ctx.len);
        Assert.Equal(text, Uf8.DecodeString(stream));
        Assert.Equal("€" + text, Uf8.DecodeString(stream));
    }

    // An invalid lead byte, and a lead byte followed by a byte that does not continue it.
    [Theory]
    [InlineData(new byte[] { 1, 0xFF })]
    [InlineData(new byte[] { 2, 0xC3, 0x41 })]
    public void Uf8RejectsBytesThatAreNotUtf8(byte[] input)
        => Assert.Throws<FormatException>(() => Uf8.DecodeString(new MemoryStream(input)));

    [Fact]
    public void EncodingDetectorLeavesUtf8ToTheCallerOffWindows()
    {
        // On Windows the test returns early and passes without checking anything.
        if (OperatingSystem.IsWindows()) return;
        int len = 0;
        var result = EncodingDetector.Instance.Detect<object>(new MemoryStream(Encoding.UTF8.GetBytes("abc")),
            new byte[64], ref len, null, null, out var encoding);
        Assert.Equal((EncodingDetector.DetectionResult.MayTryUTF8, null), (result, encoding));
    }

    [Fact]
    public void ExceptionFormatterIndentsNestedMessages()
    {
        var nl = Environment.NewLine;
        var error = new AggregateException(new InvalidOperationException("one" + nl + "two",
            new ArgumentException("inner")), new FormatException("three"));
        var text = ExceptionFormatter.Default.Formatter("title", error);
        // Each nesting level adds two spaces, so the inner exception is indented four.
        Assert.StartsWith("title" + nl + "  one" + nl + "  two" + nl, text);
        Assert.Contains(nl + "    inner" + nl, text);
        Assert.Contains(nl + "  three" + nl, text);

        // With stripNewLines, the lines of a message are joined with '|' onto a single line.
        var line = new ExceptionFormatter(stripNewLines: true).Formatter(null, new Exception("a" + nl + "b"));
        Assert.StartsWith(" [a|b {", line);
    }
}
