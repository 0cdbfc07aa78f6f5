/*
 * Turns an AST into formatted text. A navigator walks the tree and calls back into the private
 * Core struct, which enters compound, sequence and atom nodes and queues print operations from
 * templates and delegates in a Processor; that queue is executed just before each atom's text is
 * placed. Each atom then goes through a mode state machine that decides whether its spacing is
 * copied from its source location (imaging) or computed from the language templates (prettying),
 * and through spacing selection. The text is then appended to the current Line, which is written
 * to the output; prettying text that grows the line past the maximum length triggers a break.
 * Margin holds the indent levels, anchors, saved states and mixed margins that spacing is measured
 * against, while commented-out and erroneous nodes are wrapped in the host language's comment
 * marks. Start prepares the indent width, host services and output before Traverse, and Finish
 * writes the last line.
 */
using Zenletia.Common.Visitor;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Zenletia.Common.Text;
using Zenletia.Common.AST;
using Zenletia.Common.Tools.Parser;
using Miberia.Common.Collections;
using Miberia.Common.Text;

namespace Zenletia.Common.Tools.PrettyPrinter;

/// <summary>
/// Owns a single Core struct by value, and every navigator callback receives it by reference
/// through ForeachNLR, so all formatting state lives in that one field and persists between
/// callbacks. The class itself is the IOperationsQueue that templates and delegates post operations
/// to.
/// </summary>
public class PrettyPrinterContext : IOperationsQueue
{
    /// <summary>
    /// Sentinel with two uses: as an IndentAdjust value meaning the queued operations reset the
    /// margin after the last new line, and inside Processor.PostMargin as an out-of-range index
    /// meaning no insertion point was found.
    /// </summary>
    private const short MarginReset=short.MaxValue;
    /// <summary>
    /// Shared fallback used for nodes without a language template and for commented error nodes;
    /// its slot 0 with defaults also seeds all four comment slot templates in Init.
    /// </summary>
    private static readonly BaseCompoundTemplate defaultTemplate=new DefaultCompoundTemplate();
    private Core core;
    /// <summary>
    /// Walks the printed tree. Its SlotData entries carry each node's mode, slot template and
    /// storage handle, and the mode handlers read and update those entries along the current stack.
    /// </summary>
    private Navigator<SlotData> navigator;
    /// <summary>
    /// Separate navigator used only by SetupMixedMarginHandler to scan the atoms under a sibling
    /// compound without disturbing the main walk; it is reset for each scan and released on every
    /// return path.
    /// </summary>
    private Navigator<Nil> locNavigator;
    private PrettyPrinterOptions options;
    /// <summary>
    /// Columns per indent derived from the indent string given to Start; zero means no usable value
    /// was found, and the options apply instead.
    /// </summary>
    private int colsPerIndent;
    private static readonly int MaxRecursionDepth=Config.GetValue<PrettyPrinterContext>("MaxRecursionDepth",500);

    /// <summary>
    /// Stores the options before Core.Init runs, because Init reads MaxLineLength and
    /// ForcePrettying from them; the Line is built here around this context.
    /// </summary>
    public PrettyPrinterContext(IDelegateProvider<AstKey,PrettyPrinterDelegate> provider,LanguageTemplate languageTemplate,PrettyPrinterOptions options,PrettyPrinterOutput output,ImmutableArray<ParseError> errors)
    {
        this.options=options;
        core.Init(this,provider,languageTemplate,output,errors,new Line(this));
    }

    public PrettyPrinterOutput Output => core.output;

    /// <summary>
    /// A finder set in the options takes precedence; otherwise the one from the services of the
    /// slot being printed is used, and that changes whenever a slot switches services.
    /// </summary>
    internal EolFinder EolFinder => options.EolFinder??core.currentServices.EolFinder;

    internal AstLocatorToken Locator
    {
        get => core.Locator;
        set => core.Locator=value.ToLoaded();
    }

    public BaseSlotTemplate AboveCommentsTemplate
    {
        // The four comment setters choose the templates for the above, left, right and below
        // comment lists of atoms, which EnterSequence picks by the list's index under its atom.
        // Null is rejected, so a comment list always has a template to enter.
        set => core.aboveCommentsTemplate=value??throw new ArgumentNullException(nameof(value));
    }

    public BaseSlotTemplate LeftCommentsTemplate
    {
        set => core.leftCommentsTemplate=value??throw new ArgumentNullException(nameof(value));
    }

    public BaseSlotTemplate RightCommentsTemplate
    {
        set => core.rightCommentsTemplate=value??throw new ArgumentNullException(nameof(value));
    }

