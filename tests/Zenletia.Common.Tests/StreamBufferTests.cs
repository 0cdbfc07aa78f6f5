using System.IO;
using System.Text;
using Zenletia.Common.AST;
using Zenletia.Common.Tests.Language;
using Zenletia.Common.Tools.Parser;
using Zenletia.Parsers.Coco.Buffers;
using Buffer = Zenletia.Parsers.Coco.Buffer;

namespace Zenletia.Common.Tests;

public class StreamBufferTests
{
    static StreamBufferTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private static MiniSource Parse(byte[] bytes, Encoding encoding = null, Func<Encoding> getDefaultEncoding = null)
        => new MiniParser().Parse("t.mini", new MemoryStream(bytes), encoding, getDefaultEncoding);

    private static string[] Words(MiniSource source) => source.Root.DescendentAtoms().Select(a => a.Text).ToArray();

    // Many lines take several stream chunks; each buffer kind must keep byte offsets, lines and
    // columns right across them. The byte order mark, when there is one, picks the buffer.
    [Theory]
    [InlineData("utf-8", true, "é")]
    [InlineData("utf-16", true, "é")]
    [InlineData("utf-16BE", true, "名")]
    [InlineData("utf-32", true, "é")]
    [InlineData("iso-8859-1", false, "é")]
    [InlineData("shift_jis", false, "名")]
    public void LongInputKeepsPlacesInEveryEncoding(string name, bool bom, string letter)
    {
        var encoding = Encoding.GetEncoding(name);
        var text = string.Concat(Enumerable.Range(0, 3000).Select(i => $"s{i} {letter}{i}\n")) + "end last";
        var bytes = (bom ? encoding.GetPreamble() : []).Concat(encoding.GetBytes(text)).ToArray();

        var source = Parse(bytes, bom ? null : encoding);

        Assert.Equal(6002, Words(source).Length);
        Assert.Equal(letter + "2999", Words(source)[^3]);
        Assert.True(source.Root.DescendentAtoms().Last().GetLocation(source.GetLocatorToken(), out Location loc));
        var offset = (bom ? encoding.GetPreamble().Length : 0) + encoding.GetByteCount(text[..^4]);
        Assert.Equal((3001, 5, offset, offset + encoding.GetByteCount("last")), (loc.Line, loc.Column, loc.Offset1, loc.Offset2));
    }

    // Without a byte order mark UTF-8 is assumed; bytes that are not UTF-8 switch the buffer, once,
    // to the default encoding, and without one reading fails.
    [Fact]
    public void InvalidUtf8SwitchesToTheDefaultEncoding()
    {
        var bytes = Encoding.Latin1.GetBytes("print café\nrun x");

        Assert.Equal(["print", "café", "run", "x"], Words(Parse(bytes, getDefaultEncoding: () => Encoding.Latin1)));
        var error = Assert.Throws<DecoderFallbackException>(() => Parse(bytes));
        Assert.Equal(1, error.Data["Line"]);
    }

    // A name is read back from the buffer while the next char, the high half of a pair outside
    // the basic plane, is already read; the pair still comes whole after it.
    [Fact]
    public void NameBeforeACharOutsideTheBasicPlaneKeepsThePair()
        => Assert.Equal(["go", "ab", "😀"], Words(Parse(Encoding.UTF8.GetBytes("go ab😀"), Encoding.UTF8)));

    private static Buffer Open(byte[] bytes, Encoding encoding = null)
        => StreamBuffer.Create<int>(new MemoryStream(bytes), encoding, 1024, StreamBufferServices.Instance, null, 0);

    private static string Peek(Buffer buffer, int len)
    {
        var chars = new char[len];
        return new string(chars, 0, buffer.Peek(len, chars));
    }

    // Peeking several chars gives the next chars and moves nothing: after a byte order mark,
    // right after the high half of a surrogate pair, and across a pair.
    [Fact]
    public void PeekOfSeveralCharsGivesTheNextOnes()
    {
        using var utf16 = Open([.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes("abcd")]);
        Assert.Equal("abc", Peek(utf16, 3));
        Assert.Equal('a', utf16.Read());

        using var utf8 = Open(Encoding.UTF8.GetBytes("😀ab😀c"), Encoding.UTF8);
        Assert.Equal('\uD83D', utf8.Read());
        Assert.Equal("\uDE00ab😀", Peek(utf8, 5));
        Assert.Equal("\uDE00ab", string.Concat(Enumerable.Range(0, 3).Select(_ => (char)utf8.Read())));
        Assert.Equal("😀", Peek(utf8, 2));
        Assert.Equal("😀c", string.Concat(Enumerable.Range(0, 3).Select(_ => (char)utf8.Read())));
    }

    // Reading on at the end of a single-byte input keeps giving EOF and leaves the position at
    // the end.
    [Fact]
    public void ReadingPastTheEndStaysAtTheEnd()
    {
        using var buffer = Open(Encoding.Latin1.GetBytes("ab"), Encoding.Latin1);

        Assert.Equal(new[] { 'a', 'b', Buffer.EOF, Buffer.EOF }, Enumerable.Range(0, 4).Select(_ => buffer.Read()));
        Assert.Equal(2, buffer.Pos);
    }
}
