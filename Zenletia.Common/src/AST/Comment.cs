/*
 * Comment node types of the AST. Comment is the base for comments that are IAst nodes themselves:
 * it reports line info part by part into a Summarizer, and its static AppendComments helpers
 * splice comment lists into a node's above, right and below positions through CommentsManager,
 * emptying each list. CommentedNode is a Compound that wraps another Compound together with
 * message lines. CommentedRoot is a Compound whose single slot is an atom holding only comments.
 * Both compounds export a serializer that writes and reads their fields in a fixed order.
 */
namespace Zenletia.Common.AST;

using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Runtime.CompilerServices;
using Zenletia.Common.Serialization;

/// <summary>
/// Base class for all comments.
/// </summary>
public abstract class Comment : IComment
{
    /// <summary>
    /// Gets the location of the comment.
    /// </summary>
    public abstract bool GetLocation(AstLocatorToken locator, out Location location);

    public abstract bool GetLocation(AstLocatorToken locator, out FullLocation location);

    /// <summary>
    /// Gets node corresponding to the start of the scope of this comment.
    /// </summary>
    protected abstract IAst Start { get; }

    /// <summary>
    /// Gets node corresponding to the end of the scope of this comment.
    /// </summary>
    protected abstract IAst End { get; }

    /// <summary>
    /// Fills info for part i. Implementations may leave info unchanged when the part cannot be
    /// located, so the caller sees the values it passed in.
    /// </summary>
    protected abstract void GetPartInfo(int i, LanguageServices? services, AstLocatorToken locator, ref (int line, uint length) info);

    protected abstract int PartCount { get; }

    public abstract bool IsLineComment { get; }

    public abstract bool SEquals(IAst other);

    /// <summary>
    /// Both constructors are private protected, so only subclasses in this assembly can derive from
    /// Comment. CustomComment chains to the int overload from its text constructor and to this one
    /// otherwise.
    /// </summary>
    private protected Comment() { }

    protected abstract int AstType { get; }

    AstKind IAst.Kind => AstKind;
    private protected virtual AstKind AstKind => AstKind.Comment;

    private protected Comment(int dummy) { }

    /// <summary>
    /// Accepts the specified visitor.
    /// </summary>
    /// <param name="visitor">The visitor.</param>
    public void Accept(Visitor.IVisitor<IAst> visitor) => visitor.Visit(this);

    IAst IAst.GetStart() => Start;

    IAst IAst.GetEnd() => End;

    /// <summary>
    /// Saves the line info for this comment.
    /// </summary>
    /// <param name="summarizer">The summarizer providing the container of line infos.</param>
    /// <param name="services">The language services.</param>
    /// <param name="locator">A token for locating source code snippets in the framework's memory.</param>
    /// <returns>The total length of this comment.</returns>
    internal uint SaveLineInfo<TCategorizer>(ref Summarizer<TCategorizer> summarizer, LanguageServices? services, AstLocatorToken locator)
        where TCategorizer : INodeCategorizer
    {
        int n = PartCount;
        if (n == 0)
            return 0U;

        uint totalLength = 0U;
        (int line, uint length) info = default;
        for (int i = 0; i < n; i++)
        {
            info = default;
            GetPartInfo(i, services, locator, ref info);
            totalLength += info.length;
            if (info.line > 0)
                summarizer.SaveLineInfo(info.line, info.length, summarizer.CommentCategoryIndex);
        }
        return totalLength;
    }

    int IAst.TypeId => AstType;
    /// <summary>
    /// The dispatch data encodes NodeIndex, which is AstType unless a subclass overrides it.
    /// </summary>
    ulong IAst.GetDispatchData() => DispatchData.Encode(NodeIndex);
    protected virtual int NodeIndex => AstType;

    /// <summary>
    /// Comments do not take comments of their own, so this path always throws.
    /// </summary>
    IAst IAst.AppendComments(List<IComment> comments, CommentPos position, Tools.ICopyTrackerTokenSource copyTracker)
        => throw new NotSupportedException();

    internal static IAst AppendComments(
        ICompound node, List<IComment>? aboveComments, List<IComment>? rightComments, List<IComment>? belowComments, Tools.ICopyTrackerTokenSource copyTracker)
    {
        // A delegate is made only for a non-empty list, so positions without comments reach
        // ApplyToComments as null. The above list goes in before existing items, and the right and
        // below lists go after them.
        Action<Sequence.Builder<IComment>>? appendAbove = null, appendLeft = null, appendBelow = null;
        if (aboveComments != null && aboveComments.Count > 0)
            appendAbove = si => AppendComments(si, aboveComments, false);
        if (rightComments != null && rightComments.Count > 0)
            appendLeft = si => AppendComments(si, rightComments, true);
        if (belowComments != null && belowComments.Count > 0)
            appendBelow = si => AppendComments(si, belowComments, true);
        return Tools.CommentsManager.ApplyToComments(node, appendAbove, null, appendLeft, appendBelow,
            Tools.ForcedCommentOptions.None, copyTracker);
    }

