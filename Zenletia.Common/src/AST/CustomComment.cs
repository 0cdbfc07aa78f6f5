/*
 * A comment with fixed text, located through the serial taken from its LocationInfo. It is its own
 * start and end, and it reports one part whose length is the text length.
 */
namespace Zenletia.Common.AST;

using Zenletia.Common.Serialization;

public abstract class CustomComment : Comment
{
    uint serial;
    string text = null!;

    protected CustomComment() { }

    protected CustomComment(string text, ref LocationInfo loc)
        : base(0)
    {
        this.text = text ?? throw new ArgumentNullException(nameof(text));
        serial = loc.Serial1;
    }

    public string Text => text;

    protected sealed override IAst Start => this;
    protected sealed override IAst End => this;
    internal uint Serial => serial;

    public sealed override bool IsLineComment => false;

    public override bool GetLocation(AstLocatorToken locator, out Location loc)
        => locator.GetLocation(serial, out loc, false);

    public override bool GetLocation(AstLocatorToken locator, out FullLocation loc)
        => locator.GetLocation(serial, out loc, false);

    protected override int PartCount => 1;

    protected override void GetPartInfo(int i, LanguageServices? services, AstLocatorToken locator, ref (int line, uint length) info)
    {
        if (locator.GetLocation(serial, out Location loc, false))
        {
            info.line = loc.Line;
            info.length = (uint)text.Length;
        }
    }

    protected abstract class Serializer<TComment> : SerializerDelegate<TComment> where TComment : CustomComment
    {
        /// <summary>
        /// Text is written before serial, and Deserialize reads them in that order into an object
        /// created without them.
        /// </summary>
        protected override void Serialize(TComment node, SerializerContext ctx)
        {
            ctx.Writer.Write(node.text);
            ctx.Writer.Write(node.serial);
        }

        protected override void Deserialize(TComment node, SerializerContext ctx)
        {
            node.text = ctx.Reader.ReadString();
            node.serial = ctx.Reader.ReadUInt32();
        }
    }
}
