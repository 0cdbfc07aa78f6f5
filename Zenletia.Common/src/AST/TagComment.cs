/*
 * A marker comment with no text and no location. It comes as shared StartTag and EndTag instances,
 * or as start tags that carry a message. SEquals compares only the type id, so any two TagComments
 * match whatever their message or role. The serializer writes one byte code for each shared
 * instance and a third code plus the message otherwise. Reading hands back the shared instances,
 * so reference identity survives a round trip.
 */
namespace Zenletia.Common.AST;

using System.Collections.Immutable;
using System.ComponentModel.Composition;

[CLSCompliant(true)]
public class TagComment : Comment
{
    /// <summary>
    /// Both shared instances have a default message and differ only by reference, so code tells
    /// them apart with == against these fields, as the serializer does.
    /// </summary>
    internal static readonly TagComment StartTag = new(default);
    internal static readonly TagComment EndTag = new(default);

    internal readonly ImmutableArray<string> Message;

    private TagComment(ImmutableArray<string> message)
    {
        Message = message;
    }

    /// <summary>
    /// A default or empty message yields the shared StartTag. An empty but non-default message
    /// therefore comes back with a default message.
    /// </summary>
    public static TagComment StartComment(ImmutableArray<string> message = default) =>
        message.IsDefaultOrEmpty ? StartTag : new TagComment(message);
    public static TagComment EndComment() => EndTag;

    public override bool IsLineComment => false;

    protected override IAst Start => this;
    protected override IAst End => this;

    /// <summary>
    /// No parts, so GetPartInfo leaves info unchanged.
    /// </summary>
    protected override int PartCount => default;
    protected override void GetPartInfo(int i, LanguageServices services, AstLocatorToken locator, ref (int line, uint length) info) {}

    /// <summary>
    /// Bit 30 plus Comment | Atom (4 | 1) gives 1073741829.
    /// </summary>
    protected override int AstType => (1 << 30) | (int)(AstKind.Comment | AstKind.Atom);

    /// <summary>
    /// Any node with this TypeId matches, so StartTag and EndTag are S-equal to each other and to
    /// message tags; a null argument throws NullReferenceException.
    /// </summary>
    public override bool SEquals(IAst other) => other.TypeId == AstType;

    public override bool GetLocation(AstLocatorToken locator, out Location location)
    {
        location = default;
        return false;
    }

    public override bool GetLocation(AstLocatorToken locator, out FullLocation location)
    {
        location = default;
        return false;
    }

    [Export(typeof(Serialization.ISerializerDelegate))]
    private sealed class Serializer : Serialization.SerializerDelegate<TagComment>
    {
        public override long Key => 0x08D74CC396D6322E;

        private const byte
            StartCode = (byte)',',
            StartCodeWithMessage = (byte)'-',
            EndCode = (byte)'b';

        /// <summary>
        /// The first byte selects the shared start tag, the shared end tag or a message read next;
        /// any other byte throws InvalidOperationException.
        /// </summary>
        protected override TagComment CreateObject(Serialization.SerializerContext ctx)
        {
            var code = ctx.Reader.ReadByte();
            if (code == StartCode) return StartTag;
            if (code == EndCode) return EndTag;
            if (code == StartCodeWithMessage)
            {
                ImmutableArray<string> message = default;
                ctx.ReadValue(ref message);
                return new TagComment(message);
            }
            throw new InvalidOperationException($"Unknown {nameof(TagComment)} code: {code}.");
        }

        /// <summary>
        /// Compares by reference, so only the two shared instances get the short codes; every other
        /// tag is written with its message.
        /// </summary>
        protected override void Serialize(TagComment node, Serialization.SerializerContext ctx)
        {
            if (node == StartTag)
            {
                ctx.Writer.Write(StartCode);
                return;
            }
            if (node == EndTag)
            {
                ctx.Writer.Write(EndCode);
                return;
            }
            ctx.Writer.Write(StartCodeWithMessage);
            ctx.WriteValue(node.Message);
        }
    }
}