    internal static Sequence.Builder<IComment> AppendComments(Sequence.Builder<IComment> si, List<IComment> comments, bool atEnd)
    {
        int count = comments.Count;
        // Capacity is raised once for the whole batch before any item is added.
        si.Capacity += count;
        if (atEnd)
        {
            foreach (var c in comments)
                si.Add(c);
        }
        else
        { 
            // Empty slots are opened at the front and filled in list order, so existing items move
            // behind them. Example: si [x] with comments [a, b] becomes [a, b, x].
            si.InsertEmptyItems(0, count);
            for (int i = 0; i < count; i++)
                si[i] = comments[i];
        }
        // The caller's list is emptied once its items are in the sequence. The lambdas above
        // capture the lists, so each list is cleared when its delegate runs.
        comments.Clear();
        return si;
    }

    protected static int GetNodeIndex() => DispatchData.GetNodeIndex();
}

/// <summary>
/// A compound that is itself a comment: it wraps another Compound, kept in specialSlot, and carries
/// Message lines beside it.
/// </summary>
public class CommentedNode : Compound, IComment
{
    public readonly ImmutableArray<string> Message;

    private CommentedNode(ImmutableArray<string> message, Compound node) : base(0)
    { 
        Message = message;
        this.specialSlot = node;
    }

    public bool IsLineComment => false;

    IAst IAst.GetStart() => GetStart();

    IAst IAst.GetEnd() => GetEnd();

    internal Compound GetCommentedNode() => Unsafe.As<Compound>(specialSlot);

    /// <summary>
    /// Equality checks the type id and then the wrapped node only; Message takes no part in it.
    /// </summary>
    public override bool SEquals(IAst other)
        => other.TypeId == ((IAst)this).TypeId
        && Unsafe.As<Compound>(specialSlot).SEquals(Unsafe.As<IAst>(((CommentedNode)other).specialSlot));

    protected override int AstType => AstTypes.CommentedNode;

    protected override AstKind AstKind => AstKind.Compound | AstKind.Comment;

    public static CommentedNode Create(Compound node, ImmutableArray<string> message = default)
        => new(message, node);

    protected internal override Compound Replace(ReplacerContext ctx)
    {
        Compound old = Unsafe.As<Compound>(specialSlot);
        var @new = ctx.Get(old);
        // When the replacer returns the same wrapped node, this instance is reused; otherwise a
        // new one keeps the old Message.
        return ReferenceEquals(@new, old) ? this : Create(@new, Message);
    }

    # region Slot stuff

    protected override int SlotCount => 1;

    protected internal override int GetSlot(int index, ref Slot slot)
    {
        if (index == 0)
            return slot.Fill(Unsafe.As<Compound>(specialSlot));
        else
            throw new ArgumentOutOfRangeException(nameof(index));
    }

    #endregion

    public override LanguageServices? Services => Unsafe.As<Compound>(specialSlot).Services;

    [Export(typeof(ISerializerDelegate))]
    private class Serializer : SerializerDelegate<CommentedNode>
    {
        public override long Key => 637205620686421389L;

        /// <summary>
        /// Message is written before the node, and CreateObject reads them back in that order.
        /// </summary>
        protected override void Serialize(CommentedNode node, SerializerContext ctx)
        {
            ctx.WriteValue(in node.Message);
            ctx.Write(node.GetCommentedNode());
        }

        protected override CommentedNode CreateObject(SerializerContext ctx)
        {
            ImmutableArray<string> message = default;
            return new(ctx.ReadValue<ImmutableArray<string>>(ref message), (Compound)ctx.Read());
        }
    }
}

/// <summary>
/// A compound with no language services whose one slot is its start atom, an EmptyAtom built from a
/// sequence of comments.
/// </summary>
public class CommentedRoot : Compound
{
    private CommentedRoot(PlainAtom atom) : base(atom) { }

    #region Slot stuff

    protected override int SlotCount => 1;

    protected internal override int GetSlot(int index, ref Slot slot)
    {
        if (index == 0)
            return slot.Fill(GetStart());
        else
            throw new IndexOutOfRangeException();
    }

    #endregion

    protected internal override Compound Replace(ReplacerContext ctx)
        => throw new NotSupportedException();

    protected override int AstType => AstTypes.CommentedRoot;

    public override LanguageServices? Services => null;

    internal static CommentedRoot Create(Sequence<IComment> comments)
        => new(new EmptyAtom(comments));

    [Export(typeof(ISerializerDelegate))]
    private class Serializer : SerializerDelegate<CommentedRoot>
    {
        public override long Key => 637516632148044296L;

        /// <summary>
        /// Only the start atom is written. Reading casts it back to PlainAtom and wraps it in a new
        /// root.
        /// </summary>
        protected override void Serialize(CommentedRoot node, SerializerContext ctx)
            => ctx.Write(node.GetStart());

        protected override CommentedRoot CreateObject(SerializerContext ctx)
            => new((PlainAtom)ctx.Read());
    }
}