    public BaseSlotTemplate BelowCommentsTemplate
    {
        set => core.belowCommentsTemplate=value??throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// Sets the starting services from the root before the walk, so atoms reached before any slot
    /// switch services can resolve their delegates. Core is passed by reference so the walk's state
    /// changes persist in the field.
    /// </summary>
    internal void Traverse(Compound node)
    {
        core.currentServices=node.Services;
        navigator.ForeachNLR(node,ref core,true);
    }

    internal IDecorated Decorated
    {
        set => core.decorated=value;
    }

    internal LanguageServices GetCurrentServices(object node)
    => core.GetCurrentServices(node);

    internal HSpacing BaseMargin => options.Margin;

    /// <summary>
    /// Returns the columns per indent and sets colsPerTab. When Start found no value, both come
    /// from the options; otherwise both equal the derived width, so an indent string of four spaces
    /// gives 4 and 4, and one of two tabs with ColsPerTab 8 gives 16 and 16.
    /// </summary>
    internal int GetColsPerIndent(out int colsPerTab)
    {
        if (colsPerIndent==0)
        {
            colsPerTab=options.ColsPerTab;
            return options.ColsPerIndent;
        }else
            return colsPerTab=colsPerIndent;
    }

    /// <summary>
    /// Must run before Traverse: derives colsPerIndent from indentString, records the host services
    /// whose marks wrap commented-out code, and starts the output. A null string leaves the options
    /// in charge of indent widths.
    /// </summary>
    internal void Start(string indentString,LanguageServices services)
    {
        if (indentString!=null)
        {
            /* Trailing spaces only in indentString are used to set indent. */
            int endOfSpaces=indentString.Length;
            while (endOfSpaces>0 && indentString[--endOfSpaces]==' ');
            // The loop above leaves endOfSpaces at 0 when the string is empty or all spaces, so
            // four spaces set 4 columns, and an empty string sets 0, which keeps the options.
            if (endOfSpaces==0 && (indentString.Length==0 || indentString[0]==' '))
                colsPerIndent=indentString.Length;
            else if (endOfSpaces==indentString.Length-1)
            {	/* some tabs and at least one space. */
                // Reached only when the last character is not a space, because the loop stopped on
                // its first check. Only a string made wholly of tabs brings endOfSpaces to -1 and
                // sets the width: two tabs with ColsPerTab 4 give 8, while a letter, or a space
                // followed by a tab, leaves it unset.
                while (endOfSpaces>=0 && indentString[endOfSpaces]=='\t')
                    endOfSpaces--;
                if (endOfSpaces==-1)
                    colsPerIndent=options.ColsPerTab*indentString.Length;
            }
        }
        core.hostServices=services;
        core.output.Start();
    }

    /// <summary>
    /// Writes what is left in the current line as a final ended line, then finishes the output;
    /// operations still waiting in the queue are not executed here.
    /// </summary>
    internal void Finish()
    {
        if (!core.currentLine.IsEmpty)
        {
            core.currentLine.Write(core.output,false);
            core.output.EndLine();
        }
        core.output.Finish();
    }

    /// <summary>
    /// Templates and delegates call these. The operations run only when the next atom or Print call
    /// executes the queue, so they shape the spacing of text that follows, not text already placed.
    /// </summary>
    public void Post(PrintOp[] ops)
    => core.processor.Post(ops);

    public void Post(PrintOp op)
    => core.processor.Post(op);

    /// <summary>
    /// Merges a language template (t1) with a decoration override (t2). A slot supplied by only one
    /// of them is used alone, with t2 looked up with defaults allowed; when both supply a slot, a
    /// CombinedSlot calls both.
    /// </summary>
    class CombinedTemplate : BaseCompoundTemplate
    {
        private readonly BaseCompoundTemplate t1;
        private readonly BaseCompoundTemplate t2;

        class CombinedSlot: BaseSlotTemplate
        {
            private readonly BaseSlotTemplate t1;
            private readonly BaseSlotTemplate t2;

            internal CombinedSlot(BaseSlotTemplate t1,BaseSlotTemplate t2)
            {this.t1=t1;this.t2=t2;}

            /// <summary>
            /// Every hook calls t1 before t2, so operations from the language template are queued
            /// ahead of those of the override.
            /// </summary>
            internal override void Pre(IOperationsQueue oq)
            {
                t1.Pre(oq);
                t2.Pre(oq);
            }
            internal override void Enter(IOperationsQueue oq)
            {
                t1.Enter(oq);
                t2.Enter(oq);
            }
            internal override void Exit(IOperationsQueue oq)
            {
                t1.Exit(oq);
                t2.Exit(oq);
            }
            internal override void EnterItem(IOperationsQueue oq)
            {
                t1.EnterItem(oq);
                t2.EnterItem(oq);
            }
            internal override void ExitItem(IOperationsQueue oq)
            {
                t1.ExitItem(oq);
                t2.ExitItem(oq);
            }
            internal override void EnterSep(IOperationsQueue oq)
            {
                t1.EnterSep(oq);
                t2.EnterSep(oq);
            }
            internal override void ExitSep(IOperationsQueue oq)
            {
                t1.ExitSep(oq);
                t2.ExitSep(oq);
            }
            /// <summary>
            /// For a combined slot, t2's SetupOverrides is never called; only the language
            /// template's runs.
            /// </summary>
            internal override void SetupOverrides(IAst ast, ref TemplateOverrides overrides)
            {
                t1.SetupOverrides(ast,ref overrides);
                /* Avoid having more than one template being able to change a child's spacing. */
            }
        }

        public CombinedTemplate(BaseCompoundTemplate t1,BaseCompoundTemplate t2)
        {this.t1=t1;this.t2=t2;}

        /// <summary>
        /// Both Exit calls run in the same t1-then-t2 order used by the slot hooks.
        /// </summary>
        internal override void Exit(IOperationsQueue oq)
        {t1.Exit(oq);t2.Exit(oq);}

        /// <summary>
        /// t1 is asked without defaults so a missing slot shows up as null, and then t2 answers
        /// with defaults allowed. Example: if t1 lacks slot 2 and t2 has it, t2's slot is used; if
        /// both have it, a CombinedSlot wraps them; if t1 has it and t2 returns null, t1's slot is
        /// used.
        /// </summary>
        internal override BaseSlotTemplate this[int index,bool useDefault]
        {
            get
            {
                BaseSlotTemplate c1=t1[index,false];

                if (c1==null)
                    return t2[index,true];
                else
                {
                    BaseSlotTemplate c2=t2[index,false];

                    if (c2==null)
                        return c1;
                    else
                        return new CombinedSlot(c1,c2);
                }
            }
        }
    }

    /// <summary>
    /// Status bits on atoms and texts. NewLines and MaxLineLength are also the context-wide
    /// switches pushed and popped by SetFlags. Prettying marks text whose spacing was computed,
    /// ModeChanged a mode switch at that atom, and Disabled an atom vetoed by its delegate;
    /// StripNewLines is added when new lines are off and the text may carry an end of line.
    /// </summary>
    [Flags]
    internal enum Flags:byte
    {
        None      = 0b_0000_0000,
        NewLines  = 0b_0000_0001,
        MaxLineLength
                  = 0b_0000_0010,
        MayHaveEol= 0b_0000_0100,
        NonBreakable
                  = 0b_0000_1000,
        Prettying = 0b_0001_0000,
        ModeChanged
                  = 0b_0010_0000,
        Disabled  = 0b_0100_0000,
        StripNewLines
                  = 0b_1000_0000,
    }
    /// <summary>
    /// Startup lasts only until the first atom's UpdateMode, and Reformat makes every atom
    /// prettying. Pending is stored on navigator entries that have no mode yet and is filled in by
    /// UpdateModeHandler; SelectSpacing rejects None, Startup and Pending.
    /// </summary>
    private enum Mode:byte
    {
        None=0,
        Startup,        /* Making decisions solely from known spacing information. */
        Imaging,        /* Preserving original spacing where required. */
                        /* Formatting according to target language rules. */
        Reformat,       /* Making decision based only on target language rules. */
        Prettying,      /* Whenever possible usign original spacing information. */
        /* Out of sequence situations. */
        MixedImaging,
        MixedPrettying,
        /* Special values. */
        Pending         /* Mode comes from currently active processing. */
    }
    /// <summary>
    /// Pending marks a compound first item whose comment must stay open through the next separator,
    /// and EndComment marks a separator that sits inside a comment that EndPrintItem2 has to close.
    /// </summary>
    private enum SeparatorState:byte
    {
        None=0,
        Pending,
        EndComment
    }
    /// <summary>
    /// Per-entry navigator payload. Handle indexes atomStorage for atom entries and compStorage for
    /// compound entries, and Template is the slot template entered for the entry, so the matching
    /// exit can call it.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct SlotData
    {
        public Mode Mode;
        public BaseSlotTemplate Template;
        public uint Handle;
    }

    /// <summary>
    /// All mutable printing state in one struct driven by the navigator callbacks. Every change has
    /// to go through the field or a ref to it, because changes made to a copy are lost;
    /// GetImagingLoc's local copy only reads.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct Core
    :   INavigatorDelegate4<SlotData>
    ,   INavigatorDelegate3<SlotData>
    ,   INavigatorDelegate2<SlotData>
    ,   INavigatorDelegate1<SlotData>
    {
        private PrettyPrinterContext theContext;
        private IDelegateProvider<AstKey,PrettyPrinterDelegate> provider;
        private LanguageTemplate languageTemplate;
        internal PrettyPrinterOutput output;
        internal Line currentLine;
        /// <summary>
        /// Context-wide switches; Init turns on NewLines and MaxLineLength, and SetFlags and
        /// RestoreFlags change them as a stack through flagsBackup.
        /// </summary>
        private Flags flags;
        private FStack<Flags> flagsBackup;
        private IDictionary<ICompound,ParseError> errors;
        /// <summary>
        /// Horizontal spaces gathered from Space and OptSpace operations since the last text;
        /// ResetSpacing clears them once they have been folded into a text's spacing.
        /// </summary>
        private ushort spaces;
        private ushort maxLineLength;
        private TemplateOverrides templateOverrides;
        private HSpacingFactory hspacingFactory;
        internal Margin margin;
        /// <summary>
        /// Indent spacing for the line being built, refreshed from Margin by UpdateLineMargin,
        /// SetMargin and ResetMargin; text that starts a line begins at this margin plus the
        /// gathered spaces.
        /// </summary>
        private HSpacing lineMargin;
        private ushort currentIndentLevel;
        internal BaseSlotTemplate aboveCommentsTemplate;
        internal BaseSlotTemplate leftCommentsTemplate;
        internal BaseSlotTemplate rightCommentsTemplate;
        internal BaseSlotTemplate belowCommentsTemplate;
        /// <summary>
        /// Mode of the atom being processed. Navigator entries keep their own copies, and compound,
        /// sequence and atom handling copies an entry's mode back here.
        /// </summary>
        private Mode mode;
        /// <summary>
        /// New lines requested by executed operations and not yet given to a text; ComputeSpacing
        /// turns them into the atom's Vspacing and clears the count.
        /// </summary>
        private int pendingNewLines;
        internal Processor processor;
        internal IDecorated decorated;
        internal AstLocatorToken Locator;
        private Decoration<CompoundTemplate> templateDecoration;
        private Decoration<ImmutableArray<string>> commentOutDecoration;
        internal LanguageServices hostServices;
        internal LanguageServices currentServices;
        /// <summary>
        /// Depth of open comment-outs: every StartComment raises it, and only the EndComment that
        /// brings it back to zero closes the comment in the line.
        /// </summary>
        private int commentNesting;
        /// <summary>
        /// separatorState belongs to the sequence being walked. previousSeparatorState keeps it
        /// while an atom's comment list, whose StartSequence clears it, is printed, and EndSequence
        /// puts it back.
        /// </summary>
        private SeparatorState separatorState;
        private SeparatorState previousSeparatorState;
        /// <summary>
        /// Comments on a node's boundary atoms that must resolve to the enclosing services; created
        /// on first need and keyed by the comment object.
        /// </summary>
        private Dictionary<object,LanguageServices> servicesOverride;
        internal PrettyPrinterLocation latestLoc;
        /// <summary>
        /// Location, copied-location flag and output line id of the last text printed in an imaging
        /// mode; the out-of-sequence checks and the in-sequence vertical spacing selection compare
        /// against them.
        /// </summary>
        private PrettyPrinterLocation latestImagingLoc;
        private bool latestImagingLocationWasCopied;
        private int latestImagingLineId;
        /// <summary>
        /// Spacing of the last text that began a new line, kept separately for imaging and
        /// prettying so a return to either mode can reuse it as a margin.
        /// </summary>
        private HSpacing lastImagingMargin;
        private HSpacing lastPrettyingMargin;
        /// <summary>
        /// Keyed by a delayed-new-line id and a text id; true while the break is still delayed and
        /// false once the line's callback has fired.
        /// </summary>
        private Dictionary<long,bool> delayedNewLineStatus;/* Needed for the Then and Else nodes. */
        private bool forceNewLine;
        /// <summary>
        /// Set after an atom that forces a following new line; the leading spacing of texts on the
        /// fresh line is dropped until a non-empty text is printed.
        /// </summary>
        private bool clearNextLineLeadingSpacing;
        /// <summary>
        /// Set after a line comment is printed and cleared by FlushCurrentLine. While it is set,
        /// same-line text counts as out of sequence, and a zero out-of-sequence vertical spacing
        /// becomes one.
        /// </summary>
        private bool isLineComment;
        /// <summary>
        /// Counts of texts appended in each mode; prettyingCount also serves as the text id given
        /// to executed operations and stored with prettying text for BreakLine.
        /// </summary>
        private int imagingCount;
        private int prettyingCount;
        /// <summary>
        /// Mode saved by StartErrorNode so that EndErrorNode can return to it after the error node
        /// forced Startup.
        /// </summary>
        private Mode modeBeforeErrorNode;
        /// <summary>
        /// Pooled per-node data for open atoms and compounds; the handles kept in SlotData.Handle
        /// point here.
        /// </summary>
        private Storage<AtomData> atomStorage;
        private Storage<CompoundData> compStorage;

        /// <summary>
        /// Shared one-element array posted after line comment text and inner block comment lines,
        /// so that the next text starts on a new line.
        /// </summary>
        internal static readonly PrintOp[] OptNewLineOp=new PrintOp[]{PrintOp.OptNewLine};
        /// <summary>
        /// Maps each line or block comment in the list to the given services, ignoring tag and
        /// custom comments. The dictionary is created on first need, and the first mapping for a
        /// comment wins, so meeting the same node again keeps the original services.
        /// </summary>
        internal static void AddServicesOverride(ref Core core,Sequence<IComment> cmt,LanguageServices services)
        {
            foreach (IComment c in cmt)
                if (c.TypeId==AstKinds.Comment.Line || c.TypeId==AstKinds.Comment.Block)
                {
                    if (core.servicesOverride==null)
                    {
                        core.servicesOverride=new Dictionary<object,LanguageServices>();
                    }else if (core.servicesOverride.ContainsKey(c))
                        continue;
                    core.servicesOverride.Add(c,services);
                }
        }

        /// <summary>
        /// Called once from the constructor. Errors without a node are dropped and the others are
        /// keyed by node, so each node may carry at most one error, since Dictionary.Add rejects a
        /// repeated key.
        /// </summary>
        public void Init(PrettyPrinterContext theContext,IDelegateProvider<AstKey,PrettyPrinterDelegate> provider,LanguageTemplate languageTemplate,PrettyPrinterOutput output,ImmutableArray<ParseError> errors,Line currentLine)
        {
            this.theContext=theContext;
            this.provider=provider;
            this.languageTemplate=languageTemplate;
            this.output=output;
			/* Line should be initialized with *this*. */
            this.currentLine=currentLine;
            // An empty error list shares the immutable empty dictionary, so StartErrorNode's
            // lookup needs no null check.
            if (errors.IsEmpty)
                this.errors=ImmutableDictionary<ICompound,ParseError>.Empty;
            else
            {
                this.errors=new Dictionary<ICompound,ParseError>();

                foreach (ParseError e in errors)
                    if (e.Node!=null)
                        this.errors.Add(e.Node,e);
            }
            processor.Init();
            hspacingFactory=new HSpacingFactory();
            flags|=Flags.NewLines|Flags.MaxLineLength;
            delayedNewLineStatus=new Dictionary<long,bool>();
            lineMargin=HSpacingFactory.Empty;
            maxLineLength=theContext.options.MaxLineLength;
            // A MaxLineLength of zero in the options means no limit was given.
            if (maxLineLength==0)
				maxLineLength=80;	/* Default max line length. */
            // ForcePrettying starts in Reformat, where every atom's spacing comes from the
            // templates; otherwise Startup lets the first atom choose between imaging and
            // prettying.
            mode=theContext.options.ForcePrettying?Mode.Reformat:Mode.Startup;
            margin.Init();
            // All four comment lists start with slot 0 of the default template; the public setters
            // may replace them before Traverse.
            belowCommentsTemplate=rightCommentsTemplate=leftCommentsTemplate=aboveCommentsTemplate=defaultTemplate[0,true];
            flagsBackup.Init();
            atomStorage=new(4, true);
            compStorage=new(64, true);
        }

        private bool NewLinesEnabled => (flags&Flags.NewLines)!=0;
        private bool MaxLineLengthEnabled => (flags&Flags.MaxLineLength)!=0;

        /// <summary>
        /// Comments registered by OverrideServiceInComments resolve to the services they were
        /// mapped to; any other node uses the services of the slot being printed.
        /// </summary>
        internal LanguageServices GetCurrentServices(object node)
        {
            if (servicesOverride!=null && servicesOverride.TryGetValue(node,out LanguageServices services))
                return services;
            else
                return currentServices;
        }

        public bool GetLocation(IAst ast,out Location location)
        => ((ILocatable)ast).GetLocation(Locator,out location);

        /// <summary>
        /// Prepares a non-error compound: maps its boundary comments to the outgoing services when
        /// the language changes, opens a comment-out if decorated, and picks the template and
        /// delegate. A commented error-node kind instead opens a comment with its message and uses
        /// the default template.
        /// </summary>
        private void StartCompound(Compound node,ref CompoundData data)
        {
            // currentServices still holds whatever the previous slot set, so when it differs from
            // the node's, the boundary comments keep that language's marks.
            if (currentServices!=node.Services)
                OverrideServiceInComments(node,currentServices);
            data.CommentOut=CommentOutNode(node);
            if (node.TypeId==AstKinds.Error.Node)
            {
                data.Template=PrettyPrinterContext.defaultTemplate;
                CommentedNode c=(CommentedNode)node;
                Compound commentedNode=c.GetCommentedNode();

                // When the wrapped node will open its own comment (it is an error or is commented
                // out) and this node has no message, only the nesting count rises. No second start
                // mark is written, and EndCompound's EndComment still balances the count.
                if ((commentedNode.IsError||GetComment(commentedNode,out var commentMessage))&&c.Message.IsDefaultOrEmpty)
                {
                    /* Avoid nested comments. */
                    commentNesting++;
                }else
                {
                    StartComment(c.Message,default);
                }
            }else
            {
                // The delegate may replace the template through the ref before any slot uses it,
                // and it is kept in data so EndCompound can call its exit.
                data.Template=GetTemplate(node);
                if (provider!=null)
                {
                    PrettyPrinterDelegate @delegate=data.Delegate=provider.GetDelegate(new AstKey(node,node.Services.Id));
                    @delegate?.EnterCompound(node,ref data.Template,theContext);
                }
            }
        }

        /// <summary>
        /// Closes in reverse order: delegate exit, then the error-node comment, then the template's
        /// Exit, then the comment-out. For a compound that is the first of several sequence
        /// entries, the comment is left open in the EndComment state, so the following separator is
        /// commented too.
        /// </summary>
        private void EndCompound(Compound node,ref CompoundData data)
        {
            data.Delegate?.ExitCompound(node,theContext);
            if (node.TypeId==AstKinds.Error.Node)
            {
                if (data.HasSeparatorPending)
                    separatorState=SeparatorState.EndComment;
                else
                    EndComment();
            }
            data.Template.Exit(theContext);
            if (data.CommentOut)
            {
                if (data.HasSeparatorPending)
                    separatorState=SeparatorState.EndComment;
                else
                    EndComment();
            }
        }

        /// <summary>
        /// Opens a comment for a parse-error node that carries the decoration message and the parse
        /// error's message. It forces Startup so the next atom chooses its mode afresh; entryMode
        /// is the navigator entry's mode, so it is reset as well.
        /// </summary>
        private void StartErrorNode(Compound node,ref Mode entryMode)
        {
            errors.TryGetValue(node,out var error);
            GetComment(node,out var message);
            StartComment(message,error.Message);
            modeBeforeErrorNode=mode;
            if (mode!=Mode.Startup)
                mode=entryMode=Mode.Startup;
            Sequence<PlainAtom> errorText = node.GetErrorText();

            int errorTextCount = errorText.Count;
            // With no error text, the options' MissingNodeText is printed in place of the node,
            // with no spacing and allowed to hold end-of-line characters.
            if (errorTextCount == 0)
                currentLine.Append(HSpacingFactory.Empty,theContext.options.MissingNodeText,-1,null, Flags.MayHaveEol);
        }

        /// <summary>
        /// Ends the error comment, or leaves it open for the following separator when this node is
        /// a pending first item, then returns to the saved mode unless that was Startup.
        /// </summary>
        private void EndErrorNode(ref CompoundData data)
        {
            if (data.HasSeparatorPending)
                separatorState=SeparatorState.EndComment;
            else
                EndComment();
            if (modeBeforeErrorNode!=Mode.Startup)
                mode=modeBeforeErrorNode;
        }


        /// <summary>
        /// Registers the above and left comments of the node's first atom and the right and below
        /// comments of its last atom, the comments at the node's edges.
        /// </summary>
        private void OverrideServiceInComments(Compound node,LanguageServices services)
        {
            Atom start=node.GetStart();
            IAtomContent content=start?.GetContent();
            Sequence<IComment> comments=content?.GetAbove();

            if (comments!=null)
                AddServicesOverride(ref this,comments,services);

            Sequence<IComment> left=content?.GetLeft();

            if (left!=null)
                AddServicesOverride(ref this,left,services);

            Atom end=node.GetEnd();
            IAtomContent endContent=end?.GetContent();
            content=endContent;

            comments=endContent?.GetRight();
            if (comments!=null)
                AddServicesOverride(ref this,comments,services);

            Sequence<IComment>below=content?.GetBelow();
            if (below!=null)
                AddServicesOverride(ref this,below,services);
        }

        /// <summary>
        /// Opens a comment when the decoration marks the node as commented out, and reports this so
        /// that EndCompound can close it.
        /// </summary>
        private bool CommentOutNode(Compound node)
        {
            if (GetComment(node,out var message))
            {
                StartComment(message,default);
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// The comment-out decoration is fetched once on first use and only when a decorated source
        /// was set; without one no node is commented out.
        /// </summary>
        private bool GetComment(Compound node,out ImmutableArray<string> message)
        {
            if (decorated!=null)
            {
                if (commentOutDecoration==null)
                    commentOutDecoration=PrettyPrinter.GetCommentOutDecoration(decorated);
                if (commentOutDecoration.TryGetValue(node,out message))
                    return true;
            }
            message=default;
            return false;
        }
        /// <summary>
        /// The marks always come from the host services given to Start, not from the current slot's
        /// language.
        /// </summary>
        private void StartComment(ImmutableArray<string> message1,ImmutableArray<string> message2)
        {
            commentNesting++;
            hostServices.GetCommentedAstMarks(out var startMark,out var lineMark,out var endMark);
            currentLine.StartComment(startMark,lineMark,endMark,message1,message2);
        }
        /// <summary>
        /// Only the call that brings nesting back to zero closes the comment in the line.
        /// </summary>
        private void EndComment()
        {
            if (--commentNesting==0)
                currentLine.EndComment();
        }

        /* --------------------------------------- */
        /* Compound */
        /* --------------------------------------- */

        private void EnterCompount(Compound node,ref CompoundData compData,ref Mode entryMode)
        {
            // Each compound queues an indent save before its start and a restore after its end, so
            // indent changes made inside it do not reach its siblings; the node's type name tags
            // the save. Both take effect only when the queue next runs.
            processor.Post(new PrintOp(PrintOpCode.SaveIndent) { Tag=node.GetType().Name });
            currentLine.SaveAnchors();
            if (node.IsError)
                StartErrorNode(node,ref entryMode);
            else
                StartCompound(node,ref compData);
        }

        private void ExitCompount(Compound node,ref CompoundData nodeData,Mode containerMode)
        {
            if (node.IsError)
                EndErrorNode(ref nodeData);
            else
                EndCompound(node,ref nodeData);
            // When the compound's container passes a mode that is not Pending, core returns to it;
            // Pending leaves the current mode in place.
            if (containerMode!=Mode.Pending)
                mode=containerMode;
            currentLine.RestoreAnchors();
            processor.Post(new PrintOp(PrintOpCode.RestoreIndent) { Tag=node.GetType().Name });
        }

        /// <summary>
        /// Falls back to the default template when the language has none. A decoration override is
        /// combined with the language template rather than replacing it, and the language's slots
        /// take part first.
        /// </summary>
        private BaseCompoundTemplate GetTemplate(Compound node)
        {
            BaseCompoundTemplate template=languageTemplate.GetTemplate(node,templateOverrides);

            if (template!=null)
            {
                if (decorated!=null)
                {
                    if (templateDecoration==null)
                        templateDecoration=PrettyPrinter.GetTemplateDecoration(decorated);
                    if (templateDecoration.TryGetValue(node,out CompoundTemplate overrideTemplate) &&
                        overrideTemplate!=null)
                    {
                        return new CombinedTemplate(template,overrideTemplate);
                    }
                }
                return template;
            }
            else
                return defaultTemplate;
        }

        /* --------------------------------------- */
        /* Atoms */
        /* --------------------------------------- */

        internal void Print(string text, in PrettyPrinterLocation loc, Flags flags, PrintOp[] pre=null, PrintOp[] post=null)
        {
            // Prints text that belongs to no atom: comment marks, comment text and custom
            // comments. The pre operations join the queue and run in ComputeSpacing for this text,
            // while the post operations stay queued for the next text; UpdateMode receives no
            // atom, so the comment-based sequence check is skipped.
            processor.Post(pre);

            AtomData atomData=default;
            ComputeSpacing(ref atomData,HSpacingFactory.Empty,loc.VSpacing>0,false);
            UpdateMode(null,in loc,ref atomData,text+" - "+loc.Line1);
            SelectSpacing(in loc,in atomData,ref atomData.Vspacing,ref atomData.Hspacing);
            PrintText(text,in loc,atomData.Status|flags,atomData.Vspacing,atomData.Hspacing,false,false);

            processor.Post(post);
        }

        /// <summary>
        /// Enters the slot a child occupies in its owner. The owner's compound template supplies
        /// the slot template for ownerEntry.index, and an error owner supplies none. A compound
        /// container enters the slot directly, while a sequence container runs its item and
        /// separator hooks instead.
        /// </summary>
        private void StartSlot
        (   ref Navigator<SlotData>.Entry ownerEntry,
            ref Navigator<SlotData>.Entry container,
            ref CompoundData compData,
            Compound slotNode,
            AstKind slotNodeKind,
            out BaseSlotTemplate slotTemplate
        )
        {
            if (slotNode!=null)
                /* It may be a null node. */
                currentServices=slotNode.Services;
            slotTemplate=
                ((Compound)ownerEntry.node).IsError ?
                    null:
                    compStorage.GetRef(ownerEntry.Data.Handle).Template[ownerEntry.index,true];

            var containerKind = container.GetKind();

            // SetupOverrides runs before Enter, so the overrides already apply when StartCompound
            // looks up the child's template.
            if (slotTemplate!=null && containerKind == EntryKind.Compound)
            {
                if (slotNode!=null)
                    slotTemplate.SetupOverrides(slotNode,ref templateOverrides);
                slotTemplate.Enter(theContext);
            }

            // Sequence1 sequences hold only items; other sequences alternate items and separators
            // and go through StartPrintItem2.
            if (containerKind == EntryKind.Sequence)
            {
                if (((ISequenceWithKind)container.node).Kind==SlotKind.Sequence1)
                    StartPrintItem(ref container);
                else
                    StartPrintItem2(ref container,ref compData,slotNodeKind);
            }
        }

        /// <summary>
        /// Mirrors StartSlot in reverse: the item or separator exit runs first, then the compound
        /// slot's Exit.
        /// </summary>
        private void EndSlot(ref Navigator<SlotData>.Entry container,BaseSlotTemplate slotTemplate)
        {
            var containerKind = container.GetKind();
            if (containerKind == EntryKind.Sequence)
            {
                if (((ISequenceWithKind)container.node).Kind==SlotKind.Sequence1)
                    EndPrintItem(ref container);
                else
                    EndPrintItem2(ref container);
            }
            if (slotTemplate!=null && containerKind == EntryKind.Compound)
                slotTemplate.Exit(theContext);
        }

        /// <summary>
        /// Clears separator state so the new sequence starts without a comment left open from the
        /// enclosing one.
        /// </summary>
        private void StartSequence(BaseSlotTemplate slotTemplate)
        {
            separatorState=SeparatorState.None;
            slotTemplate.Enter(theContext);
        }

        /// <summary>
        /// Puts back a separator state that EnterSequence saved before an atom's comment list
        /// cleared it, so a comment opened for the outer separator still closes.
        /// </summary>
        private void EndSequence(BaseSlotTemplate slotTemplate)
        {
            if (previousSeparatorState!=SeparatorState.None)
            {
                separatorState=previousSeparatorState;
                previousSeparatorState=SeparatorState.None;
            }
            slotTemplate.Exit(theContext);
        }

        /* Single child sequences. */
        private void StartPrintItem(ref Navigator<SlotData>.Entry seqEntry)
        {
            // Template here is the sequence's own slot template, stored on its navigator entry by
            // EnterSequence.
            ref var data=ref seqEntry.Data;

            // Every item after the first is preceded by the separator hook; index 0 gets only
            // EnterItem.
            if (seqEntry.index!=0)
                data.Template.EnterSep(theContext);
            data.Template.EnterItem(theContext);
        }
        /// <summary>
        /// No ExitSep runs for Sequence1 sequences; separators there are only entered.
        /// </summary>
        private void EndPrintItem(ref Navigator<SlotData>.Entry seqEntry)
        => seqEntry.Data.Template.ExitItem(theContext);

        /* Multiple childs sequences. */
        private void StartPrintItem2(ref Navigator<SlotData>.Entry seqEntry,ref CompoundData compData,AstKind itemKind)
        {
            ref var data=ref seqEntry.Data;

            // Even indices are items and odd indices are separators: a, b, c lies at indices 0, 2
            // and 4, with commas at 1 and 3.
            if ((seqEntry.index&1)==0)
            {
                // Only a compound at index 0 with more entries after it can keep its comment open
                // into the next separator; every other item clears the state.
                if ((itemKind&AstKind.Compound)!=0 && seqEntry.count-seqEntry.index>1 && seqEntry.index==0)
                {
                    separatorState=SeparatorState.Pending;
                }else
                    separatorState=SeparatorState.None;
                // Atoms pass a null reference here, so only compounds record the flag that
                // EndCompound and EndErrorNode check.
                if (!Unsafe.IsNullRef(ref compData))
                    compData.HasSeparatorPending=separatorState==SeparatorState.Pending;
                data.Template.EnterItem(theContext);
            }else
            {
                data.Template.EnterSep(theContext);

                /* An item that starts with a comment. */
                if (separatorState!=SeparatorState.EndComment && seqEntry.count-seqEntry.index>1)
                {
                    // Looks at the item after this separator: if it is an error or a commented-out
                    // compound, a comment opens around the separator so it is commented along with
                    // that item, and the EndComment state makes EndPrintItem2 close it after
                    // ExitSep.
                    IAst child=((ISequence)seqEntry.node)[seqEntry.index+1];

                    if (child is Compound nextItem && (nextItem.IsError || GetComment(nextItem,out var nextItemComment)))
                    {
                        StartComment(default,default);
                        separatorState=SeparatorState.EndComment;
                    }
                }
            }
        }

        private void EndPrintItem2(ref Navigator<SlotData>.Entry seqEntry)
        {
            ref var data=ref seqEntry.Data;

            if ((seqEntry.index&1)==0)
                data.Template.ExitItem(theContext);
            else
            {
                data.Template.ExitSep(theContext);
                // Closes the comment left open either by a commented first item or by the
                // look-ahead in StartPrintItem2, once the separator's own hooks are done.
                if (separatorState==SeparatorState.EndComment)
                    EndComment();
            }
        }
        /* --------------------------------------- */

        private void BreakLine()
        {
            // When Line.Break reports overflow, the line is flushed, a new line is requested, and
            // each overflow text is re-appended to the current line.
            Line line=currentLine;

            if (line.Break(out var overflowText))
            {
                FlushCurrentLine();
                OptNewLine(1);

                /* Split the final text in the current line and the overflow. */
                /* Restore the indentation of one text to be the margin. */
                for (int i=0, n=overflowText.Length;i<n;i++)
                {
                    var text=overflowText[i];

                    // Operations recorded with a prettying text are replayed, so the indents and
                    // spaces in force before it apply again; saves, restores and margin sets were
                    // never recorded, so they are not repeated.
                    if (text.Operations!=null)
                        processor.Execute(ref this,text.Operations,text.Id);

                    // The first overflow text now starts the line and takes the current margin
                    // plus the gathered spaces; later texts get new spacing only when they carried
                    // operations.
                    if (i==0 || text.Operations!=null)
                        text.HSpacing=GetTextSpacing();
                    
                    line.Append(in text);
                    ResetSpacing();
                }
            }
        }

        /// <summary>
        /// On an empty line the spacing is the line margin plus the gathered spaces, and lineMargin
        /// itself when there are none; on a started line it is the spaces alone. Example: a margin
        /// with two spaces gathered gives that margin plus two at line start, but only two spaces
        /// mid-line.
        /// </summary>
        private HSpacing GetTextSpacing()
        {
            if (currentLine.IsEmpty)
            {
                if (spaces==0)
                    return lineMargin;
                hspacingFactory.Set(lineMargin);
            }else
                hspacingFactory.Reset();
            hspacingFactory.AddSpaces(spaces);
            return hspacingFactory.Create();
        }

        /// <summary>
        /// Places one text: emits its vertical spacing, appends it with its horizontal spacing, and
        /// records its location for later sequence checks. Prettying text carries its id and
        /// executed operations and may break the line, while imaging text is appended as it is.
        /// </summary>
        private void PrintText(string text,in PrettyPrinterLocation loc,Flags flags,ushort textVSpacing,HSpacing textHSpacing,bool hasCopiedLocation,bool forcesFollowingNewLine)
        {
            bool prettying=(flags&Flags.Prettying)!=0;

            // Only the leading spacing is dropped; the flag survives empty texts and is cleared by
            // the first text that has characters.
            if (clearNextLineLeadingSpacing && currentLine.IsEmpty)
            {
                textHSpacing=HSpacingFactory.Empty;
                if (text.Length>0)
                {
                    clearNextLineLeadingSpacing=false;
                }
            }

            // A text that opens a line records its spacing as the last margin of its mode.
            if (textVSpacing>0)
            {
                if (prettying)
                    lastPrettyingMargin=textHSpacing;
                else
                    lastImagingMargin=textHSpacing;
            }

            /* First line is a partial one and is always written. */
            if (textVSpacing>0 && (FlushCurrentLine() || !prettying))
                textVSpacing--;

            // Example: a vertical spacing of 2 after a non-empty line ends that line and writes
            // one blank line; in prettying on an empty line nothing is flushed, so two line ends
            // are written.
            while (textVSpacing-->0)
                WriteLine();

            // Operations executed since the previous text; prettying text keeps them for
            // BreakLine, and imaging text drops them.
            var op=processor.GetExecutedOperations();

            /* At least spaces were found/ */
            ResetSpacing();

            // An empty text with no spacing appends nothing, but the locations below are still
            // updated.
            if (text.Length>0 || textHSpacing.Count>0)
            {
                if (!NewLinesEnabled && (flags&Flags.MayHaveEol)==Flags.MayHaveEol)
                    flags|=Flags.StripNewLines;
                if (prettying)
                {
                    // The length check uses the value Append returns after the text is added, and
                    // applies only while MaxLineLength is on.
                    if (currentLine.Append(textHSpacing,text,prettyingCount,op,flags)>maxLineLength && MaxLineLengthEnabled)
                        BreakLine();
                    prettyingCount++;
                }else
                {
                    currentLine.Append(textHSpacing,text,-1,null,flags);
                    imagingCount++;
                }
            }

            latestLoc=loc;

            // Only text printed in an imaging mode moves the reference used by IsOutOfSequence and
            // SelectInSequenceImagingV.
            if (mode==Mode.Imaging || mode==Mode.MixedImaging)
            {
                latestImagingLoc=loc;
                latestImagingLocationWasCopied=hasCopiedLocation;
                latestImagingLineId=currentLine.LineId;
            }

            // The line is written right after this text, and the next text's leading spacing is
            // suppressed.
            if (forcesFollowingNewLine)
            {
                FlushCurrentLine();
                clearNextLineLeadingSpacing=true;
            }
        }

        /// <summary>
        /// Advances the mode state machine for one atom or atomless text and sets Prettying on its
        /// status when its spacing is to be computed. A source location with a line number (Line1
        /// above zero) pulls toward imaging and none pulls toward prettying. Text that does not
        /// follow the last imaged text enters a mixed mode, with a margin taken from a neighbour
        /// that is in sequence. Finally the mode is written into the Pending entries on the
        /// navigator stack.
        /// </summary>
        private void UpdateMode(Atom atom,in PrettyPrinterLocation loc,ref AtomData sp,object debug)
        {
            bool setupMixedMargin=false;
            var oldMode=mode;
            // Prettying is cleared from the incoming status so that only this call decides it; the
            // other bits pass through unchanged.
            sp.Status&=(Flags.NewLines|Flags.MaxLineLength|Flags.MayHaveEol|Flags.NonBreakable|Flags.ModeChanged|Flags.Disabled|Flags.StripNewLines);

            /* State machine to make mode transitions. */
            /* sp.status is set in states where the atom is prettying, independently of the mode. */

            switch (mode)
            {
            // The first atom decides: a located atom with new lines on starts imaging, and
            // anything else starts prettying at its computed spacing.
            case Mode.Startup:
                if (loc.Line1>0 && NewLinesEnabled)
                {
                    mode=Mode.Imaging;
                }
                else
                {
                    mode=Mode.Prettying;
                    lastPrettyingMargin=sp.Hspacing;
                    sp.Status|=Flags.Prettying;
                }
                break;
            // In imaging, an atom out of sequence with the last imaged text switches to a mixed
            // mode, keeping imaging only if it has a source line.
            case Mode.Imaging:
                if (IsOutOfSequence(atom,in loc))
                {
                    SetupMixedMargin(debug);
                    setupMixedMargin=true;
                    if (loc.Line1>0)
                        mode=Mode.MixedImaging;
                    else
                    {
                        mode=Mode.MixedPrettying;
                        sp.Status|=Flags.Prettying;
                    }
                }else
                {
                    if (forceNewLine && loc.VSpacing==0)
                        goto case Mode.Prettying;
                    // An in-sequence atom on a new source line gets the last imaging margin back,
                    // queued ahead of any indent or space operation.
                    if (loc.VSpacing>0 && lastImagingMargin!=null)
                        processor.PostMargin(new SetMarginOp(lastImagingMargin,null,0,debug),true,debug);
                }
                break;
            // Prettying that meets a located atom moves to MixedImaging and queues a SetMargin
            // carrying both the current prettying margin and the atom's source spacing, so later
            // imaged atoms are placed relative to where the prettied code left the margin.
            case Mode.Prettying:
                if (NewLinesEnabled && loc.Line1>0)
                {
                    // Falls back to the current indent when no prettying margin has been recorded.
                    HSpacing newMargin=lastPrettyingMargin??margin.GetCurrentIndent();

                    /* Don't change context.lastPrettyingMargin here: the
                    location is out of sequence. */

                    if (atom==null)
                        /* It might be a delayed line start, or just a biggger
                        spacing. */
                        newMargin=margin.GetCurrentIndent();

                    processor.PostMargin(new SetMarginOp(newMargin,loc.HSpacing,loc.Serial1,debug),true,debug);
                    setupMixedMargin=true;
                    mode=Mode.MixedImaging;
                }else
                {
                    sp.Status|=Flags.Prettying;
                }
                break;
            // MixedImaging drops to MixedPrettying only for an out-of-sequence text without a
            // source line.
            case Mode.MixedImaging:
                if (IsOutOfSequence(atom,in loc))
                {
                    if (loc.Line1<1)
                    {
                        mode=Mode.MixedPrettying;
                        sp.Status|=Flags.Prettying;
                    }
                }else if (forceNewLine && loc.VSpacing==0)
                    goto case Mode.Prettying;
                break;
            // A located text returns to MixedImaging and pushes its own source spacing as the new
            // mixed margin directly, not through the queue.
            case Mode.MixedPrettying:
                if (NewLinesEnabled && loc.Line1>0)
                {
                    mode=Mode.MixedImaging;
                    margin.SetMixedMargin(loc.HSpacing,loc.Serial1,debug);
                }else
                {
                    sp.Status|=Flags.Prettying;
                }
                break;
            // Reformat keeps the mode and always computes spacing.
            case Mode.Reformat:
                sp.Status|=Flags.Prettying;
                break;
            }

            // The move out of Startup is not flagged as a change.
            if (oldMode!=mode && oldMode!=Mode.Startup)
                sp.Status|=Flags.ModeChanged;

            // OwnerLevel becomes the stack index of the last Pending entry that was filled in, or
            // int.MaxValue when none was; SetActualIndent uses it to decide which level may
            // overwrite an indent.
            var updater = new UpdateModeHandler(mode,setupMixedMargin);
            theContext.navigator.TraverseStack(ref updater);
            sp.OwnerLevel=updater.Last;
        }

        /// <summary>
        /// Walks the stack with SetupMixedMarginHandler to queue a margin taken from a sibling that
        /// is still in sequence with the last printed text.
        /// </summary>
        private void SetupMixedMargin(object debug)
        {
            var updater=new SetupMixedMarginHandler(theContext,debug);
            theContext.navigator.TraverseStack(ref updater);
        }

        /// <summary>
        /// Decides whether a text's source position fails to continue from the last imaged text.
        /// With no source line on either side it is out of sequence, and error atoms never are.
        /// When the atom has above or left comments, the last of them becomes the reference instead
        /// of the last imaged text.
        /// </summary>
        private bool IsOutOfSequence(Atom atom,in PrettyPrinterLocation loc2)
        {
            if (loc2.Line1==0 && latestImagingLoc.Line1==0)
                return true;

            if (atom!=null)
            {
                if ((atom.Kind&AstKind.Error)!=0)
                    return false;

                Sequence<IComment> comments;

                // Above comments are used first; left comments count only when there are none
                // above.
                if (atom.GetComments(out var above,out var left,out var right,out var below) && ((comments=above)!=null || (comments=left)!=null))
                {
                    PrettyPrinterLocation loc1=default;
                    IComment lastComment=comments.Last;

                    // A trailing tag comment is skipped and the check falls back to the last
                    // imaged text, while a comment of any other unexpected type counts as out of
                    // sequence.
                    if (lastComment.TypeId!=AstKinds.Comment.Tag)
                    {
                        if (lastComment is LineComment lineComment)
                            lineComment.GetLocation(Locator,ref loc1);
                        else if (lastComment is BlockComment blockComment)
                            Locator.GetLocation(blockComment[blockComment.LineCount-1].Serial,ref loc1);
                        else if (lastComment is Compound compound)
                            compound.GetEnd().GetLocation(Locator,ref loc1);
                        else
                            return true;
                        // Block comments use the serial of their last line, so the atom has to
                        // follow the comment's end.
                        return IsOutOfSequence(in loc1,in loc2,false);
                    }
                }
            }
            // Without usable comments the last imaged location is the reference; if nothing has
            // been imaged yet and the text has a source line, it counts as in sequence.
            return latestImagingLoc.Line1>0 && IsOutOfSequence(in latestImagingLoc,in loc2,false);
        }

        /// <summary>
        /// loc2 is out of sequence when it has no source line, when it continues the current line
        /// (no vertical spacing) while that line is empty or ends in a line comment, or when new
        /// lines are off but it starts a new source line. Otherwise, without checkOrderOnly, loc2
        /// must start at or just after loc1's end: with loc1.Serial2 of 10, a Serial1 of 10 or 11
        /// is in sequence and 12 or 9 is not. With checkOrderOnly it only must not start before
        /// loc1.
        /// </summary>
        internal bool IsOutOfSequence(in PrettyPrinterLocation loc1,in PrettyPrinterLocation loc2,bool checkOrderOnly)
        {
            if (!(loc2.Line1>=1 && (loc2.VSpacing!=0 || (!currentLine.IsEmpty && !isLineComment))) ||
                (!NewLinesEnabled && loc2.VSpacing>0))
                return true;

            if (loc1.Line1>0)
            {
                /* Negative distance means wrong order. */

                if (!checkOrderOnly)
                {
                    var distance=loc2.Serial1-loc1.Serial2;

                    if (distance!=0 && distance!=1)
                        return true;
                }else if (loc2.Serial1<loc1.Serial1)
                    return true;
            }

            // In the imaging modes a reference with no source line cannot anchor loc2.
            if ((mode==Mode.Imaging || mode==Mode.MixedImaging) && loc1.Line1==0)
                return true;
            return false;
        }

        /// <summary>
        /// Chooses the final vertical and horizontal spacing for a text, from the computed values
        /// passed in and the source location, according to the current mode, and records the indent
        /// actually used when the text starts a line.
        /// </summary>
        private void SelectSpacing
        (   in PrettyPrinterLocation loc,
            in AtomData spacingData,
            ref ushort textVSpacing,
            ref HSpacing textHSpacing
        )
        {
            /* It is known that Location.Line1 should be updated so that the
            procedure that detects the out-of-sequence situation can work
            correctly. Anyway it seems that we are able to detect this case.
            But this is a workaround: perhaps we need to change
            Atom to have two locations: imaging and prettying (the latter to
            be updated by StringBuilder parser). 

            This code may be replaced/modified by a C# analized version that
            doesn't need this.
            */

            bool inlineForced=latestImagingLocationWasCopied && latestImagingLoc.Serial1==loc.Serial1 && latestImagingLoc.Serial2==loc.Serial2;
            // inlineForced, set above, is true when the last imaged text had a copied location
            // with exactly this text's serial span; such text is joined with no source spacing.
            switch (mode)
            {
            // The prettying modes keep the computed spacing and only record it as the indent used
            // at this level.
            case Mode.Reformat:
            case Mode.Prettying:
            case Mode.MixedPrettying:
                if (textVSpacing>0)
                    margin.SetActualIndent(currentIndentLevel,spacingData.OwnerLevel,textHSpacing);
                break;
            case Mode.Imaging:
                /* The code should produce no spacing from the language layout but use only
                the spacing options from the user options and use loc (the location from
                the original code) spacing when NewLines are disabled. */

                var vsPrettying=textVSpacing;
                var hsPrettying=textHSpacing;

                // The source vertical spacing wins unless the atom has a copied location, does not
                // prefer source spacing, sits on no new source line, and the template asked for a
                // new line.
                if (spacingData.HasCopiedLocation && !spacingData.PrefersSourceSpacing && loc.VSpacing==0 && vsPrettying>0)
                {
                    /* The language for the current file does not have
                    original spacing, so compute the spacing specified
                    by the template. */
                    
                    textVSpacing=vsPrettying;
                }else
                {
                    /* The language for the current file has original
                    spacing, so use that from loc. */

                    textVSpacing=loc.VSpacing;
                }

                // Horizontal spacing is replaced only for a text that starts a line or joins a
                // non-empty one; at the start of an empty line with no vertical spacing the
                // computed spacing stays.
                if (textVSpacing>0 || !currentLine.IsEmpty)
                {
                    /* Select a space for current empty line or relative one
                       for the current delayed immediate one. */
                    if (textVSpacing==0 && (spacingData.HasCopiedLocation || inlineForced))
                        textHSpacing=SelectInlineSpacing(vsPrettying,hsPrettying,
                            inlineForced?
                                HSpacingFactory.Empty:
                                loc.HSpacing);
                    else
                        /* Expand the line. */
                        textHSpacing=loc.HSpacing;
                }
                // The indent used is recorded only for texts that start a line.
                if (textVSpacing>0)
                {
                    margin.SetActualIndent(currentIndentLevel,spacingData.OwnerLevel,textHSpacing);
                }
                break;
            // Out-of-sequence imaging: vertical spacing comes from the template, the source, or
            // one of the two selectors, in that order of preference, and horizontal spacing then
            // comes from the line margin, the mixed margin or the source.
            case Mode.MixedImaging:
                /* Out-of-sequence atom. */

                var vsPrettying1=textVSpacing;
                // out0 compares against the last imaged text, not against the atom's comments as
                // UpdateMode did.
                bool out0=IsOutOfSequence(latestImagingLoc,in loc,false);

                if (spacingData.HasCopiedLocation && !spacingData.PrefersSourceSpacing && loc.VSpacing==0 && vsPrettying1>0)
                {
                    /* The language for the current file does not have
                    original spacing, so compute the spacing specified
                    by the template. */
                    
                    textVSpacing=vsPrettying1;
                }
                else if (spacingData.PrefersSourceSpacing)
                {
                    textVSpacing=loc.VSpacing;
                }
                else if (out0)
                {
                    // An out-of-sequence text blends source and template spacing, an in-sequence
                    // one that just changed mode uses the in-sequence selector, and otherwise the
                    // source spacing stands.
                    textVSpacing=SelectOutOfSequenceImagingV(loc.VSpacing,textVSpacing);
                }else if ((spacingData.Status&Flags.ModeChanged)!=0)
                {
                    textVSpacing=SelectInSequenceImagingV(loc.VSpacing,textVSpacing);
                }else
                {
                    textVSpacing=loc.VSpacing;
                }

                if (textVSpacing>0)
                {
                    // When the template wanted no new line but one is kept, the line margin is
                    // refreshed and used; when only the source had none, the current line margin
                    // is used as it is.
                    if (vsPrettying1==0)
                    {
                        UpdateLineMargin();
                        textHSpacing=lineMargin;
                    }else if (loc.VSpacing==0)
                        textHSpacing=lineMargin;
                    // The first located new-line text at or after the mixed margin's serial fixes
                    // its computed margin and indent level. From then on, each such text's source
                    // spacing is moved from the image margin to that computed margin by
                    // HSpacingFactory.Adjust, using the indent and tab widths.
                    if (loc.VSpacing>0 && margin.HasMixedMargin())
                    {
                        /* Update mixed margin. */
                        ref var mixedMargin=ref margin.GetMixedMargin();

                        if (mixedMargin.ComputedMargin==null && loc.Serial1>=mixedMargin.Serial)
                        {
                            mixedMargin.ComputedMargin=textHSpacing;
                            mixedMargin.IndentLevel=currentIndentLevel;
                        }

                        if (mixedMargin.ComputedMargin!=null)
                            /* Copy spacing from the original location to the required margin. */
                            textHSpacing=HSpacingFactory.Adjust(mixedMargin.ImageMargin,loc.HSpacing,mixedMargin.ComputedMargin,hspacingFactory,theContext.GetColsPerIndent(out int colsPerTab),colsPerTab);
                        else if (!out0)
                            textHSpacing=loc.HSpacing;
                    }else if (!out0)
                        textHSpacing=loc.HSpacing;
                }else if (spacingData.HasCopiedLocation && spacingData.PrefersSourceSpacing && vsPrettying1>0 && !currentLine.IsEmpty)
                {
                    // The source kept this text on the line even though the template asked for a
                    // new one; inline spacing prefers the source, then the computed spacing.
                    textHSpacing=SelectInlineSpacing(vsPrettying1,textHSpacing,loc.HSpacing);
                }else if (textVSpacing==vsPrettying1 && vsPrettying1==loc.VSpacing && !out0)
                {
                    // Source and template agree on no new line here and the text is in sequence,
                    // so inline spacing is used for copied or forced-inline text and the source
                    // spacing otherwise.
                    if (spacingData.HasCopiedLocation || inlineForced)
                        textHSpacing=SelectInlineSpacing(vsPrettying1,textHSpacing,
                            inlineForced?
                                HSpacingFactory.Empty:
                                loc.HSpacing);
                    else
                        /* Expand the line. */
                        textHSpacing=loc.HSpacing;
                }else if (textVSpacing!=vsPrettying1 && !currentLine.IsEmpty && (loc.HSpacing.Count>0 || ((spacingData.Status&Flags.ModeChanged)==0 && !out0)))
                {
                    // The template wanted a new line that the selection dropped while the line has
                    // content; the text joins inline when the source has spacing, or when it is in
                    // sequence with no mode change.
                    if (spacingData.HasCopiedLocation || inlineForced)
                        textHSpacing=SelectInlineSpacing(vsPrettying1,textHSpacing,
                            inlineForced?
                                HSpacingFactory.Empty:
                                loc.HSpacing);
                    else
                        textHSpacing=loc.HSpacing;
                }

                if (textVSpacing>0)
                {
                    margin.SetActualIndent(currentIndentLevel,spacingData.OwnerLevel,textHSpacing);
                }
                break;
            // Startup, None and Pending are rejected here.
            default:
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Selects between computed and imaged spacing taking into account
        /// last text printed in current line and the empty line.
        /// </summary>
        private static HSpacing SelectInlineSpacing(ushort computedV,HSpacing computedH,HSpacing imagedH)
        {
            // Example: two source spaces win over any computed spacing; with both empty, a
            // computed new line becomes a single space, and with none the spacing stays empty.
            if (imagedH!=HSpacingFactory.Empty)
            {
                return imagedH;
            }
            else if (computedH!=HSpacingFactory.Empty)
            {
                return computedH;
            }
            else if (computedV>0)
            {
                /* Provide a space if there is a new line. */
                return HSpacingFactory.Single;
            }
            else
                /* Keep sure spacing is empty. */
                return HSpacingFactory.Empty;
        }

        /// <summary>
        /// Blends the source count (locV) with the computed one (compV) for out-of-sequence imaging
        /// text. When the source has more, a source count of 1 gives 1; otherwise compV is raised
        /// to at least 2 and the smaller wins, so 3 and 1 give 2. When the source has fewer, 0
        /// becomes 1, and a non-zero count becomes compV if compV is at most 2, so 1 and 2 give 2
        /// while 1 and 5 give 1. Zero against zero gives 1 after a line comment.
        /// </summary>
        private ushort SelectOutOfSequenceImagingV(ushort locV,ushort compV)
        {
            if (locV>compV)
            {
                /* At least one empty line was required. */
                if (locV==1)
                    /* No exact computed spacing. */
                    return 1;
                else
                {
                    if (compV<2)
                        compV=2;
                    /* Expansion imposed by computed spacing. */
                    return
                        locV<compV?
                            locV:
                            compV;
                }
            }
            else
            {
                if (locV<compV)
                {
                    if (locV==0)
                        locV=1;
                    else if (compV<=2)
                        locV=compV;
                }
                return locV==0 && isLineComment?(ushort)1:locV;
            }
        }
        /// <summary>
        /// Selects the output V spacing from a intended spacing (usually loc.VSpacing or 1) and a subjective spacing (usually computed spacing).
        /// </summary>
        /// <param name="locV">The intended spacing.</param>
        /// <param name="compV">The subjective spacing.</param>
        /// <returns>The selected spacing out of the intended and subjective V spacing.</returns>
        private ushort SelectInSequenceImagingV(ushort locV,ushort compV)
        {
            // Traces: source 2 and computed 0 give 1 on a later output line than the last imaged
            // text, and 0 on the first or the same line; source 3 and computed 1 give 1; source 4
            // and computed 2 on a later line give 2; source 0 and computed 2 on a later line give
            // 2.
            if (locV>0)
            {
                if (compV==0)
                {
                    /* locV>0 && compV==0 
                      
                       This implies the previous line is prettying
                       and the current one is imaging. Zero spacing
                       can't come from loc because otherwise the
                       current line would be the first one of the
                       prettying ones (unless sp.LineID is wrong). 
                       
                       The case compV=0 is a situation
                       prohibited in CoCoLib, but since some time
                       of Metal development onwards needed to
                       accept an shrink of two lines into one,
                       in some case, such as else-if formatting.
                    
                       But a shrink of one line happens when two
                       atoms originally in diferent lines appear
                       one after the other.
                    
                       We accept that eventualities are where the
                       number of lines input is the same of the output,
                       including the case where there are zero lines
                       from loc.
                    */

                    if (currentLine.LineId==1 || currentLine.LineId-latestImagingLineId<1)
                        locV=0;
                    else
                        locV=1;
                }else
                {
                    if (compV==1)
                        locV=1;

                    if (currentLine.LineId==1 || currentLine.LineId==latestImagingLineId)
                    {
                        /* Transitional spacing should reflect smallest of both spacings. */
                        if (compV<locV)
                            locV=compV;
                    }else
                    {
                        /* Don't let locV to be bigger if computed text is prettying. */
                        if (compV==1)
                            locV=1;
                    }
                    
                    // On a later line the template can lower the count to at most 2: source 5 and
                    // computed 3 give 2, and source 2 and computed 1 give 1.
                    if (currentLine.LineId!=1 && currentLine.LineId!=latestImagingLineId)
                    {
                        /* Let comments and empty lines interact. */
                        if (compV<locV)
                            locV=(locV>2?(ushort)2:compV);
                    }
                }
            }else if (compV>0 && currentLine.LineId!=latestImagingLineId)
                locV=compV;
            return locV;
        }

        /// <summary>
        /// Executes the queued operations for the next text and turns their result into its
        /// spacing. Vspacing is the new lines they requested and Margin is the line margin;
        /// Hspacing is the margin plus gathered spaces when the text starts a line or the line is
        /// empty, and only the spaces otherwise. With an empty queue the text gets no spacing.
        /// IndentAdjust comes from Processor.Execute.
        /// </summary>
        private void ComputeSpacing(ref AtomData sp,HSpacing atomHSpacing,bool atomStartsNewLine,bool hasAboveComments)
        {
            // prettyingCount is passed as the id of the text about to be printed, which
            // DelayedNewLine uses in its key.
            if (!processor.Execute(ref this,prettyingCount,out sp.IndentAdjust))
            {
                sp.Vspacing=0;
                sp.Hspacing=HSpacingFactory.Empty;
                sp.Margin=lineMargin;
                sp.LineId=(ushort)currentLine.LineId;
                return;
            }

            sp.LineId=(ushort)currentLine.LineId;
            sp.Vspacing=(ushort)pendingNewLines;

            // For a text with above comments and no new line, the indent is temporarily set to the
            // column the text would occupy, unless it starts a source line; Margin.Restore puts
            // back the value it replaced.
            if (hasAboveComments && sp.Vspacing==0)
            {
                if (!atomStartsNewLine && atomHSpacing!=null)
                    /* To preserve indent of comments recorded by markIndentedDecoration. */
                    margin.SetComputedIndent(currentLine.GetCurrentSpacing(atomHSpacing),true);
                UpdateLineMargin();
            }

            sp.Margin=lineMargin;

            // Example: one pending new line and two spaces give Vspacing 1 and the margin plus two
            // spaces; mid-line with no new line the same spaces give just two spaces.
            if (sp.Vspacing>0 || currentLine.IsEmpty)
            {
                if (spaces==0)
                    sp.Hspacing=sp.Margin;
                else
                {
                    hspacingFactory.Set(lineMargin);
                    hspacingFactory.AddSpaces(spaces);
                    sp.Hspacing=hspacingFactory.Create();
                }
            }
            else
            {
                hspacingFactory.Set(HSpacingFactory.Empty);
                hspacingFactory.AddSpaces(spaces);
                sp.Hspacing=hspacingFactory.Create();
            }

            /* Should be valid only for the current atom. */
            ResetSpacing();
            pendingNewLines=0;
        }

        /// <summary>
        /// Runs after an atom's above and left comments are printed: operations queued in the
        /// meantime are executed, with pendingNewLines seeded to the atom's vertical spacing so
        /// that any new lines they add can be detected.
        /// </summary>
        private void RecomputeSpacing(ref AtomData sp)
        {
            /* Evaluate delayed operations again since the line may have changed. */
            if (!processor.IsEmpty)
            {
                pendingNewLines=sp.Vspacing;
                ResetSpacing();
                processor.Execute(ref this,prettyingCount,out _);

                // An unchanged count means no new lines were added: gathered spaces are appended
                // to the existing spacing, or a new-line text takes its margin. Otherwise, a text
                // that had no new line now starts one at the margin plus any spaces.
                if (sp.Vspacing==pendingNewLines)
                {
                    /* No new operations were executed. */
                    if (spaces>0)
                    {
                        hspacingFactory.Set(sp.Hspacing);
                        /* Sets prefix or suffix. */
                        hspacingFactory.AddSpaces(spaces);
                        sp.Hspacing=hspacingFactory.Create();
                    }
                    else if (sp.Vspacing>0)
                    {
                        /* Sets all spacing (expanding V to H). */
                        sp.Hspacing=sp.Margin;
                    }
                }
                else
                {
                    if (sp.Vspacing==0)
                    {
                        if (spaces==0)
                            sp.Hspacing=sp.Margin;
                        else
                        {
                            hspacingFactory.Set(sp.Margin);
                            /* Sets prefix or suffix. */
                            hspacingFactory.AddSpaces(spaces);
                            sp.Hspacing=hspacingFactory.Create();
                        }
                    }
                    sp.Vspacing=(ushort)pendingNewLines;
                }

                ResetSpacing();
                pendingNewLines=0;
            }

            // When the output line changed while the comments were printed, extra blank lines are
            // dropped, leaving at most one new line before the atom.
            if ((ushort)currentLine.LineId!=sp.LineId && sp.Vspacing>1)
                sp.Vspacing=1;
        }

        /// <summary>
        /// Prepares the output before an atom's above or left comments. It fixes a pending mixed
        /// margin, queues the atom's new lines so the comments start where the atom would, and
        /// applies IndentAdjust so the comments use the indent in force at the last queued new
        /// line. AfterInitialComments undoes the adjustment.
        /// </summary>
        private void BeforeInitialComments(SlotData data,PrettyPrinterLocation loc,AtomData atomData,object tag)
        {
            // The first leading comments after a mixed margin was pushed give it its computed
            // margin: the atom's line margin when either spacing is zero, and its full horizontal
            // spacing otherwise.
            if (data.Mode==Mode.MixedImaging)
            {
                if (margin.HasMixedMargin())
                {
                    ref var mixedMargin=ref margin.GetMixedMargin();
                    if (mixedMargin.ComputedMargin==null)
                    {
                        if (atomData.Vspacing==0 || loc.VSpacing==0)
                            mixedMargin.ComputedMargin=atomData.Margin;
                        else
                            mixedMargin.ComputedMargin=atomData.Hspacing;
                    }
                }
            }

            if (atomData.Vspacing>0)
                processor.Post(atomData.Vspacing==1?PrintOp.NewLine:PrintOp.NewLines(atomData.Vspacing));

            // Example: a queued NewLine followed by DecIndent 1 at level 2 yields IndentAdjust +1,
            // so the comments are indented back to level 2 while the atom itself later sits at
            // level 1.
            if (atomData.IndentAdjust!=0)
            {
                margin.Save(tag);
                if (atomData.IndentAdjust==MarginReset)
                    margin.Reset();
                else if (atomData.IndentAdjust>0)
                    margin.Indent((ushort)atomData.IndentAdjust);
                else
                    margin.Unindent(unchecked((ushort)-atomData.IndentAdjust));
            }
        }

        /// <summary>
        /// Queues the RestoreIndent that ends BeforeInitialComments' adjustment, and flags a mode
        /// change when printing the comments left core in a different mode than the atom's entry.
        /// </summary>
        private AtomData AfterInitialComments(ref AtomData atomData, Mode atomMode)
        {
            if (atomData.IndentAdjust!=0)
                processor.Post(PrintOp.RestoreIndent);

            if (mode!=atomMode)
                atomData.Status|=Flags.ModeChanged;
            return atomData;
        }

        /// <summary>
        /// Clears the per-line forceNewLine and isLineComment state on every call and writes only a
        /// non-empty line; the result tells PrintText whether a line end was already produced.
        /// </summary>
        private bool FlushCurrentLine()
        {
            forceNewLine=false;
            isLineComment=false;
            if (!currentLine.IsEmpty)
            {
                currentLine.Write(output,true);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Writes one empty output line for each extra vertical space.
        /// </summary>
        private void WriteLine()
        {
            output.EndLine();
            output.WriteLine();
        }

        internal void Indent(ushort count)
        {
            margin.Indent(count);
        }

        internal void Unindent(ushort count)
        {
            margin.Unindent(count);
        }

        /// <summary>
        /// Drops to indent level 0 and empties the line margin at once.
        /// </summary>
        internal void ResetMargin()
        {
            lineMargin=HSpacingFactory.Empty;
            currentIndentLevel=0;
            margin.Reset();
        }

        /// <summary>
        /// Makes newMargin the permanent indent at the current level, which becomes the base for
        /// deeper levels, refreshes the line margin from it, and pushes a mixed margin with its
        /// serial when one is given.
        /// </summary>
        internal void SetMargin(HSpacing newMargin,HSpacing mixedMargin, uint serial, object debug)
        {
            margin.SetComputedIndent(newMargin,false);
            /* Use last computed spacing as the current spacing. */
            lineMargin=margin.GetCurrentIndent();
            currentIndentLevel=margin.IndentLevel;
            if (mixedMargin!=null)
                margin.SetMixedMargin(mixedMargin, serial, debug);
        }

        /// <summary>
        /// Performs a new line, but using the delayedNewLineId to check if it has
        /// been delayed before.
        /// </summary>
        /// <param name="delayedNewLineId"></param>
        /// <param name="textid"></param>
        internal void DelayedNewLine(int delayedNewLineId,int textid)
        {
            // The delayed-new-line id goes in the high 32 bits and the text id in the low 32, so
            // the same operation executed again for the same text reaches the same entry; id 3
            // with text 7 gives 3 times 2 to the 32nd plus 7.
            var delayKey=((long)delayedNewLineId<<32)|(uint)textid;

            // The first time, the break is only marked on the line with a callback; the dictionary
            // is copied to a local because a lambda in a struct method cannot capture this. Once
            // the callback has stored false, executing the operation again for that text requests
            // an optional new line.
            if (DelayNewLine(delayKey))
            {
                if (!currentLine.HasDelayedNewLine)
                {
                    var status=delayedNewLineStatus;
                    currentLine.SetDelayedNewLine(()=>status[delayKey]=false);
                }
            }else
                OptNewLine(1);
        }

        /// <summary>
        /// Returns the stored state, or records the key as delayed and returns true the first time
        /// it is seen.
        /// </summary>
        private bool DelayNewLine(long key)
        {
            if (delayedNewLineStatus.TryGetValue(key,out bool delayed))
                return delayed;
            return delayedNewLineStatus[key]=true;
        }

        /// <summary>
        /// Increments the pending new lines found and stores the margin at
        /// that point.
        /// </summary>
        /// <param name="count"></param>
        internal void NewLine(int count)
        {
            // Counts of zero or less are ignored. A line holding a delayed new line is broken
            // first, and with new lines off the request becomes a single optional space.
            if (count<=0)
                return;
            if (NewLinesEnabled)
            {
                if (currentLine.HasDelayedNewLine)
                    BreakLine();
                // Counts add up: two NewLine 1 operations before one text give it Vspacing 2.
                pendingNewLines+=count;
                UpdateLineMargin();
            }else
                OptSpaces(1);
        }

        /// <summary>
        /// Takes the current indent from Margin into lineMargin and its level, and drops the
        /// gathered spaces.
        /// </summary>
        internal void UpdateLineMargin()
        {
            lineMargin=margin.GetCurrentIndent();
            currentIndentLevel=margin.IndentLevel;
            ResetSpacing();
        }

        /// <summary>
        /// Increments the pending new lines if the current line has
        /// content, or sets horizontal spacing of one otherwise. This one
        /// is not added to pending new lines as the AddNewLine is doing. 
        /// </summary>
        /// <param name="count"></param>
        internal void OptNewLine(int count)
        {
            if (count<=0)
                return;

            if (NewLinesEnabled)
            {
                if (currentLine.HasDelayedNewLine)
                    BreakLine();
                // Counts the line breaks already implied, pending ones plus one for an empty line,
                // and adds only the shortfall: OptNewLine 1 on an empty line adds nothing,
                // OptNewLine 2 there adds 1, and OptNewLine 1 after text adds 1.
                int n=pendingNewLines+(currentLine.IsEmpty?1:0);
                if (count>n)
                {
                    pendingNewLines+=(count-n);
                }
                UpdateLineMargin();
            }else
                OptSpaces(1);
        }

        internal void Spaces(ushort count)
        => spaces+=count;

        /// <summary>
        /// Optional spaces only raise the count to the requested value, and only mid-line with no
        /// pending new line, so they never add leading spacing; OptSpace 1 after Space 2 leaves 2.
        /// </summary>
        internal void OptSpaces(ushort count)
        {
            if (spaces<count && (pendingNewLines==0) && !currentLine.IsEmpty)
                spaces=count;
        }

        /// <summary>
        /// Anchors the margin at the column where the next text would start: the current line
        /// spacing plus the gathered spaces.
        /// </summary>
        internal void SetAnchor()
        {
            margin.SetAnchor(currentLine.GetCurrentSpacing(HSpacingFactory.Empty),spaces);
        }

        /// <summary>
        /// Each call pushes the previous flags, so every SetFlags needs a matching RestoreFlags;
        /// the enable and disable operations both push.
        /// </summary>
        internal void SetFlags(Flags flag,bool on)
        {
            flagsBackup.Push(out _)=flags;
            if (on)
                flags|=flag;
            else
                flags&=~flag;
        }
        /// <summary>
        /// Pops back to the flags in force before the latest SetFlags.
        /// </summary>
        internal void RestoreFlags()
        => flags=flagsBackup.Pop();

        private void ResetSpacing()
        => spaces=0;

        /* --------------------------------------- */
        /* Comments */
        /* --------------------------------------- */

        private void PrintLineComment(LineComment node)
        {
            // Prints the start mark at the comment's own location, then its text on the same line
            // right after the mark, followed by a queued optional new line.
            PrettyPrinterLocation loc=default;
            node.GetLocation(Locator,ref loc);

            // The mark comes from the services mapped for this comment, which may belong to the
            // enclosing language.
            var commentStartMark=GetCurrentServices(node).GetLineCommentMark(node.Index);
            Print(commentStartMark,in loc,Flags.NonBreakable);
            // For a located comment, the text's location is moved past the mark and its spacing
            // cleared, so the text is placed directly after the mark.
            if (loc.Line1>0)
            {
                int length=commentStartMark.Length;

                /* Length of comment start mark in prettyPrinterLocation is negative, avoiding it having
                measurable extent in the original code layout. */
                loc.Offset1+=length;
                loc.Offset2+=length;
                loc.VSpacing=0;
                loc.HSpacing=HSpacingFactory.Empty;
            }
            Print(node.GetText(theContext.EolFinder),in loc,Flags.NonBreakable,null,OptNewLineOp);
            // Set after the text, so later checks treat the line as ending in a line comment until
            // it is flushed.
            isLineComment=true;
        }

        /// <summary>
        /// Prints the start mark, the lines, then the end mark. The first line shares the start
        /// mark's location shifted past the mark; each further line uses its own location, and
        /// every line but the last queues an optional new line; the end mark sits at the end offset
        /// of the last line.
        /// </summary>
        private void PrintBlockComment(BlockComment node)
        {
            int count=node.LineCount;
            // A comment with no lines prints nothing, not even its marks.
            if (count==0)
                return;

            var line=node[0];

            var (commentStartMark,commentEndMark)=GetCurrentServices(node).GetBlockCommentMarks(node.Index);
            PrettyPrinterLocation loc=default;
            Locator.GetLocation(line.Serial,ref loc);

            Print(commentStartMark,in loc,Flags.NonBreakable);
            int length=commentStartMark.Length;

            /* Length of comment start mark in prettyPrinterLocation is negative, avoiding it having
            measurable extent in the original code layout. */
            loc.Offset1+=length;
            loc.Offset2+=length;
            loc.VSpacing=0;
            loc.HSpacing=HSpacingFactory.Empty;

            if (count-->1)
            {
                /* Has more than one line. */
                Print(line.GetText(theContext.EolFinder),in loc,Flags.NonBreakable,null,OptNewLineOp);
                int i=1;
                while (i<count)
                {
                    line=node[i++];
                    Locator.GetLocation(line.Serial,ref loc);
                    Print(line.GetText(theContext.EolFinder),in loc,Flags.NonBreakable,null,OptNewLineOp);
                }

                line=node[i];
                Locator.GetLocation(line.Serial,ref loc);
                Print(line.GetText(theContext.EolFinder),in loc,Flags.NonBreakable);
            }else
                /* One single line. */
                Print(line.GetText(theContext.EolFinder),in loc,Flags.NonBreakable);

            // The end mark's offsets start where the last line ended, and it joins that line with
            // no spacing.
            length=commentEndMark.Length;
            loc.Offset1=loc.Offset2;
            loc.Offset2+=length;
            loc.VSpacing=0;
            loc.HSpacing=HSpacingFactory.Empty;
            Print(commentEndMark,in loc,Flags.NonBreakable);
        }

        /// <summary>
        /// The shared start and end tags are compared by reference; any other tag opens a comment
        /// carrying its message.
        /// </summary>
        private void PrintTagComment(IAst node)
        {
            if (node==TagComment.EndTag)
            {
                EndComment();
            }else if (node==TagComment.StartTag)
            {
                StartComment(default,default);
            }
            else if (node is TagComment tag)
            {
                StartComment(tag.Message,default);
            }
            else
                throw new InvalidOperationException("A tag comment must preserve its runtime type.");
        }

        /* Navigator implementation. */
        void INavigatorDelegate4<SlotData>.EnterSlot(ref Navigator<SlotData> navigator, ref Navigator<SlotData>.Entry entry, ref Slot slot, int stackIndex)
        {
            // Lets the owner's slot template queue its Pre operations before the slot's content;
            // for error nodes of either kind no slot template is consulted.
            Compound node=(Compound)entry.node;
            if (node.TypeId==AstKinds.Error.Node || node.IsError)
                return;
            compStorage.GetRef(entry.Data.Handle).Template[entry.index,true].Pre(theContext);
        }

        /// <summary>
        /// Starts a compound entry: marks it Pending so the next UpdateMode fills in its mode, runs
        /// the slot hooks when it sits in a sequence, starts the node, and saves its CompoundData
        /// so that later callbacks reach the template through the handle.
        /// </summary>
        void INavigatorDelegate1<SlotData>.EnterCompound(ref Navigator<SlotData> navigator, ref Navigator<SlotData>.Entry entry)
        {
            ref var sdata = ref entry.Data;
            /* If the Node is in a Sequence or has an error, then the State should be pending. */
            sdata.Mode=Mode.Pending;
            ref var cont = ref navigator.GetContainer(ref entry, out var ownerIsSequence);
            Compound node=(Compound)entry.node;
            CompoundData compData=default;

            // StartSlot receives the local compData, so a pending separator is recorded on it
            // before it is saved.
            if (ownerIsSequence)
            {
                ref var owner=ref navigator.GetOwner(ref entry, out _);
                StartSlot(ref owner,ref cont,ref compData,node,node.Kind,out sdata.Template);
            }

            // The entry's mode is passed by reference so that an error node can set it to Startup.
            EnterCompount(node,ref compData,ref entry.Data.Mode);
            sdata.Handle = compStorage.Save(in compData);
        }

        /// <summary>
        /// Ends a compound in the reverse order of EnterCompound and returns its data to storage.
        /// </summary>
        void INavigatorDelegate1<SlotData>.ExitCompound(ref Navigator<SlotData> navigator, ref Navigator<SlotData>.Entry entry)
        {
            Compound node=(Compound)entry.node;

            ref var cont = ref navigator.GetContainer(ref entry, out var ownerIsSequence);

            // Items of a sequence hand back the sequence entry's mode; other compounds pass
            // Pending, which leaves core's mode as it is.
            ExitCompount(node,ref compStorage.GetRef(entry.Data.Handle),ownerIsSequence?cont.Data.Mode:Mode.Pending);

            if (ownerIsSequence)
            {
                EndSlot(ref cont,entry.Data.Template);
            }

            compStorage.Release(entry.Data.Handle);
        }

        /// <summary>
        /// Chooses the template for a sequence. For a comment list under an atom, the index 1 to 4
        /// selects the above, left, right or below comment template; otherwise the owner compound's
        /// template supplies the slot at the container's index.
        /// </summary>
        void INavigatorDelegate4<SlotData>.EnterSequence(ref Navigator<SlotData> navigator, ref Navigator<SlotData>.Entry entry)
        {
            entry.Data.Mode=Mode.Pending;

            BaseSlotTemplate template=null;
            ref var cont = ref navigator.GetContainer(ref entry, out var ownerIsSequence);

            if (cont.GetKind()==EntryKind.Atom)
            {
                switch (cont.index)
                {
                case 1:
                    /* Fixes empty comment created as separator when arguments of a method are split across lines. */
                    processor.Post(PrintOp.OptNewLine);
                    template=aboveCommentsTemplate;
                    break;
                case 2:
                    template=leftCommentsTemplate;
                    break;
                case 3:
                    template=rightCommentsTemplate;
                    break;
                case 4:
                    template=belowCommentsTemplate;
                    break;
                // Any other index under an atom is rejected.
                default:
                    throw new InvalidOperationException();
                }
            }else if (!((Compound)navigator.GetOwner(ref entry, out _).node).IsError)
                template=compStorage.GetRef(cont.Data.Handle).Template[cont.index,true];
            else
                entry.Data.Template=BaseSlotTemplate.DefaultSlotTemplate.DefaultSlot;

            if (template!=null)
            {
                // StartSequence clears the separator state, so a pending or open separator comment
                // is saved first when a comment list starts, and EndSequence brings it back.
                if (separatorState!=SeparatorState.None && cont.GetKind()==EntryKind.Atom)
                {
                    previousSeparatorState=separatorState;
                }
                entry.Data.Template=template;
                StartSequence(template);
            }
        }
        /// <summary>
        /// Exits the sequence's template and, for a non-error owner, copies the container's mode
        /// back into core once one has been set.
        /// </summary>
        void INavigatorDelegate4<SlotData>.ExitSequence(ref Navigator<SlotData> navigator, ref Navigator<SlotData>.Entry entry)
        {
            if (entry.Data.Template!=null)
                EndSequence(entry.Data.Template);
            var owner = navigator.GetOwner(ref entry, out var _);
            if (!((Compound)owner.node).IsError)
            {
                ref var cont = ref navigator.GetContainer(ref entry, out var _);
                Mode mode=cont.Data.Mode;
                if (mode!=Mode.Pending)
                    this.mode=mode;
            }
        }

        /// <summary>
        /// Starts an atom: asks its delegate first, enters its slot, runs the mode state machine on
        /// its source location, computes spacing from the queued operations, and prepares any
        /// leading comments. UpdateMode must run before ComputeSpacing because the margin
        /// operations it queues are executed there.
        /// </summary>
        void INavigatorDelegate4<SlotData>.EnterAtom(ref Navigator<SlotData> navigator, ref Navigator<SlotData>.Entry entry)
        {
            Atom node=(Atom)entry.node;
            AtomData atom=default;
                
            ref var data = ref entry.Data;
            var @delegate=
                provider?.GetDelegate(new AstKey(node,currentServices.Id));
            if (@delegate!=null)
            {
                // A delegate that returns false disables the atom: only a Disabled record is
                // stored, and OnAtom and ExitAtom return at once for it.
                if (!@delegate.EnterAtom(node,theContext))
                {
                    atom.Status|=Flags.Disabled;
                    data.Handle=atomStorage.Save(in atom);
                    return;			/* We avoid going to children. */
                }else
                    atom.Delegate=@delegate;
            }

            // Pending lets UpdateModeHandler write the atom's mode into this entry.
            data.Mode=Mode.Pending;

            /* Push a slot template */
            ref var cont = ref navigator.GetContainer(ref entry, out var ownerIsSequence);

            var kind = node.Kind;
            // Error atoms take no part in slot or sequence hooks.
            if ((kind&AstKind.Error)==0)
            {
                ref var owner = ref navigator.GetOwner(ref entry, out _);
                StartSlot(ref owner,ref cont,ref Unsafe.NullRef<CompoundData>(),null,kind,out data.Template);
            }

            /* Compute spacing taking into account the pretty printer language template. */
            PrettyPrinterLocation loc=default;
            node.GetLocation(Locator,ref loc);
            var debug=node.Text+" - "+loc.Line1+" Enter";
            UpdateMode(node,in loc,ref atom,debug);

            var atomContent=node.GetContent();
            atom.HasCopiedLocation = node.HasCopiedLocation;
            atom.PrefersSourceSpacing = node.PrefersSourceSpacing;
            atom.ForcesFollowingNewLine = node.ForcesFollowingNewLine;

            bool hasAboveComments=atomContent?.GetAbove()!=null;
            ComputeSpacing(ref atom,loc.HSpacing,loc.VSpacing>0,hasAboveComments);

            // Leading-comment preparation runs only when the computed or the source spacing starts
            // a new line.
            if ((atom.Vspacing>0 || loc.VSpacing>0) && (hasAboveComments || atomContent?.GetLeft()!=null))
                BeforeInitialComments(data,loc,atom,debug);

            data.Handle=atomStorage.Save(in atom);
        }

        /// <summary>
        /// Prints an atom's text after its comments: ends the comment indent adjustment, runs
        /// operations queued since EnterAtom, returns to the atom's own mode (printing comments may
        /// have moved it), selects spacing and places the text.
        /// </summary>
        void INavigatorDelegate2<SlotData>.OnAtom(ref Navigator<SlotData> navigator,Atom atom,int stackIndex)
        {
            PrettyPrinterLocation loc=default;

            ref var data=ref navigator.Get(stackIndex,out _).Data;
            ref var sp=ref atomStorage.GetRef(data.Handle);

            if ((sp.Status&Flags.Disabled)!=0)
                return;

            sp.Delegate?.OnAtom(atom,theContext);

            atom.GetLocation(Locator,ref loc);


            if (sp.Vspacing>0 || loc.VSpacing>0)
            {
                var atomContent=atom.GetContent();
                if (atomContent!=null && (
                    atomContent.GetAbove()!=null ||
                    atomContent.GetLeft()!=null
                ))
                    AfterInitialComments(ref sp,data.Mode);
            }

            RecomputeSpacing(ref sp);

            var textVSpacing=sp.Vspacing;
            var textHSpacing=sp.Hspacing;
            mode=data.Mode;
            SelectSpacing(in loc,in sp,ref textVSpacing,ref textHSpacing);
            var flags=sp.Status;

            // Atoms that may hold end-of-line characters get MayHaveEol, which PrintText turns
            // into StripNewLines while new lines are off.
            if ((atom.Flags&Atom.Flag.AllowEol)!=0)
                flags|=Flags.MayHaveEol;

            PrintText(atom.Text,in loc,flags,textVSpacing,textHSpacing,sp.HasCopiedLocation,sp.ForcesFollowingNewLine);
        }

        /* The data from slot template was saved since we don't have access to navigator in ExitAtom(). */
        void INavigatorDelegate4<SlotData>.ExitAtom(ref Navigator<SlotData> navigator, ref Navigator<SlotData>.Entry entry)
        {
            var node=(Atom)entry.node;
            ref var data=ref entry.Data;
            ref var sp=ref atomStorage.GetRef(data.Handle);

            // Disabled atoms skip the slot and delegate exits.
            if ((sp.Status&Flags.Disabled)!=0)
                return;

            if ((node.Kind&AstKind.Error)==0)
            {
                ref var cont = ref navigator.GetContainer(ref entry, out var _);
                EndSlot(ref cont,data.Template);
            }
            sp.Delegate?.ExitAtom(node,theContext);
            atomStorage.Release(data.Handle);
        }

        /// <summary>
        /// Handles comments inside an atom's comment lists. Line and block comments run as items of
        /// the enclosing comment sequence so its item hooks wrap them; tag comments open or close
        /// comment-outs, and any other type must be a CustomComment printed as plain text.
        /// </summary>
        void INavigatorDelegate3<SlotData>.OnComment(ref Navigator<SlotData> navigator,IComment node,int stackIndex)
        {   /* Can't use callbacks of INavigatorDelegate. */
            var child=node;

            switch (child.TypeId)
            {
            case AstKinds.Comment.Line:
            case AstKinds.Comment.Block:
                ref var cont = ref navigator.GetContainer(stackIndex, out _);
                StartPrintItem(ref cont);

                if (child is LineComment lineComment)
                {
                    PrintLineComment(lineComment);
                }else if (child is BlockComment blockComment)
                {
                    PrintBlockComment(blockComment);
                }else
                {
                    throw new InvalidOperationException("A regular comment must preserve its runtime type.");
                }

                EndPrintItem(ref cont);
                break;
            case AstKinds.Comment.Tag:
                PrintTagComment(child);
                break;
            default:
                if (child is CustomComment customComment)
                {
                    PrettyPrinterLocation loc=default;
                    Locator.GetLocation(customComment.Serial,ref loc);
                    Print(customComment.Text,in loc,Flags.NonBreakable);
                    break;
                }
                throw new InvalidOperationException($"Unexpected comment type {child.GetType().FullName}. It should be a subclass of {nameof(CustomComment)}.");
            }
        }
    }

    /* The Mode.Pending mode indicates that the owner mode must be
    inherited. */

    [StructLayout(LayoutKind.Auto)]
    private struct UpdateModeHandler: IWalkHandler<SlotData>
    {
        /// <summary>
        /// Stack index of the last Pending entry that received the mode; -1 until one is found.
        /// </summary>
        private int last;
        /// <summary>
        /// selfIndex of the first entry handled.
        /// </summary>
        private int top;
        private Mode mode;
        private bool updateModeOfContainer;

        public int Last => last<0?int.MaxValue:last;

        public UpdateModeHandler(Mode mode,bool updateModeOfContainer)
        {
            this.mode=mode;
            this.updateModeOfContainer=updateModeOfContainer;
            last=-1;
            top=-1;
        }
        /// <summary>
        /// Pending entries take the mode and move last, while the first entry whose mode is already
        /// set returns true. With updateModeOfContainer, when either the top entry was the last
        /// filled or the last filled entry is not a sequence, that set entry is overwritten with
        /// the mode if it is a sequence.
        /// </summary>
        public bool Handle(ref Navigator<SlotData> navigator,ref Navigator<SlotData>.Entry entry)
        {
            if (top==-1)
                top=entry.selfIndex;
    
            ref var data=ref entry.Data;
            if (data.Mode!=Mode.Pending)
            {
                /* Update the mode of the this closest enclosing container.
                   When a non-Sequence node is reached the node indicating
                   the current owner node/level is found. */
                if (updateModeOfContainer && 
                    (last==top || (last>=0 && 
                    navigator.Get(last,out _).GetKind()!=EntryKind.Sequence))
                )
                {
                    /* Update the owner of item list. */
                    if (entry.GetKind()==EntryKind.Sequence)
                        data.Mode=mode;
                }
                return true;
            }else
            {
                data.Mode=mode;
                last=entry.selfIndex;
                return false;
            }
        }
    }

    /* The out of sequence situation happens when the current
       atom spacing is not relatives to the previous one, but
       relative to other "distant" one. So we need a new margin
       for that atom to be used by the rest of the atoms with no
       image of the language layout but relative to that atom.
    */
    [StructLayout(LayoutKind.Auto)]
    private struct SetupMixedMarginHandler: IWalkHandler<SlotData>
    {
        private PrettyPrinterContext owner;
        /// <summary>
        /// Allows the first Imaging entry met to be searched as if it were Pending; later Imaging
        /// entries are not searched.
        /// </summary>
        private bool imagingAllowed;
        private object lowerNode;
        private object debug;

        public SetupMixedMarginHandler(PrettyPrinterContext owner,object debug)
        {
            this.owner=owner;
            imagingAllowed=true;
            lowerNode=null;
            this.debug=debug;
        }
        /// <summary>
        /// Searches Pending sequence entries for a sibling to take a margin from, and returns true
        /// once a margin operation has been queued; otherwise it returns false.
        /// </summary>
        public bool Handle(ref Navigator<SlotData> navigator,ref Navigator<SlotData>.Entry e)
        {
            ref var data=ref e.Data;
            Mode mode=data.Mode;

            if (mode==Mode.Imaging && imagingAllowed)
            {
                imagingAllowed=false;
                mode=Mode.Pending;
            }

            if (mode==Mode.Pending)
            {
                var kind = e.GetKind();
                /* Only look for line breaks in sequence nodes. */
                if (kind==EntryKind.Sequence && HandleSequence((ISequence)e.node,e.index))
                    return true;
            }
            lowerNode=e.node;
            return false;
        }
        /// <summary>
        /// Prefers another compound item whose start, or some atom within it, is in sequence with
        /// the last printed text; then the current item; and last the first located new-line start
        /// found among the siblings, even if it is out of order.
        /// </summary>
        private bool HandleSequence(ISequence seq,int currentIndex)
        {
            PrettyPrinterLocation loc=default;
            HSpacing altHspacing=null;
            uint altSerial=0;
            IAst child;

            for (int i=0,n=seq.Count;i<n;i++)
            {
                child=seq[i];

                // currentIndex is the position of the child being walked, and it is skipped in
                // this first pass.
                if (i!=currentIndex && (child.Kind&AstKind.Compound)!=0 && GetImagingLoc((Compound)child,ref loc,ref altHspacing,ref altSerial))
                {
                    PostMargin(loc.HSpacing,loc.Serial1);
                    return true;
                }
            }

            // The current item is tried only when no sibling supplied a fallback margin.
            if (altHspacing==null && currentIndex>=0
                && (/* Skips an item that is not decorated. */ (child=seq[currentIndex]).Kind&AstKind.Compound)!=0
                && GetImagingLoc((Compound)child,ref loc,ref altHspacing,ref altSerial))
            {
                PostMargin(loc.HSpacing,loc.Serial1);
                return true;
            }

            if (altHspacing!=null)
            {
                PostMargin(altHspacing,altSerial);
                return true;
            }else
                return false;
        }

        /// <summary>
        /// The operation carries the spacing as both the margin and the mixed margin, and is
        /// inserted at the earlier of the point after the last queued new line and the first
        /// SaveIndent.
        /// </summary>
        private readonly void PostMargin(HSpacing margin,uint serial)
        => owner.core.processor.PostMargin(new SetMarginOp(margin,margin,serial,debug+"SMM1"),false,debug);

        /// <summary>
        /// Reports whether the compound's first atom, or failing that any atom within it, starts a
        /// new source line in order after core.latestLoc. The first start that fails only the order
        /// check is kept as a fallback.
        /// </summary>
        private bool GetImagingLoc(Compound node,ref PrettyPrinterLocation loc,ref HSpacing altMargin,ref uint altSerial)
        {
            /* Any spacing.VSpacing other than 1 means out of sequence. */

            Core core=owner.core;
            if (node.GetStart().GetLocation(core.Locator,ref loc) && loc.VSpacing>0)
            {
                // checkOrderOnly lets any later serial count, not just the adjacent one.
                if (!core.IsOutOfSequence(core.latestLoc,loc,true))
                {
                    return true;
                }
                if (altMargin==null)
                {
                    altMargin=loc.HSpacing;
                    altSerial=loc.Serial1;
                }
            }

            // The shared locNavigator is reset to this node and released before both returns
            // below.
            ref var locNavigator = ref owner.locNavigator;
            locNavigator.Reset(node,true,AstKind.Atom,NavigatorCleanup.None);
            
            while (locNavigator.NextNLR(out var node0,AstKind.Atom)>=0)
            {
                if (node0 is not Atom child1)
                    throw new InvalidOperationException("An atom traversal must return an atom.");

                if (child1.GetLocation(core.Locator,ref loc) && loc.VSpacing>0 && !core.IsOutOfSequence(core.latestLoc,loc,true))
                {
                    locNavigator.Release();
                    return true;
                }
            }

            locNavigator.Release();
            return false;
        }
    }

    /// <summary>
    /// Indent state: levels index into indents, each holding an explicit or lazily derived spacing.
    /// Saves and restores follow the SaveIndent and RestoreIndent operations, while anchors and
    /// mixed margins are kept as stacks.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct Margin
    {
        private HSpacingFactory factory;
        /// <summary>
        /// Spacing per indent level, grown on demand; a null Value means the level is derived from
        /// baseLevel when read.
        /// </summary>
        private IndentData[] indents;
        private FStack<MarginBackup> backup;
        private FStack<HSpacing> anchors;
        private FStack<MixedMargin> mixedMargins;
        private ushort indentLevel;
        /// <summary>
        /// Level whose value was last set explicitly; deeper levels are derived from it.
        /// </summary>
        private ushort baseLevel;
        /// <summary>
        /// Index in anchors of the latest anchor; it is saved and restored with the margin.
        /// </summary>
        private short lastAnchor;
        /// <summary>
        /// Highest level reached since the last Restore; Restore scans up to it for temporary
        /// values.
        /// </summary>
        private ushort maxIndentLevel;

        /// <summary>
        /// Level 0 starts as empty spacing, the base from which all other levels derive.
        /// </summary>
        public void Init()
        {
            factory=new HSpacingFactory();

            indents=new IndentData[4];
            indents[0].Value=HSpacingFactory.Empty;
            indentLevel=baseLevel=0;
            backup.Init();
            anchors.Init();
            mixedMargins.Init();
        }

        /// <summary>
        /// Only the level drops to 0; stored values and baseLevel stay.
        /// </summary>
        public void Reset()
        {
            indentLevel=0;
        }

        /// <summary>
        /// Only the level changes here; the spacing for a new level is derived when it is read.
        /// </summary>
        public void Indent(ushort count)
        {
            if ((indentLevel=(ushort)(indentLevel+count))>maxIndentLevel)
                maxIndentLevel=indentLevel;
        }

        /// <summary>
        /// Going below level 0 throws, for example Unindent 3 at level 2.
        /// </summary>
        public void Unindent(ushort count)
        {
            if (count>indentLevel)
                throw new InvalidOperationException($"It can't unindent {count} levels. Current one is {indentLevel}.");
            indentLevel-=count;
        }

        /// <summary>
        /// Restore takes the margin back to what it is here. A save with nothing changed since the
        /// last one shares its entry through Count.
        /// </summary>
        public void Save(object tag)
        {
            // Identical state means level, base, last anchor and the number of mixed margins all
            // match; any difference pushes a new entry.
            if (!backup.IsEmpty())
            {
                ref var last=ref backup.Peek();
                if (last.IndentLevel==indentLevel && last.BaseLevel==baseLevel && last.LastAnchor==lastAnchor
                    && last.MixedMarginCount==mixedMargins.GetCount())
                {
                    last.Count++;
                    return;
                }
            }
            ref var margin=ref backup.Push(out _);
            margin.IndentLevel=indentLevel;
            margin.BaseLevel=baseLevel;
            margin.LastAnchor=lastAnchor;
            margin.MixedMarginCount=(short)mixedMargins.GetCount();
            margin.Count=0;
            margin.Tag=tag;
        }

        /// <summary>
        /// Returns to the latest saved state: level, base and anchor index come back, mixed margins
        /// pushed since the save are popped, and temporary values from the restored level up to the
        /// highest level used are put back.
        /// </summary>
        public void Restore()
        {
            ref var margin=ref backup.Peek();

            indentLevel=margin.IndentLevel;
            baseLevel=margin.BaseLevel;
            lastAnchor=margin.LastAnchor;
            mixedMargins.Pop(mixedMargins.GetCount() - margin.MixedMarginCount);

            for (int i=indentLevel,n=Math.Min(indents.Length,maxIndentLevel+1);i<n;i++)
            {
                ref var indentData=ref indents[i];
                if (indentData.Temp!=null)
                {
                    indentData.Value=indentData.Temp;
                    indentData.Temp=null;
                }
            }

            maxIndentLevel=indentLevel;

            // Example: two identical saves leave Count at 1; the first Restore drops it to 0 and
            // the second pops the entry.
            if (margin.Count==0)
            {
                margin=default;
                backup.Pop();
            }else
                margin.Count--;
        }

        /// <summary>
        /// A new mixed margin is pushed only when the current level is deeper than the top one's
        /// level and the serial differs; otherwise the call is ignored.
        /// </summary>
        public void SetMixedMargin(HSpacing margin, uint serial, object debug)
        {
            if (!mixedMargins.IsEmpty())
            {
                ref var mixedMargin = ref mixedMargins.Peek();

                if (indentLevel<=mixedMargin.IndentLevel || mixedMargin.Serial==serial)
                    return;
            }

            ref var m=ref mixedMargins.Push(out _);
            m.ImageMargin=margin;
            m.Serial=serial;
            m.debug=debug;
        }

        public void PopMixedMargin()
        => mixedMargins.Pop()=default;

        public bool HasMixedMargin()
        => mixedMargins.GetCount()>0;

        public ref MixedMargin GetMixedMargin()
        {
            return ref mixedMargins.Peek();
        }

        /// <summary>
        /// The anchor, with any gathered spaces added, becomes the permanent indent at the current
        /// level and is pushed so lastAnchor can locate it.
        /// </summary>
        public void SetAnchor(HSpacing value,ushort spaces)
        {
            if (spaces!=0)
            {
                factory.Set(value);
                factory.AddSpaces(spaces);
                value=factory.Create();
            }
            SetComputedIndent(value,false);
            anchors.Push(out var index)=value;
            lastAnchor=(short)index;
        }

        /// <summary>
        /// Derives a missing level from baseLevel: with base 1 and level 3, the base value is
        /// indented two more steps, then stored at level 3, which becomes the new base.
        /// </summary>
        public HSpacing GetCurrentIndent()
        {
            if (indentLevel>=indents.Length || indents[indentLevel].Value==null)
            {
                factory.Set(indents[baseLevel].Value);
                factory.Indent((ushort)(indentLevel-baseLevel));
                SetCurrent(factory.Create(),false);
            }
            return indents[indentLevel].Value;
        }

        /// <summary>
        /// Stores only a different object; passing the same reference keeps the existing value, its
        /// Temp and its owner level.
        /// </summary>
        public void SetComputedIndent(HSpacing value,bool isTemporary)
        {
            if (indentLevel>=indents.Length || !ReferenceEquals(indents[indentLevel].Value,value))
                SetCurrent(value,isTemporary);
        }

        /// <summary>
        /// Records the spacing actually printed at a level. An entry with owner level 0 always
        /// takes it; otherwise only a known owner whose level plus one is below the stored one
        /// does. Example: stored 5 and ownerLevel 2 give 3, which is below 5, so the value and
        /// owner 3 are stored; an explicit value's int.MaxValue owner yields to any known owner.
        /// </summary>
        public void SetActualIndent(ushort level,int ownerLevel,HSpacing value)
        {
            ref var indent = ref indents[level];
            bool actual=(ownerLevel!=int.MaxValue && ++ownerLevel<indent.OwnerLevel) || indent.OwnerLevel==0;
            if (actual)
            {
                indent.Value=value;
                indent.OwnerLevel=ownerLevel;
            }
        }

        /// <summary>
        /// Grows the array to the current level plus four slots when needed, optionally keeps the
        /// old value in Temp for Restore, and marks the level as explicitly set with no owner.
        /// </summary>
        private void SetCurrent(HSpacing s,bool isTemporary)
        {
            if (indents.Length<=indentLevel)
            {
                Array.Resize(ref indents,indentLevel+4);
            }

            ref var indent=ref indents[indentLevel];
            if (isTemporary)
                indent.Temp=indent.Value;
            indent.Value=s;
            indent.OwnerLevel=int.MaxValue;
            baseLevel=indentLevel;
        }

        public ushort IndentLevel => indentLevel;

        private struct IndentData
        {
            public HSpacing Value;
            /// <summary>
            /// If set, stores the original value stored in Margin in Unindent, to re-store it with Restore.
            /// </summary>
            public HSpacing Temp;
            /// <summary>
            /// Stack depth of the entry that last recorded this level: 0 means none, and
            /// int.MaxValue marks an explicitly computed value.
            /// </summary>
            public int OwnerLevel;
        }
        [StructLayout(LayoutKind.Auto)]
        private struct MarginBackup
        {
            public ushort IndentLevel;
            public ushort BaseLevel;
            public short LastAnchor;
            public short MixedMarginCount;
            /// <summary>
            /// Number of further identical saves that share this entry.
            /// </summary>
            public ushort Count;
            public object Tag;
        }
        [StructLayout(LayoutKind.Auto)]
        public struct MixedMargin
        {
            /// <summary>
            /// The final margin computed up until the point when this
            /// margin was pushed.
            /// </summary>
            public HSpacing ComputedMargin;
            /// <summary>
            /// The relative margin recorded for the atoms (still to be *)
            /// computed some margin.
            /// </summary>
            public HSpacing ImageMargin;

            /// <summary>
            /// An atom that is the base for both margins,
            /// </summary>
            public uint Serial;

            /// <summary>
            /// Gives context about where the margins were computed.
            /// </summary>
            public ushort IndentLevel;
            public object debug;
        }
    }

    /// <summary>
    /// Queue of deferred print operations. Post appends them, PostMargin inserts margin operations
    /// at a chosen point, and Execute runs the whole queue in order when the next text is spaced.
    /// The positions of the last new line and the first SaveIndent are kept so that margin
    /// operations can be placed right after a break or before an indent save.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct Processor
    {
        /// <summary>
        /// Queue storage; only the first size entries are live.
        /// </summary>
        private PrintOp[] pendingOps;
        /* The size of PendingOps so far. */
        private short size;
        /* Avoid create a new ArrayList in Execute(Core). */
        private ArrayList<PrintOp> executedOps;
        /// <summary>
        /// Index of the last NewLine or OptNewLine posted, or -1 for none.
        /// </summary>
        private short lastNewLinePos;
        /// <summary>
        /// Index of the first SaveIndent posted, or -1 for none.
        /// </summary>
        private short firstSaveIndent;

        public void Init()
        {
            pendingOps=new PrintOp[4];
            executedOps=new ArrayList<PrintOp>();
            firstSaveIndent=lastNewLinePos=-1;
        }
        /// <summary>
        /// Appends a batch; a null batch is ignored, and a one-operation batch goes through
        /// Post(op).
        /// </summary>
        public void Post(PrintOp[] ops)
        {
            if (ops!=null)
            {
                short count=(short)ops.Length;

                if (count==1)
                    Post(ops[0]);
                else
                {
                    Resize(count);

                    Array.Copy(ops,0,pendingOps,size,count);

                    int lastSaveIndent=-1;
                    int i=ops.Length-1;
                    // Scans backward to the last new line in the batch, noting the earliest
                    // SaveIndent that follows it.
                    for (;i>=0;--i)
                    {
                        var code=ops[i].Code;
                        if (code==PrintOpCode.NewLine || code==PrintOpCode.OptNewLine)
                        {
                            lastNewLinePos=(short)(i+size);
                            break;
                        }else if (code==PrintOpCode.SaveIndent)
                            lastSaveIndent=i;
                    }

                    // The batch's first SaveIndent is recorded unless one is already known: those
                    // before the new line are checked first, then the one after it. Example: the
                    // batch SaveIndent, NewLine posted at queue size 3 records 3 as the first
                    // SaveIndent and 4 as the last new line.
                    if (firstSaveIndent==-1)
                    {
                        for (int j=0;j<i;j++)
                            if (ops[j].Code==PrintOpCode.SaveIndent)
                            {
                                firstSaveIndent=(short)(j+size);
                                break;
                            }

                        if (firstSaveIndent==-1 && lastSaveIndent>=0)
                            firstSaveIndent=(short)(lastSaveIndent+size);
                    }

                    size+=count;
                }
            }
        }

        /// <summary>
        /// Appends one operation and updates the markers; a later SaveIndent does not move
        /// firstSaveIndent.
        /// </summary>
        public void Post(PrintOp op)
        {
            Resize(1);

            pendingOps[size]=op;

            var code = op.Code;
            if (code==PrintOpCode.NewLine || code==PrintOpCode.OptNewLine)
                lastNewLinePos=size;
            else if (code==PrintOpCode.SaveIndent && firstSaveIndent==-1)
                firstSaveIndent=size;
            size++;
        }

        /// <summary>
        /// Queues a SetMargin. With checkRelatedOperations it goes before the first IncIndent,
        /// Space or OptSpace, so indents and blanks apply on top of the new margin; otherwise it
        /// goes at the earlier of the point after the last new line and the first SaveIndent. A
        /// ResetMargin queued before the chosen point drops it, and with no insertion point it is
        /// appended unless the queue ends in ResetMargin.
        /// </summary>
        public void PostMargin(PrintOp op, bool checkRelatedOperations,object debug)
        {
            if (checkRelatedOperations)
            {
                /* We scan for indentation operations in pending ops. */
                for (int i = 0, n = size; i < n; i++)
                {
                    /* Blank space should always be processed after the margin. */
                    var opCode=pendingOps[i].Code;
                    if (opCode==PrintOpCode.IncIndent ||
                        opCode==PrintOpCode.Space ||
                        opCode==PrintOpCode.OptSpace
                    )
                    {
                        if (!HasResetOp(i))
                        {
                            Resize(1);
                            Array.Copy(pendingOps,i,pendingOps,i+1,n-i);
                            pendingOps[i]=op;
                            size++;
                        }
                        return;
                    }
                }
            }else
            {
                /* We scan for new lines in pending ops. */
                int i1=lastNewLinePos>=0?(lastNewLinePos+1):MarginReset;
                int i2=firstSaveIndent<0?MarginReset:firstSaveIndent;
                // Example: a last new line at 2 and a first SaveIndent at 5 put the operation at
                // 3; with neither, both are MarginReset and it is appended.
                int i=Math.Min(i1,i2);
                if (i != MarginReset)
                {
                    if (!HasResetOp(i))
                    {
                        Resize(1);
                        Array.Copy(pendingOps,i,pendingOps,i+1,size-i);
                        pendingOps[i]=op;
                        size++;
                    }
                    return;
                }
            }

            if (size==0 || pendingOps[size-1].Code!=PrintOpCode.ResetMargin)
            {
                Resize(1);
                pendingOps[size++]=op;
            }
        }

        /// <summary>
        /// Only operations before position i are checked.
        /// </summary>
        private bool HasResetOp(int i)
        {
            for (int j=0;j<i;j++)
                if (pendingOps[j].Code==PrintOpCode.ResetMargin)
                    return true;
            return false;
        }

        /// <summary>
        /// Executes operations from deferred queue. If there is no
        /// deferred queue it ends early.  It returns an array of
        /// operations that were executed at eager execution time.  
        /// </summary>
        public bool Execute(ref Core core, int textId,out short indentAdjust)
        {
            indentAdjust=0;

            // Runs every queued operation in order and then clears the queue; operations that
            // report true are kept for GetExecutedOperations. IndentAdjust becomes the indent
            // level just after the last new line minus the final level, or MarginReset when a
            // ResetMargin follows that new line; with no new line queued, any ResetMargin gives
            // MarginReset.
            if (size>0)
            {
                int lastNewLineIndent=-1;

                for (int i=0,n=size;i<n;i++)
                {
                    PrintOp op=pendingOps[i];

                    if (ExecuteOp(ref core,op,textId))
                        executedOps.Add(op);

                    if (i==lastNewLinePos)
                        lastNewLineIndent=core.margin.IndentLevel;
                    else if (i>lastNewLinePos && op.Code==PrintOpCode.ResetMargin)
                    {
                        indentAdjust=MarginReset;
                        lastNewLineIndent=-1;
                    }
                }
                size=0;
                lastNewLinePos=firstSaveIndent=-1;

                // Example: level 2 right after the last NewLine and level 1 at the end give an
                // adjust of +1; with no new line both sides are -1, so the adjust stays 0 or
                // MarginReset.
                int indentLevelAtSave=lastNewLineIndent==-1?-1:core.margin.IndentLevel;
                if (lastNewLineIndent!=indentLevelAtSave)
                    indentAdjust=(short)(lastNewLineIndent-indentLevelAtSave);

                return true;
            }else
                return false;
        }

        /// <summary>
        /// Executes the given operations.
        /// </summary>
        public void Execute(ref Core core, PrintOp[] operations, int textId)
        {
            // Replays stored operations without touching the queue or the executed list; BreakLine
            // uses it.
            for (int i=0;i<operations.Length;i++)
                ExecuteOp(ref core,operations[i],textId);
        }

        /// <summary>
        /// Executes a given operation and returns its status.
        /// </summary>
        private bool ExecuteOp(ref Core core,PrintOp op,int textid)
        {
            /* Operations in last level of the tree, such as setting
            vspacing and hspacing should also be deferred. This can
            now be difficult since vspacing may convert to new lines... */

            /* A simulation of the indentation operation should be
            computed. For example when closing a brace context the
            indentation level should mustn't decrement too
            immediately. 

            we should be capable of deferring some operations, and
            executing else. We should point the ops that are new
            lines, and ops that define indent. When a new line is
            processed then we should restore ident to previous
            level. Examine if this is needed for tabs.
            */

            switch(op.Code)
            {
            case PrintOpCode.Space:
                core.Spaces((ushort)op.Value); break;
            case PrintOpCode.OptSpace:
                core.OptSpaces((ushort)op.Value); break;
            case PrintOpCode.Anchor:
                core.SetAnchor(); break;
            case PrintOpCode.NewLine:
                core.NewLine(op.Value); break;
            case PrintOpCode.OptNewLine:
                core.OptNewLine(op.Value); break;
            case PrintOpCode.IncIndent:
                core.Indent((ushort)op.Value); break;
            case PrintOpCode.DecIndent:
                core.Unindent((ushort)op.Value); break;
            // Indent and Unindent also refresh the line margin at once, while IncIndent and
            // DecIndent only change the level.
            case PrintOpCode.Indent:
                core.Indent((ushort)op.Value);
                core.UpdateLineMargin();
                break;
            case PrintOpCode.Unindent:
                core.Unindent((ushort)op.Value);
                core.UpdateLineMargin();
                break;
            case PrintOpCode.ResetMargin:
                core.ResetMargin(); break;
            // Saves, restores and margin sets return false and are not recorded, so replays never
            // repeat them.
            case PrintOpCode.SaveIndent:
                core.margin.Save(op.Tag); return false;
            case PrintOpCode.RestoreIndent:
                core.margin.Restore(); return false;
            case PrintOpCode.SetMargin:
                var marginOp=(SetMarginOp)op;
                core.SetMargin(marginOp.Margin,marginOp.MixedMargin,marginOp.Serial,marginOp.Tag); return false;
            case PrintOpCode.DelayedNewLine:
                core.DelayedNewLine(op.Value,textid); break;
            case PrintOpCode.DisableMaxLineLength:
                core.SetFlags(Flags.MaxLineLength,false); break;
            case PrintOpCode.EnableMaxLineLength:
                core.SetFlags(Flags.MaxLineLength,true); break;
            case PrintOpCode.DisableNewLines:
                core.SetFlags(Flags.NewLines,false); break;
            case PrintOpCode.EnableNewLines:
                core.SetFlags(Flags.NewLines,true); break;
            case PrintOpCode.RestoreFlags:
                core.RestoreFlags(); break;
            }
            return true;
        }

        private bool IsDelayedOp(PrintOp op)
        {
            switch (op.Code)
            {
            case PrintOpCode.NewLine:
            case PrintOpCode.OptNewLine:
            case PrintOpCode.DelayedNewLine:
            case PrintOpCode.ResetMargin:
                return true;
            }
            return false;
        }

        public bool IsEmpty => size==0;

        /// <summary>
        /// Gets an array of atoms in queue at eager execution time.
        /// </summary>
        public PrintOp[] GetExecutedOperations()
        {

            // Hands over the operations executed since the last call and clears the list; returns
            // null when there are none.
            if (executedOps.Count>0)
            {
                PrintOp[] ops=executedOps.ToArray();
                executedOps.Clear();
                /* Only printformatted atoms will receive this info. */
                return ops;
            }

            return null;
        }

        /// <summary>
        /// Grows the queue to fit count more operations, by at least four slots.
        /// </summary>
        private void Resize(int count)
        {
            int available=pendingOps.Length-size;
            if (count>available)
            {
                /* Minimum size of increment. */
                if (count<4)
                    count=4;
                Array.Resize(ref pendingOps,size+count);
            }
        }

        public void ReducePendingLines()
        {
            for (int i = 0; i < size; i++)
            {
                var op = pendingOps[i];
                if (op.Code==PrintOpCode.NewLine || op.Code==PrintOpCode.OptNewLine)
                {
                    if (op.Value==1)
                    {
                        Array.Copy(pendingOps,i+1,pendingOps,i,size-i-1);
                        size--;
                    }else
                        pendingOps[i]=new PrintOp(op.Code,op.Value-1);
                    break;
                }
            }
        }
    }
    /// <summary>
    /// Per-atom spacing state computed in EnterAtom and used in OnAtom.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct AtomData
    {
        public PrettyPrinterDelegate Delegate;
        /// <summary>
        /// Base margin in pretty printing context
        /// </summary>
        public HSpacing Margin;
        public HSpacing Hspacing;
        public ushort Vspacing;
        /// Used for checking if atom was copied to other lines.
        public ushort LineId;

        /// <summary>
        /// Indent shift from Processor.Execute applied around the atom's leading comments;
        /// MarginReset means a reset to level 0.
        /// </summary>
        public short IndentAdjust;
        public Flags Status;
        /// <summary>
        /// Stack index from UpdateModeHandler.Last used by SetActualIndent; int.MaxValue when no
        /// Pending entry was filled in.
        /// </summary>
        public int OwnerLevel;
        public bool HasCopiedLocation;
        public bool PrefersSourceSpacing;
        public bool ForcesFollowingNewLine;
    }

    /// <summary>
    /// Per-compound state kept in compStorage while the compound is open.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct CompoundData
    {
        public PrettyPrinterDelegate Delegate;
        public BaseCompoundTemplate Template;
        /// <summary>
        /// CommentOut records that StartCompound opened a comment-out; HasSeparatorPending records
        /// that the compound is a first sequence item whose comment stays open through the next
        /// separator.
        /// </summary>
        public bool CommentOut;
        public bool HasSeparatorPending;
    }
}
