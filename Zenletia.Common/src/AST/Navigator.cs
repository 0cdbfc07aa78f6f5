/*
 * Walks a tree of compounds, atoms, sequences and comments without recursion, keeping an explicit
 * stack of Entry values inside this struct. Each entry is a compound with a slot cursor, a
 * sequence with an element cursor, or an atom with a comment-state number. The walk loops peek the
 * top entry and resume it where its cursor left off, so a walk can stop and go on across calls.
 * The ForeachNLR and ForeachNRL methods reset the stack themselves and run a whole walk through
 * handler callbacks. The NextLRN, NextNLR and NextRLN methods continue from a stack that a Reset
 * overload set up, and return one match per call with its stack position, or -1 once the stack
 * empties.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Zenletia.Common.AST;

internal partial struct Navigator<TData> where TData : struct
{
    /// <summary>
    /// Comment-state numbers kept in an atom entry's index field. The switches step through them to
    /// walk the above, left, right and below comment sequences around the atom itself, in an order
    /// that depends on the walk's direction.
    /// </summary>
    private const int AboveComments = 0;
    private const int LeftComments = 1;
    private const int RightComments = 2;
    private const int BelowComments = 3;
    private const int ExitComments = 4;
    /// <summary>
    /// Start state for an atom without comments in the four-callback walks: the atom is reported
    /// and the walk goes straight on to ExitComments.
    /// </summary>
    private const int NoComments = 5;
    /// <summary>
    /// In this state a Next method returns the atom. SkipDescendants also writes it into an atom
    /// entry. The Foreach switches have no case for it, so there such an atom falls to default and
    /// pops at once.
    /// </summary>
    private const int ProcessAtom = 6;
    /// <summary>
    /// No switch has a case for FinishAtom. Storing it before the last comment sequence makes the
    /// atom pop through default once that sequence ends.
    /// </summary>
    private const int FinishAtom = 7;

    /// <summary>
    /// Lets the runtime choose the field order of Entry.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    public struct Entry
    {
        /// <summary>
        /// The compound, sequence or atom this entry walks; null marks a cleared slot of the stack
        /// array.
        /// </summary>
        internal object/*IAst|ISequence*/ node;
        /// <summary>
        /// Cursor: the current slot for a compound, the current element for a sequence, the comment
        /// state for an atom. Left-to-right walks start it at -1 and pre-increment; right-to-left
        /// walks start it at count and pre-decrement.
        /// </summary>
        internal int index;
        /// <summary>
        /// Number of slots or elements; SkipDescendants sets it to 0 so the loop over them ends at
        /// its next step.
        /// </summary>
        internal int count;
        /// <summary>
        /// Position of this entry in the stack array, written by Push, so a ref Entry can find its
        /// container and owner.
        /// </summary>
        internal int selfIndex;
        /// <summary>
        /// Stack index of the innermost compound at the moment this entry was pushed. Pop copies it
        /// back into the navigator's compIndex when a compound entry leaves.
        /// </summary>
        internal int compIndex;
        /// <summary>
        /// Either one of the two sentinels or, for an atom, its IAtomContent, which the walks cast
        /// back to reach the comment sequences.
        /// </summary>
        internal object extra;
        /// <summary>
        /// Caller payload per entry. Pop zeroes it only under ClearOnExit; Release zeroes it along
        /// with the rest of the entry.
        /// </summary>
        public TData Data;        

        /// <summary>
        /// True for cleared entries above top and for array slots never used.
        /// </summary>
        public bool IsNull => node == null;

        /// <summary>
        /// The kind of a stack entry is never stored in a field; it follows from which sentinel,
        /// if any, sits in extra. Identity comparison against the sentinels. A plain object in extra is always taken as
        /// atom content.
        /// </summary>
        internal EntryKind GetKind() => extra == Navigator.CompoundSentinel ? EntryKind.Compound :
            extra == Navigator.SequenceSentinel ? EntryKind.Sequence : EntryKind.Atom;

        /// <summary>
        /// For example, a compound with 3 slots starts at index -1 in a left-to-right walk, so the
        /// first pre-increment gives slot 0. Otherwise it starts at 3, so the first pre-decrement
        /// gives slot 2.
        /// </summary>
        internal void Init(Compound node, NavigatorOptions options)
        {
            this.node = node;
            this.extra = Navigator.CompoundSentinel;
            this.count = node.GetSlotCount();
            this.index = (options & NavigatorOptions.LeftRight) != 0 ? -1 : count;
        }

        /// <summary>
        /// Only marks the kind; the pushing method sets index and count for the chosen direction.
        /// </summary>
        internal void Init(ISequence seq)
        {
            node = seq;
            extra = Navigator.SequenceSentinel;
        }

        /// <summary>
        /// Leaves extra untouched; every caller stores the atom content into extra right after the
        /// push, and GetKind reads the entry as an atom either way.
        /// </summary>
        internal void Init(Atom atom)
        {
            node = atom;            
        }

        /// <summary>
        /// Drops both references so a popped entry holds no tree nodes; index, count and Data stay
        /// for the next push to overwrite or for ClearOnExit to zero.
        /// </summary>
        internal void Clear() => node = extra = null;
    }

    /// <summary>
    /// Grows on demand and is kept across resets; only entries 0..top are live.
    /// </summary>
    private Entry[] stack;
    /// <summary>
    /// Index of the top entry, -1 when empty; every walk loop runs while it is at least 0.
    /// </summary>
    private int top;
    /// <summary>
    /// Stack index of the innermost compound entry, -1 when there is none.
    /// </summary>
    private int compIndex;
    /// <summary>
    /// Holds the cleanup flags from Reset plus the transient SkipDescendants and ErrorAtom flags,
    /// which the walks set and clear as they go.
    /// </summary>
    private NavigatorOptions options;

    /// <summary>
    /// Prepares an iterator walk. The cleanup flags become the whole of options, and the root is
    /// pushed with the Atom and Error bits of searchFor cast straight into option bits, the same
    /// way the Next methods build their push options. The direction must suit the Next method used
    /// afterwards: LRN and NLR pre-increment, RLN pre-decrements.
    /// </summary>
    public void Reset(Compound root, bool leftRight, AstKind searchFor, NavigatorCleanup cleanup = NavigatorCleanup.None)
    {
        Reset();
        this.options = (NavigatorOptions)cleanup;
        this.Push(root, (leftRight ? NavigatorOptions.LeftRight : 0) |
            (NavigatorOptions)(searchFor & (AstKind.Atom | AstKind.Error)));
    }

    private void Reset()
    {
        // Release reads top to know how far to clear, so it runs before top is set to -1.
        this.Release();
        this.top = compIndex = -1;
    }

    /// <summary>
    /// Like the other Reset, but with no cleanup flags, and the root's EnterCompound callback runs
    /// during the push.
    /// </summary>
    public void Reset<TDelegate>(Compound root, bool leftRight, ref TDelegate handler, AstKind searchFor)
        where TDelegate: struct, INavigatorDelegate1<TData>
    {
        Reset();
        this.options = 0;
        this.Push(root, (leftRight ? NavigatorOptions.LeftRight : 0) |
            (NavigatorOptions)(searchFor & (AstKind.Atom | AstKind.Error)), ref handler);
    }

    /// <summary>
    /// Clears entries 0..top and keeps the array for reuse; with top at -1 nothing is cleared, and
    /// top itself is not changed.
    /// </summary>
    public void Release()
    {
        if (stack != null) 
            Array.Clear(stack, 0, top + 1);
    }

    public ref Entry GetContainerNode(ref Entry e, out bool hasParent)
        => ref GetContainerNode(e.selfIndex, out hasParent);

    /// <summary>
    /// Visits entries from the top down to the root, passing this navigator by ref with each one,
    /// and stops early once the handler returns true.
    /// </summary>
    public void TraverseStack<THandler>(ref THandler handler)
        where THandler : IWalkHandler<TData>
    {
        var i = top;

        while (i >= 0)
        {
            ref Entry e = ref stack[i];

            if (handler.Handle(ref this, ref e))
                return;

            i--;
        }
    }

    /// <summary>
    /// Acts on the current top entry, so it is called from a callback. For a compound or sequence,
    /// count 0 and index 0 end its loop at the next step in either direction: 0+1 is not below 0,
    /// and 0-1 drops below 0. An atom gets the ProcessAtom state. With an empty stack nothing
    /// happens.
    /// </summary>
    public void SkipDescendants()
    {
        if (top >= 0)
        {
            // The flag lets a walk loop see, after a callback returns, that a skip was asked for.
            this.options |= NavigatorOptions.SkipDescendants;
            ref var e = ref stack[top];
            e.count = 0;
            e.index = e.extra == Navigator.SequenceSentinel || e.extra == Navigator.CompoundSentinel ? 0 : ProcessAtom;
        }
    }

    #region Push/Pop

    /// <summary>
    /// Pushes a compound, makes it the innermost one, and calls EnterCompound before the error-text
    /// check. A SkipDescendants call in EnterCompound therefore zeroes count and blocks the error
    /// text too. The compound then walks no slots but still reaches its ExitCompound step.
    /// </summary>
    private ref Entry Push<TDelegate>(Compound node, NavigatorOptions options, scoped ref TDelegate @delegate)
        where TDelegate : struct, INavigatorDelegate1<TData>
    {
        ref var e = ref Push();
        // Set after Push() has saved the previous value in e.compIndex, so later pushes above this
        // entry record this compound instead.
        compIndex = e.selfIndex;
        e.Init(node, options);
        @delegate.EnterCompound(ref this, ref e);
        // May push the error-text sequence on top; the returned ref is then that sequence, not the
        // compound.
        return ref PushErrorSeq(ref e, node, options);
    }

    /// <summary>
    /// Same as the delegate overload without EnterCompound; the Next methods without a handler use
    /// it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private ref Entry Push(Compound node, NavigatorOptions options)
    {
        ref var e = ref Push();
        compIndex = e.selfIndex;
        e.Init(node, options);
        return ref PushErrorSeq(ref e, node, options);
    }

    /// <summary>
    /// The error text is pushed only for a compound with no slots, no pending skip, ErrorAtom asked
    /// in options and node.IsError. The ErrorAtom flag then set in this.options is what the walk
    /// loops test right after a compound push, to go to SequenceCase instead of ProcessNode. In
    /// every other case both transient flags are cleared, so a caller sees ErrorAtom only when a
    /// sequence was really pushed.
    /// </summary>
    private ref Entry PushErrorSeq(ref Entry e, Compound node, NavigatorOptions options)
    {
        if (e.count == 0 &&
            (this.options & NavigatorOptions.SkipDescendants) == 0 &&
            (options & NavigatorOptions.ErrorAtom) != 0 &&
            node.IsError)
        {
            var seq = node.GetErrorText();
            int index, count;
            // For 4 elements, left to right starts at -1 and pre-increments through 0..3; right to
            // left starts at 4 and pre-decrements through 3..0.
            if ((options & NavigatorOptions.LeftRight) != 0)
            {
                index = -1;
                count = seq.Count;
            }
            else
                index = count = seq.Count;
            this.options |= NavigatorOptions.ErrorAtom;
            return ref Push(seq, index, count);
        }
        else
        {
            this.options &= ~(NavigatorOptions.SkipDescendants | NavigatorOptions.ErrorAtom);
            return ref e;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void Pop()
    {
        // Post-decrement: e2 is the old top, and top now points at its container.
        ref var e2 = ref stack[top--];
        // Only a leaving compound restores compIndex, since pushing other kinds never changed it.
        if (e2.extra == Navigator.CompoundSentinel)
            compIndex = e2.compIndex;
        e2.Clear();
        // ClearOnExit comes from the Reset cleanup argument and is not touched by the transient
        // flag changes.
        if ((options & NavigatorOptions.ClearOnExit) != 0)
            e2.Data = default;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private ref Entry Peek() => ref stack[top];

    /// <summary>
    /// The stack doubles when full. A new entry records the current compound, which Pop restores.
    /// </summary>
    private ref Entry Push()
    {
        // First use allocates 16 entries and a full array doubles, so pushing the 17th entry grows
        // it from 16 to 32. After a resize, a ref Entry taken earlier still points into the old
        // array.
        if (stack == null)
            stack = new Entry[16];
        else if (top + 1 == stack.Length)
            Array.Resize(ref stack, stack.Length * 2);
        // selfIndex and the saved compIndex are written here for every kind; Init fills in the
        // rest.
        ref var e = ref stack[++top];
        e.selfIndex = top;
        e.compIndex = compIndex;
        return ref e;
    }

    private ref Entry Push(ISequence seq, int index, int count)
    {
        ref var e = ref Push();
        e.Init(seq);
        // The caller chooses index and count for the direction, as in the error-text case.
        e.index = index;
        e.count = count;
        return ref e;
    }

    /// <summary>
    /// state is the comment state the atom starts in.
    /// </summary>
    private ref Entry Push(Atom atom, int state)
    {
        ref var e = ref Push();
        e.Init(atom);
        e.index = state;
        return ref e;
    }

    /// <summary>
    /// The entry right below selfIndex, that is the one holding it; the root has none and gets
    /// itself back.
    /// </summary>
    public ref Entry GetContainerNode(int selfIndex, out bool hasParent)
    {
        // For example, selfIndex 3 yields entry 2, while selfIndex 0 yields entry 0 with hasParent
        // false.
        hasParent = selfIndex > 0;
        return ref stack[hasParent ? selfIndex - 1 : selfIndex];
    }

    public ref Entry GetContainer(ref Entry e, out bool ownerIsSequence) => ref GetContainer(e.selfIndex, out ownerIsSequence);

    /// <summary>
    /// The entry holding the node at stackIndex, which may be top + 1 for a node reported without
    /// being pushed.
    /// </summary>
    public ref Entry GetContainer(int stackIndex, out bool ownerIsSequence)
    {
        // For an index of top + 1 this gives the top entry, which holds a node reported without
        // its own entry.
        ref var cont = ref GetContainerNode(stackIndex, out var hasParent);
        // The root's own entry never counts as a sequence owner, since hasParent is false for it.
        ownerIsSequence = hasParent && cont.GetKind() == EntryKind.Sequence;
        return ref cont;
    }

    public ref Entry GetOwner(ref Entry e, out bool hasParent) => ref GetOwner(e.selfIndex, out hasParent);

    /// <summary>
    /// The nearest compound below stackIndex; without one, the bottom entry comes back and
    /// hasParent is false.
    /// </summary>
    public ref Entry GetOwner(int stackIndex, out bool hasParent)
    {
        // The start is capped at top + 1, so a larger index scans from top. For example, with a
        // compound, a sequence and an atom at 0..2 and stackIndex 3, the scan checks 2 and 1, then
        // returns 0.
        for (var i = Math.Min(stackIndex, top + 1) - 1; i >= 0; i--)
            if (stack[i].GetKind() == EntryKind.Compound)
            {
                hasParent = true;
                return ref stack[i];
            }
        // Reached only when no compound lies below stackIndex, such as for stackIndex 0, so the
        // entry returned here is meaningful only together with hasParent.
        hasParent = false;
        return ref stack[0];
    }

    /// <summary>
    /// isTop tells whether the entry is the top of the stack.
    /// </summary>
    public ref Entry Get(int stackIndex, out bool isTop)
    {
        // stackIndex is not checked against top; entries above it are cleared ones.
        isTop = stackIndex == top;
        return ref stack[stackIndex];
    }

    #endregion

    #region Foreach

    /// <summary>
    /// Pre-order, left-to-right walk of the whole tree with error text always included:
    /// EnterCompound on each push, OnAtom and OnComment for leaves, and ExitCompound when the slots
    /// run out. A leaf without its own entry is reported with top + 1, the index it would take. An
    /// atom with comments is pushed and reported with top, so its comment sequences can be walked
    /// around it. Labels stand in for recursion: each child push points e at the new top and jumps
    /// to the code for its kind.
    /// </summary>
    public void ForeachNLR<TDelegate>(Compound root, ref TDelegate handler)
        where TDelegate : struct, INavigatorDelegate3<TData>
    {
        // The root is pushed here with its EnterCompound, so it is entered before the loop starts.
        Reset(root, true, ref handler, AstKind.Atom | AstKind.Compound | AstKind.Error);

        IAst node;
        ISequence seq = null;
        Atom atom = null;
        IAtomContent ac = null;
        Compound compNode = null;
        int end = 0;
        AstKind kind;
        Slot slt = default;
        // Every compound in this walk is pushed left to right with error text asked for.
        const NavigatorOptions o = NavigatorOptions.LeftRight | NavigatorOptions.ErrorAtom;
        
        while (top >= 0)
        {
            ref Entry e = ref Peek();

            // Dispatch on the top entry's kind to resume it: compound slots, atom comment state,
            // or sequence elements.
            if (e.extra == Navigator.CompoundSentinel)
            {
                compNode = Unsafe.As<Compound>(e.node);
                goto ProcessNode;
            }

            if (e.extra != Navigator.SequenceSentinel)
            {
                atom = Unsafe.As<Atom>(e.node);
                ac = Unsafe.As<IAtomContent>(e.extra);
                goto SwitchComments;
            }

        // end caches the count of the entry being walked and is reloaded by each entry label,
        // since e changes kind as the walk descends.
        SequenceCase:
            end = e.count;
            seq = Unsafe.As<ISequence>(e.node);
            goto SequenceContinue;

        SequenceBegin:
            node = seq[e.index];
            kind = node.Kind;
            // A compound child is walked at once; when its error text was pushed, that sequence is
            // walked first.
            if ((kind & AstKind.Compound) != 0)
            {
                var cNode = Unsafe.As<Compound>(node);
                compNode = cNode;
                e = ref Push(cNode, o, ref handler);
                if ((options & NavigatorOptions.ErrorAtom) != 0) goto SequenceCase;
                goto ProcessNode;
            }
            if ((kind & AstKind.Atom) != 0)
            {
                atom = Unsafe.As<Atom>(node);
                // Only atoms with comments get an entry; a plain atom is reported in place and the
                // sequence moves on.
                if (atom.HasComments)
                {
                    e = ref Push(atom, AboveComments);
                    ref var ae = ref e;
                    ac = atom.GetContent();
                    ae.extra = ac;
                    goto SwitchComments;
                }
                handler.OnAtom(ref this, atom, top + 1);
            }
            else
                handler.OnComment(ref this, Unsafe.As<IComment>(node), top + 1);                    
            // A skip asked in OnAtom or OnComment has nothing left to skip for a leaf with no
            // entry, so the flag is dropped.
            options &= ~NavigatorOptions.SkipDescendants;

        SequenceContinue:
            if (++e.index < end) goto SequenceBegin;
            Pop();
            continue;

        SwitchComments:
            switch (e.index)
            {
                case AboveComments:
                    if ((seq = ac.GetAbove()) != null)
                    {
                        e.index = LeftComments;
                        goto ProcessSequence;
                    }
                    goto case LeftComments;
                case LeftComments:
                    if ((seq = ac.GetLeft()) != null)
                    {
                        e.index = RightComments;
                        goto ProcessSequence;
                    }
                    goto case RightComments;
                case RightComments:
                    // Reported with top, which is the atom's own entry.
                    handler.OnAtom(ref this, atom, top);
                    // A skip asked in OnAtom drops the right and below comments.
                    if ((options & NavigatorOptions.SkipDescendants) != 0)
                        goto default;
                    if ((seq = ac.GetRight()) != null)
                    {
                        e.index = BelowComments;
                        goto ProcessSequence;
                    }
                    goto case BelowComments;
                case BelowComments:
                    if ((seq = ac.GetBelow()) != null)
                    {
                        e.index = FinishAtom;
                        goto ProcessSequence;
                    }
                    goto default;
                default:
                    options &= ~NavigatorOptions.SkipDescendants;
                    Pop();
                    continue;
            }

        // Comment sequences start at -1 so the first pre-increment gives element 0. e now points
        // at the sequence; the atom entry below keeps its stored state.
        ProcessSequence:
            end = seq.Count;
            e = ref Push(seq, -1, end);
            goto SequenceContinue;

        ProcessNode:
            end = e.count;
            goto SlotContinue;

        SlotBegin:
            var l = compNode.GetSlot(e.index, ref slt);
            if ((node = slt.Node) != null)
            {
                // With bit 0x80 of the slot kind set, slt.Nodes is pushed at index 0 with count l,
                // and slt.Node is handled here as element 0. Once that node is done, resuming the
                // sequence pre-increments to element 1. For l = 3: slt.Node now, then elements 1
                // and 2.
                if (((byte)slt.Kind & 0x80) != 0)
                    Push(slt.Nodes, 0, l);

                // A compound pushed above such a sequence runs to its end before the sequence
                // resumes.
                if ((node.Kind & AstKind.Compound) != 0)
                {
                    var node2 = Unsafe.As<Compound>(node);
                    compNode = node2;
                    e = ref Push(node2, o, ref handler);

                    if ((options & NavigatorOptions.ErrorAtom) != 0) goto SequenceCase;
                    goto ProcessNode;
                }

                atom = Unsafe.As<Atom>(node);
                if (atom.HasComments)
                {
                    e = ref Push(atom, AboveComments);
                    ref var ae = ref e;
                    ac = atom.GetContent();
                    ae.extra = ac;
                    goto SwitchComments;
                }
                handler.OnAtom(ref this, atom, top + 1);
                options &= ~NavigatorOptions.SkipDescendants;
                // With l > 1, the rest of the slot is walked by resuming the top entry as a
                // sequence.
                if (l > 1)
                {
                    e = ref Peek();
                    goto SequenceCase;
                }
                // With l of 1 or less, a sequence pushed for this slot has nothing after element
                // 0, so it pops at once.
                if (((byte)slt.Kind & 0x80) != 0)
                    Pop();
            }

        SlotContinue:
            if (++e.index < end) goto SlotBegin;

            handler.ExitCompound(ref this, ref e);
            options &= ~NavigatorOptions.SkipDescendants;
            Pop();
        }
    }

    /// <summary>
    /// Pre-order, left-to-right walk with the full callback set. EnterSlot runs for every slot,
    /// even empty ones. EnterSequence and ExitSequence wrap each walked sequence. EnterAtom and
    /// ExitAtom wrap every atom; each atom is pushed, starting at NoComments when it has no
    /// comments. traverseErrors decides whether empty error compounds have their error text walked.
    /// </summary>
    public void ForeachNLR<TDelegate>(Compound root, ref TDelegate handler, bool traverseErrors)
        where TDelegate : struct, INavigatorDelegate4<TData>
    {
        Reset(root, true, ref handler, AstKind.Atom | AstKind.Compound | 
            (traverseErrors ? AstKind.Error : 0));

        IAst node;
        ISequence seq = null;
        Atom atom = null;
        IAtomContent ac = null;
        Compound compNode = null;
        int end = 0;
        AstKind kind;
        Slot slt = default;
        // Compounds are pushed left to right; error text is asked for only with traverseErrors.
        var o = NavigatorOptions.LeftRight |
            (traverseErrors ? NavigatorOptions.ErrorAtom : 0);

        while (top >= 0)
        {
            ref Entry e = ref Peek();

            if (e.extra == Navigator.CompoundSentinel)
            {
                compNode = Unsafe.As<Compound>(e.node);
                goto ProcessNode;
            }

            if (e.extra != Navigator.SequenceSentinel)
            {
                atom = Unsafe.As<Atom>(e.node);
                ac = Unsafe.As<IAtomContent>(e.extra);
                goto SwitchComments;
            }

        SequenceCase:
            end = e.count;
            seq = Unsafe.As<ISequence>(e.node);
            goto SequenceContinue;

        SequenceBegin:
            node = seq[e.index];
            kind = node.Kind;
            if ((kind & AstKind.Compound) != 0)
            {
                var cNode = Unsafe.As<Compound>(node);
                compNode = cNode;
                e = ref Push(cNode, o, ref handler);

                if ((options & NavigatorOptions.SkipDescendants) != 0)
                {
                    options &= ~NavigatorOptions.SkipDescendants;
                    if ((options & NavigatorOptions.ErrorAtom) != 0)
                        Pop();
                    Pop();
                    e = ref Peek();
                    goto SequenceContinue;
                }

                // Error text counts as a sequence here, so it gets EnterSequence. A skip there
                // pops both it and its compound and moves on in the parent sequence, with no
                // ExitCompound for that compound.
                if ((options & NavigatorOptions.ErrorAtom) != 0)
                {
                    handler.EnterSequence(ref this, ref e);

                    if ((options & NavigatorOptions.SkipDescendants) != 0)
                    {
                        options &= ~NavigatorOptions.SkipDescendants;
                        Pop();
                        Pop();
                        e = ref Peek();
                        goto SequenceContinue;
                    }
                    goto SequenceCase;
                }
                goto ProcessNode;
            }

            if ((kind & AstKind.Atom) != 0)
            {
                atom = Unsafe.As<Atom>(node);
                goto ProcessAtom;
            }
            // Comments stay leaves without an entry and are reported at top + 1.
            handler.OnComment(ref this, Unsafe.As<IComment>(node), top + 1);
            options &= ~NavigatorOptions.SkipDescendants;

        SequenceContinue:
            if (++e.index < end) goto SequenceBegin;
            // ExitSequence runs while the sequence is still on top; the pop follows.
            handler.ExitSequence(ref this, ref e);
            options &= ~NavigatorOptions.SkipDescendants;
            Pop();
            continue;

        ProcessAtom:
            {
                // Every atom gets an entry here so EnterAtom and ExitAtom can pair up; an atom
                // without comments starts at NoComments and passes over every comment state.
                e = ref Push(atom, atom.HasComments ? AboveComments : NoComments);
                ref var ae = ref e;
                ac = atom.GetContent();
                ae.extra = ac;
                // If EnterAtom calls SkipDescendants, the state becomes ProcessAtom. No case
                // matches it, so the atom pops with neither OnAtom nor ExitAtom.
                handler.EnterAtom(ref this, ref e);
                goto SwitchComments;
            }

        SwitchComments:
            switch (e.index)
            {
                case AboveComments:
                    if ((seq = ac.GetAbove()) != null)
                    {
                        e.index = LeftComments;
                        goto ProcessSequence;
                    }
                    goto case LeftComments;
                case LeftComments:
                    if ((seq = ac.GetLeft()) != null)
                    {
                        e.index = RightComments;
                        goto ProcessSequence;
                    }
                    goto case RightComments;
                case RightComments:
                    handler.OnAtom(ref this, atom, top);
                    // A skip asked in OnAtom goes straight to default, bypassing the right and
                    // below comments and ExitAtom.
                    if ((options & NavigatorOptions.SkipDescendants) != 0)
                        goto default;
                    if ((seq = ac.GetRight()) != null)
                    {
                        e.index = BelowComments;
                        goto ProcessSequence;
                    }
                    goto case BelowComments;
                case BelowComments:
                    if ((seq = ac.GetBelow()) != null)
                    {
                        // ExitComments is the last state in this walk. It is reached after the
                        // below comments, or directly when there are none.
                        e.index = ExitComments;
                        goto ProcessSequence;
                    }
                    goto case ExitComments;
                case ExitComments:
                    handler.ExitAtom(ref this, ref e);
                    goto default;
                case NoComments:
                    handler.OnAtom(ref this, atom, top);
                    if ((options & NavigatorOptions.SkipDescendants) != 0)
                        goto default;
                    goto case ExitComments;
                default:
                    options &= ~NavigatorOptions.SkipDescendants;
                    Pop();
                    continue;
            }

        ProcessSequence:
            end = seq.Count;
            e = ref Push(seq, -1, end);
            // A skip asked in EnterSequence pops the sequence unwalked, and the loop resumes the
            // atom at its stored state.
            handler.EnterSequence(ref this, ref e);

            if ((options & NavigatorOptions.SkipDescendants) != 0)
            {
                options &= ~NavigatorOptions.SkipDescendants;
                Pop();
                continue;
            }
            goto SequenceContinue;

        ProcessNode:
            end = e.count;
            goto SlotContinue;

        SlotBegin:
            var l = compNode.GetSlot(e.index, ref slt);
            // EnterSlot gets top + 1 as the slot's would-be index, and runs before the null check,
            // so empty slots are reported too.
            handler.EnterSlot(ref this, ref e, ref slt, top + 1);
            if ((node = slt.Node) != null)
            {
                // Same layout as the three-callback walk: slt.Nodes starts at index 0 and slt.Node
                // is handled here as element 0, so resuming the sequence goes on at element 1.
                if (((byte)slt.Kind & 0x80) != 0)
                {
                    seq = slt.Nodes;
                    e = ref Push(seq, 0, l);
                    handler.EnterSequence(ref this, ref e);
                    // A skip here goes to SequenceCase. The sequence's count is now 0, so the
                    // pre-increment ends it at once through ExitSequence, and slt.Node is not
                    // visited.
                    if ((options & NavigatorOptions.SkipDescendants) != 0)
                    {
                        options &= ~NavigatorOptions.SkipDescendants;
                        goto SequenceCase;
                    }
                }

                if ((node.Kind & AstKind.Compound) != 0)
                {
                    var node2 = Unsafe.As<Compound>(node);
                    compNode = node2;
                    e = ref Push(node2, o, ref handler);

                    if ((options & NavigatorOptions.SkipDescendants) != 0)
                    {
                        options &= ~NavigatorOptions.SkipDescendants;
                        if ((options & NavigatorOptions.ErrorAtom) != 0)
                            Pop();
                        Pop(); // pop compound
                        e = ref Peek();
                        goto SlotContinue;
                    }

                    // Error text of an empty error compound gets EnterSequence like any other
                    // sequence; a skip there pops the sequence and the compound and goes on to the
                    // next slot step.
                    if ((options & NavigatorOptions.ErrorAtom) != 0)
                    {
                        handler.EnterSequence(ref this, ref e);
                        if ((options & NavigatorOptions.SkipDescendants) != 0)
                        {
                            options &= ~NavigatorOptions.SkipDescendants;
                            Pop();
                            Pop();
                            e = ref Peek();
                            goto SlotContinue;
                        }
                        goto SequenceCase;
                    }

                    goto ProcessNode;
                }
                // An atom from a slot sequence pops back onto that sequence, which sits right
                // below it.
                atom = Unsafe.As<Atom>(node);
                goto ProcessAtom;
            }

        SlotContinue:
            if (++e.index < end) goto SlotBegin;

            // ExitCompound follows the last slot; slots themselves get no exit call.
            handler.ExitCompound(ref this, ref e);
            options &= ~NavigatorOptions.SkipDescendants;
            Pop();
        }
    }

    /// <summary>
    /// Mirror of the four-callback ForeachNLR. Each compound is still entered before its children,
    /// but slots and sequence elements run from last to first. An atom's comments come in the order
    /// below, right, the atom, left, above. Compounds are pushed without LeftRight, so every cursor
    /// starts at its count and pre-decrements, and error text is set up the same way.
    /// </summary>
    public void ForeachNRL<TDelegate>(Compound root, ref TDelegate handler, bool traverseErrors)
        where TDelegate : struct, INavigatorDelegate4<TData>
    {
        // The root is pushed right to left, with its EnterCompound run before the loop.
        Reset(root, false, ref handler, AstKind.Atom | AstKind.Compound |
            (traverseErrors ? AstKind.Error : 0));

        IAst node;
        ISequence seq = null;
        Atom atom = null;
        IAtomContent ac = null;
        Compound compNode = null;
        AstKind kind;
        Slot slt = default;
        // Without the LeftRight bit, Init starts each compound's cursor at its slot count.
        var o = (traverseErrors ? NavigatorOptions.ErrorAtom : 0);

        while (top >= 0)
        {
            int end;
            ref Entry e = ref Peek();

            if (e.extra == Navigator.CompoundSentinel)
            {
                compNode = Unsafe.As<Compound>(e.node);
                goto ProcessNode;
            }

            if (e.extra != Navigator.SequenceSentinel)
            {
                atom = Unsafe.As<Atom>(e.node);
                ac = Unsafe.As<IAtomContent>(e.extra);
                goto SwitchComments;
            }

        SequenceCase:
            seq = Unsafe.As<ISequence>(e.node);
            goto SequenceContinue;

        SequenceBegin:
            node = seq[e.index];
            kind = node.Kind;
            if ((kind & AstKind.Compound) != 0)
            {
                var node2 = Unsafe.As<Compound>(node);
                compNode = node2;
                e = ref Push(node2, o, ref handler);

                if ((options & NavigatorOptions.SkipDescendants) != 0)
                {
                    options &= ~NavigatorOptions.SkipDescendants;
                    if ((options & NavigatorOptions.ErrorAtom) != 0)
                        Pop();
                    Pop();
                    e = ref Peek();
                    goto SequenceContinue;
                }

                if ((options & NavigatorOptions.ErrorAtom) != 0)
                {
                    handler.EnterSequence(ref this, ref e);

                    if ((options & NavigatorOptions.SkipDescendants) != 0)
                    {
                        options &= ~NavigatorOptions.SkipDescendants;
                        Pop();
                        Pop();
                        e = ref Peek();
                        goto SequenceContinue;
                    }
                    goto SequenceCase;
                }
                goto ProcessNode;
            }

            if ((kind & AstKind.Atom) != 0)
            {
                atom = Unsafe.As<Atom>(node);
                goto ProcessAtom;
            }
            handler.OnComment(ref this, Unsafe.As<IComment>(node), top + 1);
            options &= ~NavigatorOptions.SkipDescendants;
                
        SequenceContinue:
            if (--e.index >= 0) goto SequenceBegin;
            handler.ExitSequence(ref this, ref e);
            options &= ~NavigatorOptions.SkipDescendants;
            Pop();
            continue;

        ProcessAtom:
            {
                // Backward walks enter an atom at BelowComments. Each case stores the next state
                // before walking a comment sequence: below, right, the atom, left, above, then
                // ExitComments.
                e = ref Push(atom, atom.HasComments ? BelowComments : NoComments);
                ref var ae = ref e;
                ac = atom.GetContent();
                ae.extra = ac;
                handler.EnterAtom(ref this, ref e);
                goto SwitchComments;
            }

        SwitchComments:
            switch (e.index)
            {
                case AboveComments:
                    if ((seq = ac.GetAbove()) != null)
                    {
                        e.index = ExitComments;
                        goto ProcessSequence;
                    }
                    goto case ExitComments;
                case LeftComments:
                    // The atom is reported between its right and left comments, the reverse of the
                    // left-to-right order.
                    handler.OnAtom(ref this, atom, top);
                    if ((options & NavigatorOptions.SkipDescendants) != 0)
                        goto default;
                    if ((seq = ac.GetLeft()) != null)
                    {
                        e.index = AboveComments;
                        goto ProcessSequence;
                    }
                    goto case AboveComments;
                case RightComments:
                    if ((seq = ac.GetRight()) != null)
                    {
                        e.index = LeftComments;
                        goto ProcessSequence;
                    }
                    goto case LeftComments;
                case BelowComments:
                    if ((seq = ac.GetBelow()) != null)
                    {
                        e.index = RightComments;
                        goto ProcessSequence;
                    }
                    goto case RightComments;
                case ExitComments:
                    handler.ExitAtom(ref this, ref e);
                    goto default;
                case NoComments:
                    handler.OnAtom(ref this, atom, top);
                    if ((options & NavigatorOptions.SkipDescendants) != 0)
                        goto default;
                    goto case ExitComments;
                default:
                    options &= ~NavigatorOptions.SkipDescendants;
                    Pop();
                    continue;
            }

        ProcessSequence:
            end = seq.Count;
            // Index equals count, so the first pre-decrement gives the last element.
            e = ref Push(seq, end, end);
            handler.EnterSequence(ref this, ref e);

            if ((options & NavigatorOptions.SkipDescendants) != 0)
            {
                options &= ~NavigatorOptions.SkipDescendants;
                Pop();
                continue;
            }
            goto SequenceContinue;

        ProcessNode:
            goto SlotContinue;

        SlotBegin:
            var l = compNode.GetSlot(e.index, ref slt);
            handler.EnterSlot(ref this, ref e, ref slt, top + 1);

            // Three cases by l. One node is handled directly, with a one-element sequence entry
            // first when bit 0x80 is set. Several nodes are walked from the end as a whole
            // sequence. Below 1, a null node is passed over and any other node is taken as an
            // atom.
            if (l == 1)
            {
                if (((byte)slt.Kind & 0x80) != 0)
                {
                    seq = slt.Nodes;
                    // Index 0 with count 1: after slt.Node, the pre-decrement gives -1 and the
                    // sequence ends through ExitSequence.
                    e = ref Push(seq, 0, 1);
                    handler.EnterSequence(ref this, ref e);
                    if ((options & NavigatorOptions.SkipDescendants) != 0)
                    {
                        options &= ~NavigatorOptions.SkipDescendants;
                        Pop();
                        e = ref Peek();
                        goto SlotContinue;
                    }
                }

                node = slt.Node;
                if ((node.Kind & AstKind.Compound) != 0)
                {
                    var node2 = Unsafe.As<Compound>(node);
                    compNode = node2;
                    e = ref Push(node2, o, ref handler);

                    if ((options & NavigatorOptions.SkipDescendants) != 0)
                    {
                        options &= ~NavigatorOptions.SkipDescendants;
                        Pop();
                        Pop();
                        e = ref Peek();
                        goto SlotContinue;
                    }

                    if ((options & NavigatorOptions.ErrorAtom) != 0)
                    {
                        handler.EnterSequence(ref this, ref e);
                        if ((options & NavigatorOptions.SkipDescendants) != 0)
                        {
                            options &= ~NavigatorOptions.SkipDescendants;
                            Pop();
                            Pop();
                            e = ref Peek();
                            goto SlotContinue;
                        }
                        goto SequenceCase;
                    }
                    goto ProcessNode;
                }
            }
            else if (l > 1)
            {
                seq = slt.Nodes;
                // Here slt.Node is not handled on its own; the sequence from l down covers every
                // node of the slot. For l = 3 the elements run 2, 1, 0.
                e = ref Push(seq, l, l);
                handler.EnterSequence(ref this, ref e);
                if ((options & NavigatorOptions.SkipDescendants) != 0)
                {
                    options &= ~NavigatorOptions.SkipDescendants;
                    Pop();
                    e = ref Peek();
                    goto SlotContinue;
                }
                goto SequenceContinue;
            }
            else if ((node = slt.Node) == null)
                goto SlotContinue;

            // Reached for a single non-compound node and for a non-null node in the case below 1.
            atom = Unsafe.As<Atom>(node);
            goto ProcessAtom;

        SlotContinue:
            if (--e.index >= 0) goto SlotBegin;

            handler.ExitCompound(ref this, ref e);
            options &= ~NavigatorOptions.SkipDescendants;
            Pop();
        }
    }

    #endregion

    #region NextLRN, NextNLR, NextRLN

    /// <summary>
    /// Returns the next node matching searchFor in a post-order, left-to-right walk, or -1 with
    /// current null once the stack empties. The index returned is the node's stack position, or top
    /// + 1 for a leaf without an entry. A compound matches only as it pops after all its slots, so
    /// the root is never returned: popping it leaves top at -1. The cursor runs in the local index
    /// and is written back to the entry before any push or return, which lets the next call resume.
    /// </summary>
    public int NextLRN(out IAst current, AstKind searchFor)
    {
        IAst node;
        ISequence seq = null;
        Atom atom = default;
        IAtomContent ac = null;
        Compound compNode = null;
        int index = 0, end = 0;
        AstKind kind;
        Slot slt = default;
        // Error only goes into the push options to enable error text; it is removed from the kinds
        // to match, so the Error bit matches no node by itself.
        var o = NavigatorOptions.LeftRight |
            (NavigatorOptions)(searchFor & (AstKind.Atom | AstKind.Error));
        searchFor &= ~AstKind.Error;

        while (top >= 0)
        {
            ref Entry e = ref Peek();

            if (e.extra == Navigator.CompoundSentinel)
            {
                compNode = Unsafe.As<Compound>(e.node);
                goto ProcessNode;
            }
            
            if (e.extra != Navigator.SequenceSentinel)
            {
                atom = Unsafe.As<Atom>(e.node);
                ac = Unsafe.As<IAtomContent>(e.extra);
                goto SwitchComments;
            }

        // Reloads the cursor from the entry, both when a sequence is first entered and when a
        // later call resumes it.
        SequenceCase:
            index = e.index;
            end = e.count;
            seq = Unsafe.As<ISequence>(e.node);
            goto SequenceContinue;

        SequenceBegin:
            node = seq[index];
            kind = node.Kind;
            if ((kind & AstKind.Compound) != 0)
            {
                // Saved before the push so this sequence resumes after the compound.
                e.index = index;
                var cNode = Unsafe.As<Compound>(node);
                compNode = cNode; 
                e = ref Push(cNode, o);
                if ((options & NavigatorOptions.ErrorAtom) != 0) goto SequenceCase;
                goto ProcessNode;
            }
            // When comments are searched, an atom that has them is pushed so its comment sequences
            // are searched too; otherwise the atom is tested as a plain leaf.
            if ((kind & AstKind.Atom) != 0 && (searchFor & AstKind.Comment) != 0)
            {
                atom = Unsafe.As<Atom>(node);
                if (atom.HasComments)
                {
                    e.index = index;
                    e = ref Push(atom, AboveComments);
                    ref var ae = ref e;
                    ac = atom.GetContent();
                    ae.extra = ac;
                    goto SwitchComments;
                }
            }
            // A match inside a sequence returns top + 1, since the node has no entry; the cursor
            // saved first makes the next call continue after it.
            if ((kind & searchFor) != 0)
            {
                e.index = index;
                current = node;
                return top + 1;
            }

        SequenceContinue:
            if (++index < end) goto SequenceBegin;
            Pop();
            continue;

        SwitchComments:
            switch (e.index)
            {
                case AboveComments:
                    if ((seq = ac.GetAbove()) != null)
                    {
                        e.index = LeftComments;
                        goto ProcessSequence;
                    }
                    goto case LeftComments;
                case LeftComments:
                    if ((seq = ac.GetLeft()) != null)
                    {
                        e.index = ProcessAtom;
                        goto ProcessSequence;
                    }
                    goto case ProcessAtom;
                // When atoms are searched, the atom is returned with its own index, and
                // RightComments is stored so the next call goes on with its right comments.
                case ProcessAtom:
                    if ((searchFor & AstKind.Atom) != 0)
                    {
                        e.index = RightComments;
                        current = atom;
                        return e.selfIndex;
                    }
                    goto case RightComments;
                case RightComments:
                    if ((seq = ac.GetRight()) != null)
                    {
                        e.index = BelowComments;
                        goto ProcessSequence;
                    }
                    goto case BelowComments;
                case BelowComments:
                    if ((seq = ac.GetBelow()) != null)
                    {
                        e.index = FinishAtom;
                        goto ProcessSequence;
                    }
                    goto default;
                default:
                    Pop();
                    continue;
            }

        ProcessSequence:
            index = -1;
            end = seq.Count;
            e = ref Push(seq, index, end);
            goto SequenceContinue;

        ProcessNode:
            index = e.index;
            end = e.count;
            goto SlotContinue;

        SlotBegin:
            var l = compNode.GetSlot(index, ref slt);
            // An empty slot is passed over.
            if ((node = slt.Node) != null)
            {
                kind = node.Kind;
                if ((kind & AstKind.Compound) != 0)
                {
                    e.index = index;
                    // With more than one node in the slot, its sequence goes below the child
                    // compound at index 0, so once the compound pops the remaining nodes resume
                    // from element 1.
                    if (l > 1)
                        Push(slt.Nodes, 0, l);
                    var node2 = Unsafe.As<Compound>(node);
                    compNode = node2;
                    e = ref Push(node2, o);
                    if ((options & NavigatorOptions.ErrorAtom) != 0) goto SequenceCase;
                    goto ProcessNode;
                }

                if ((kind & AstKind.Atom) != 0 && (searchFor & AstKind.Comment) != 0)
                {
                    atom = Unsafe.As<Atom>(node);
                    if (atom.HasComments)
                    {
                        e.index = index;
                        e = ref Push(atom, AboveComments);
                        ref var ae = ref e;
                        ac = atom.GetContent();
                        ae.extra = ac;
                        goto SwitchComments;
                    }
                }

                // A matching leaf in a slot with several nodes first pushes the sequence at 0. The
                // returned top + 1 is then just above that sequence, and the next call goes on
                // with element 1.
                if ((kind & searchFor) != 0)
                {
                    e.index = index;
                    if (l > 1)
                        Push(slt.Nodes, 0, l);
                    current = node;
                    return top + 1;
                }

                // A non-matching first node with more nodes after it: the sequence starts at -1,
                // so element 0 is looked at once more in the sequence loop, with the same outcome,
                // before the loop moves on.
                if (l > 1)
                {
                    e.index = index;
                    seq = slt.Nodes;
                    index = -1;
                    end = l;
                    e = ref Push(seq, -1, l);
                    goto SequenceContinue;
                }
            }

        SlotContinue:
            if (++index < end) goto SlotBegin;

            Pop();
            // Post-order report: compNode is still the compound just popped, returned with its
            // former index top + 1.
            if (top >= 0 && (compNode.Kind & searchFor) != 0)
            {
                current = compNode;
                return top + 1;
            }
        }

        current = null;
        return -1;
    }

    /// <summary>
    /// Same search as NextLRN, with EnterCompound run as each compound is pushed and ExitCompound
    /// run before it pops. A matching compound is returned only after its ExitCompound.
    /// </summary>
    public int NextLRN<TDelegate>(ref TDelegate handler, out IAst current, AstKind searchFor)
        where TDelegate : struct, INavigatorDelegate1<TData>
    {
        IAst node;
        ISequence seq = null;
        Atom atom = default;
        IAtomContent ac = null;
        Compound compNode = null;
        int index = 0, end = 0;
        AstKind kind;
        Slot slt = default;
        var o = NavigatorOptions.LeftRight |
            (NavigatorOptions)(searchFor & (AstKind.Atom | AstKind.Error));
        searchFor &= ~AstKind.Error;

        while (top >= 0)
        {
            ref Entry e = ref Peek();

            if (e.extra == Navigator.CompoundSentinel)
            {
                compNode = Unsafe.As<Compound>(e.node);
                goto ProcessNode;
            }
            
            if (e.extra != Navigator.SequenceSentinel)
            {
                atom = Unsafe.As<Atom>(e.node);
                ac = Unsafe.As<IAtomContent>(e.extra);
                goto SwitchComments;
            }

        SequenceCase:
            index = e.index;
            end = e.count;
            seq = Unsafe.As<ISequence>(e.node);
            goto SequenceContinue;

        SequenceBegin:
            node = seq[index];
            kind = node.Kind;
            if ((kind & AstKind.Compound) != 0)
            {
                e.index = index;
                var cNode = Unsafe.As<Compound>(node);
                compNode = cNode; 
                e = ref Push(cNode, o, ref handler);
                if ((options & NavigatorOptions.ErrorAtom) != 0) goto SequenceCase;
                goto ProcessNode;
            }
            if ((kind & AstKind.Atom) != 0 && (searchFor & AstKind.Comment) != 0)
            {
                atom = Unsafe.As<Atom>(node);
                if (atom.HasComments)
                {
                    e.index = index;
                    e = ref Push(atom, AboveComments);
                    ref var ae = ref e;
                    ac = atom.GetContent();
                    ae.extra = ac;
                    goto SwitchComments;
                }
            }
            if ((kind & searchFor) != 0)
            {
                e.index = index;
                current = node;
                return top + 1;
            }

        SequenceContinue:
            if (++index < end) goto SequenceBegin;
            Pop();
            continue;

        SwitchComments:
            switch (e.index)
            {
                case AboveComments:
                    if ((seq = ac.GetAbove()) != null)
                    {
                        e.index = LeftComments;
                        goto ProcessSequence;
                    }
                    goto case LeftComments;
                case LeftComments:
                    if ((seq = ac.GetLeft()) != null)
                    {
                        e.index = ProcessAtom;
                        goto ProcessSequence;
                    }
                    goto case ProcessAtom;
                case ProcessAtom:
                    if ((searchFor & AstKind.Atom) != 0)
                    {
                        e.index = RightComments;
                        current = atom;
                        // top and the atom entry's selfIndex are the same value here.
                        return top;
                    }
                    goto case RightComments;
                case RightComments:
                    if ((seq = ac.GetRight()) != null)
                    {
                        e.index = BelowComments;
                        goto ProcessSequence;
                    }
                    goto case BelowComments;
                case BelowComments:
                    if ((seq = ac.GetBelow()) != null)
                    {
                        e.index = FinishAtom;
                        goto ProcessSequence;
                    }
                    goto default;
                default:
                    Pop();
                    continue;
            }

        ProcessSequence:
            index = -1;
            end = seq.Count;
            e = ref Push(seq, index, end);
            goto SequenceContinue;

        ProcessNode:
            index = e.index;
            end = e.count;
            goto SlotContinue;

        SlotBegin:
            var l = compNode.GetSlot(index, ref slt);
            if ((node = slt.Node) != null)
            {
                kind = node.Kind;
                if ((kind & AstKind.Compound) != 0)
                {
                    e.index = index;
                    if (l > 1)
                        Push(slt.Nodes, 0, l);
                    var node2 = Unsafe.As<Compound>(node);
                    compNode = node2;
                    e = ref Push(node2, o, ref handler);
                    if ((options & NavigatorOptions.ErrorAtom) != 0) goto SequenceCase;
                    goto ProcessNode;
                }

                if ((kind & AstKind.Atom) != 0 && (searchFor & AstKind.Comment) != 0)
                {
                    atom = Unsafe.As<Atom>(node);
                    if (atom.HasComments)
                    {
                        e.index = index;
                        e = ref Push(atom, AboveComments);
                        ref var ae = ref e;
                        ac = atom.GetContent();
                        ae.extra = ac;
                        goto SwitchComments;
                    }
                }

                if ((kind & searchFor) != 0)
                {
                    e.index = index;
                    if (l > 1)
                        Push(slt.Nodes, 0, l);
                    current = node;
                    return top + 1;
                }

                if (l > 1)
                {
                    e.index = index;
                    seq = slt.Nodes;
                    index = -1;
                    end = l;
                    e = ref Push(seq, -1, l);
                    goto SequenceContinue;
                }
            }

        SlotContinue:
            if (++index < end) goto SlotBegin;

            // ExitCompound sees the compound on top, before the pop and before the compound may be
            // returned.
            handler.ExitCompound(ref this, ref e);
            Pop();
            if (top >= 0 && (compNode.Kind & searchFor) != 0)
            {
                current = compNode;
                return top + 1;
            }
        }

        current = null;
        return -1;
    }

    /// <summary>
    /// Pre-order counterpart of NextLRN. A matching compound is returned right after its push,
    /// before any of its slots, so the next call peeks it and starts on its slots. Compounds are
    /// not reported again when they pop. Leaves and atoms with comments follow NextLRN's rules, so
    /// the order around an atom stays above, left, the atom, right, below.
    /// </summary>
    public int NextNLR(out IAst current, AstKind searchFor)
    {
        IAst node;
        ISequence seq = null;
        Atom atom = default;
        IAtomContent ac = null;
        Compound compNode = null;
        int index = 0, end = 0;
        AstKind kind;
        Slot slt = default;
        var o = NavigatorOptions.LeftRight |
            (NavigatorOptions)(searchFor & (AstKind.Atom | AstKind.Error));
        searchFor &= ~AstKind.Error;

        while (top >= 0)
        {
            ref Entry e = ref Peek();

            if (e.extra == Navigator.CompoundSentinel)
            {
                compNode = Unsafe.As<Compound>(e.node);
                goto ProcessNode;
            }
            
            if (e.extra != Navigator.SequenceSentinel)
            {
                atom = Unsafe.As<Atom>(e.node);
                ac = Unsafe.As<IAtomContent>(e.extra);
                goto SwitchComments;
            }

        SequenceCase:
            index = e.index;
            end = e.count;
            seq = Unsafe.As<ISequence>(e.node);
            goto SequenceContinue;

        SequenceBegin:
            node = seq[index];
            kind = node.Kind;
            if ((kind & AstKind.Compound) != 0)
            {
                e.index = index;
                var cNode = Unsafe.As<Compound>(node);
                compNode = cNode;
                e = ref Push(cNode, o);
                // The push comes first, so the compound is on the stack for a later call to
                // resume; when error text was pushed, top is that sequence rather than the
                // compound.
                if ((kind & searchFor) != 0)
                {
                    current = node;
                    return top;
                }
                if ((options & NavigatorOptions.ErrorAtom) != 0) goto SequenceCase;
                goto ProcessNode;
            }
            if ((kind & AstKind.Atom) != 0 && (searchFor & AstKind.Comment) != 0)
            {
                atom = Unsafe.As<Atom>(node);
                if (atom.HasComments)
                {
                    e.index = index;
                    e = ref Push(atom, AboveComments);
                    ref var ae = ref e;
                    ac = atom.GetContent();
                    ae.extra = ac;
                    goto SwitchComments;
                }
            }
            if ((kind & searchFor) != 0)
            {
                e.index = index;
                current = node;
                return top + 1;
            }

        SequenceContinue:
            if (++index < end) goto SequenceBegin;
            Pop();
            continue;

        SwitchComments:
            switch (e.index)
            {
                case AboveComments:
                    if ((seq = ac.GetAbove()) != null)
                    {
                        e.index = LeftComments;
                        goto ProcessSequence;
                    }
                    goto case LeftComments;
                case LeftComments:
                    if ((seq = ac.GetLeft()) != null)
                    {
                        e.index = ProcessAtom;
                        goto ProcessSequence;
                    }
                    goto case ProcessAtom;
                case ProcessAtom:
                    if ((searchFor & AstKind.Atom) != 0)
                    {
                        e.index = RightComments;
                        current = atom;
                        return top;
                    }
                    goto case RightComments;
                case RightComments:
                    if ((seq = ac.GetRight()) != null)
                    {
                        e.index = BelowComments;
                        goto ProcessSequence;
                    }
                    goto case BelowComments;
                case BelowComments:
                    if ((seq = ac.GetBelow()) != null)
                    {
                        e.index = FinishAtom;
                        goto ProcessSequence;
                    }
                    goto default;
                default:
                    Pop();
                    continue;
            }

        ProcessSequence:
            index = -1;
            end = seq.Count;
            e = ref Push(seq, index, end);
            goto SequenceContinue;

        ProcessNode:
            index = e.index;
            end = e.count;
            goto SlotContinue;

        SlotBegin:
            var l = compNode.GetSlot(index, ref slt);
            if ((node = slt.Node) != null)
            {
                kind = node.Kind;
                if ((kind & AstKind.Compound) != 0)
                {
                    e.index = index;
                    // The slot's remaining nodes wait below the compound, starting at index 0 so
                    // they resume from element 1.
                    if (l > 1)
                        Push(slt.Nodes, 0, l);
                    var node2 = Unsafe.As<Compound>(node);
                    compNode = node2;
                    e = ref Push(node2, o);
                    if ((kind & searchFor) != 0)
                    {
                        current = node;
                        return top;
                    }
                    if ((options & NavigatorOptions.ErrorAtom) != 0) goto SequenceCase;
                    goto ProcessNode;
                }

                if ((kind & AstKind.Atom) != 0 && (searchFor & AstKind.Comment) != 0)
                {
                    atom = Unsafe.As<Atom>(node);
                    if (atom.HasComments)
                    {
                        e.index = index;
                        e = ref Push(atom, AboveComments);
                        ref var ae = ref e;
                        ac = atom.GetContent();
                        ae.extra = ac;
                        goto SwitchComments;
                    }
                }

                if ((kind & searchFor) != 0)
                {
                    e.index = index;
                    if (l > 1)
                        Push(slt.Nodes, 0, l);
                    current = node;
                    return top + 1;
                }

                if (l > 1)
                {
                    e.index = index;
                    seq = slt.Nodes;
                    index = -1;
                    end = l;
                    e = ref Push(seq, -1, l);
                    goto SequenceContinue;
                }
            }

        SlotContinue:
            if (++index < end) goto SlotBegin;

            // No post-order report here; the compound simply leaves the stack.
            Pop();
        }

        current = null;
        return -1;
    }

    /// <summary>
    /// NextNLR with the compound callbacks: EnterCompound runs during the push, before a matching
    /// compound is returned, and ExitCompound runs once its slots are done.
    /// </summary>
    public int NextNLR<TDelegate>(ref TDelegate handler, out IAst current, AstKind searchFor)
        where TDelegate : struct, INavigatorDelegate1<TData>
    {
        IAst node;
        ISequence seq = null;
        Atom atom = default;
        IAtomContent ac = null;
        Compound compNode = null;
        int index = 0, end = 0;
        AstKind kind;
        Slot slt = default;
        var o = NavigatorOptions.LeftRight |
            (NavigatorOptions)(searchFor & (AstKind.Atom | AstKind.Error));
        searchFor &= ~AstKind.Error;

        while (top >= 0)
        {
            ref Entry e = ref Peek();

            if (e.extra == Navigator.CompoundSentinel)
            {
                compNode = Unsafe.As<Compound>(e.node);
                goto ProcessNode;
            }
            
            if (e.extra != Navigator.SequenceSentinel)
            {
                atom = Unsafe.As<Atom>(e.node);
                ac = Unsafe.As<IAtomContent>(e.extra);
                goto SwitchComments;
            }

        SequenceCase:
            index = e.index;
            end = e.count;
            seq = Unsafe.As<ISequence>(e.node);
            goto SequenceContinue;

        SequenceBegin:
            node = seq[index];
            kind = node.Kind;
            if ((kind & AstKind.Compound) != 0)
            {
                e.index = index;
                var cNode = Unsafe.As<Compound>(node);
                compNode = cNode;
                e = ref Push(cNode, o, ref handler);
                if ((kind & searchFor) != 0)
                {
                    current = node;
                    return top;
                }
                if ((options & NavigatorOptions.ErrorAtom) != 0) goto SequenceCase;
                goto ProcessNode;
            }
            if ((kind & AstKind.Atom) != 0 && (searchFor & AstKind.Comment) != 0)
            {
                atom = Unsafe.As<Atom>(node);
                if (atom.HasComments)
                {
                    e.index = index;
                    e = ref Push(atom, AboveComments);
                    ref var ae = ref e;
                    ac = atom.GetContent();
                    ae.extra = ac;
                    goto SwitchComments;
                }
            }
            if ((kind & searchFor) != 0)
            {
                e.index = index;
                current = node;
                return top + 1;
            }

        SequenceContinue:
            if (++index < end) goto SequenceBegin;
            Pop();
            continue;

        SwitchComments:
            switch (e.index)
            {
                case AboveComments:
                    if ((seq = ac.GetAbove()) != null)
                    {
                        e.index = LeftComments;
                        goto ProcessSequence;
                    }
                    goto case LeftComments;
                case LeftComments:
                    if ((seq = ac.GetLeft()) != null)
                    {
                        e.index = ProcessAtom;
                        goto ProcessSequence;
                    }
                    goto case ProcessAtom;
                case ProcessAtom:
                    if ((searchFor & AstKind.Atom) != 0)
                    {
                        e.index = RightComments;
                        current = atom;
                        return top;
                    }
                    goto case RightComments;
                case RightComments:
                    if ((seq = ac.GetRight()) != null)
                    {
                        e.index = BelowComments;
                        goto ProcessSequence;
                    }
                    goto case BelowComments;
                case BelowComments:
                    if ((seq = ac.GetBelow()) != null)
                    {
                        e.index = FinishAtom;
                        goto ProcessSequence;
                    }
                    goto default;
                default:
                    Pop();
                    continue;
            }

        ProcessSequence:
            index = -1;
            end = seq.Count;
            e = ref Push(seq, index, end);
            goto SequenceContinue;

        ProcessNode:
            index = e.index;
            end = e.count;
            goto SlotContinue;

        SlotBegin:
            var l = compNode.GetSlot(index, ref slt);
            if ((node = slt.Node) != null)
            {
                kind = node.Kind;
                if ((kind & AstKind.Compound) != 0)
                {
                    e.index = index;
                    if (l > 1)
                        Push(slt.Nodes, 0, l);
                    var node2 = Unsafe.As<Compound>(node);
                    compNode = node2;
                    // EnterCompound has already run by the time this compound is returned to the
                    // caller.
                    e = ref this.Push(node2, o, ref handler);
                    if ((kind & searchFor) != 0)
                    {
                        current = node;
                        return top;
                    }
                    if ((options & NavigatorOptions.ErrorAtom) != 0) goto SequenceCase;
                    goto ProcessNode;
                }

                if ((kind & AstKind.Atom) != 0 && (searchFor & AstKind.Comment) != 0)
                {
                    atom = Unsafe.As<Atom>(node);
                    if (atom.HasComments)
                    {
                        e.index = index;
                        e = ref Push(atom, AboveComments);
                        ref var ae = ref e;
                        ac = atom.GetContent();
                        ae.extra = ac;
                        goto SwitchComments;
                    }
                }

                if ((kind & searchFor) != 0)
                {
                    e.index = index;
                    if (l > 1)
                        Push(slt.Nodes, 0, l);
                    current = node;
                    return top + 1;
                }

                if (l > 1)
                {
                    e.index = index;
                    seq = slt.Nodes;
                    index = -1;
                    end = l;
                    e = ref Push(seq, -1, l);
                    goto SequenceContinue;
                }
            }

        SlotContinue:
            if (++index < end) goto SlotBegin;

            // Runs only after the loop has walked every slot of the compound on top.
            handler.ExitCompound(ref this, ref e);
            Pop();
        }

        current = null;
        return -1;
    }

    /// <summary>
    /// Post-order search running right to left. Slots and sequence elements go from last to first,
    /// and compounds are pushed without LeftRight so their cursors start at count. A matching
    /// compound is returned as it pops, except the root. An atom with comments is walked below,
    /// right, the atom, left, above.
    /// </summary>
    public int NextRLN(out IAst current, AstKind searchFor)
    {
        IAst node;
        ISequence seq = null;
        Atom atom = default;
        IAtomContent ac = null;
        Compound compNode = null;
        AstKind kind;
        Slot slt = default;
        // Without the LeftRight bit, compound cursors and error text are set up for pre-decrement.
        var o = (NavigatorOptions)(searchFor & (AstKind.Atom | AstKind.Error));
        searchFor &= ~AstKind.Error;

        while (top >= 0)
        {
            // index is per iteration; every entry path sets it before use.
            int index = 0;
            ref Entry e = ref Peek();

            if (e.extra == Navigator.CompoundSentinel)
            {
                compNode = Unsafe.As<Compound>(e.node);
                goto ProcessNode;
            }
            
            if (e.extra != Navigator.SequenceSentinel)
            {
                atom = Unsafe.As<Atom>(e.node);
                ac = Unsafe.As<IAtomContent>(e.extra);
                goto SwitchComments;
            }

        SequenceCase:
            index = e.index;
            seq = Unsafe.As<ISequence>(e.node);
            goto SequenceContinue;

        SequenceBegin:
            node = seq[index];
            kind = node.Kind;
            if ((kind & AstKind.Compound) != 0)
            {
                e.index = index;
                var cNode = Unsafe.As<Compound>(node);
                compNode = cNode;
                e = ref Push(cNode, o); 
                if ((options & NavigatorOptions.ErrorAtom) != 0) goto SequenceCase;
                goto ProcessNode;
            }
            if ((kind & AstKind.Atom) != 0 && (searchFor & AstKind.Comment) != 0)
            {
                atom = Unsafe.As<Atom>(node);
                if (atom.HasComments)
                {
                    e.index = index;
                    // Backward walks enter an atom at BelowComments.
                    e = ref Push(atom, BelowComments);
                    ref var ae = ref e;
                    ac = atom.GetContent();
                    ae.extra = ac;
                    goto SwitchComments;
                }
            }
            if ((kind & searchFor) != 0)
            {
                e.index = index;
                current = node;
                return top + 1;
            }

        // For a sequence of 3 stored at index 3, this yields elements 2, 1, 0 across calls and
        // then pops.
        SequenceContinue:
            if (--index >= 0) goto SequenceBegin;
            Pop();
            continue;

        SwitchComments:
            switch (e.index)
            {
                case BelowComments:
                    if ((seq = ac.GetBelow()) != null)
                    {
                        e.index = RightComments;
                        goto ProcessSequence;
                    }
                    goto case RightComments;
                case RightComments:
                    if ((seq = ac.GetRight()) != null)
                    {
                        e.index = ProcessAtom;
                        goto ProcessSequence;
                    }
                    goto case ProcessAtom;
                // LeftComments is stored before returning, so the next call goes on with the left
                // and above comments.
                case ProcessAtom:
                    if ((searchFor & AstKind.Atom) != 0)
                    {
                        e.index = LeftComments;
                        current = atom;
                        return top;
                    }
                    goto case LeftComments;
                case LeftComments:
                    if ((seq = ac.GetLeft()) != null)
                    {
                        e.index = AboveComments;
                        goto ProcessSequence;
                    }
                    goto case AboveComments;
                case AboveComments:
                    if ((seq = ac.GetAbove()) != null)
                    {
                        e.index = FinishAtom;
                        goto ProcessSequence;
                    }
                    goto default;
                default:
                    Pop();
                    continue;
            }

        ProcessSequence:
            index = seq.Count;
            e = ref Push(seq, index, index);
            goto SequenceContinue;

        ProcessNode:
            index = e.index;
            goto SlotContinue;

        SlotBegin:
            var l = compNode.GetSlot(index, ref slt);
            // A one-node slot is examined as a compound, then as an atom with comments, then as a
            // plain leaf.
            if (l == 1)
            {
                node = slt.Node;
                kind = node.Kind;
                if ((kind & AstKind.Compound) != 0)
                {
                    e.index = index;
                    var node2 = Unsafe.As<Compound>(node);
                    compNode = node2;
                    e = ref this.Push(node2, o);
                    if ((options & NavigatorOptions.ErrorAtom) != 0) goto SequenceCase;
                    goto ProcessNode;
                }

                if ((kind & AstKind.Atom) != 0 && (searchFor & AstKind.Comment) != 0)
                {
                    atom = Unsafe.As<Atom>(node);
                    if (atom.HasComments)
                    {
                        e.index = index;
                        e = ref Push(atom, BelowComments);
                        ref var ae = ref e;
                        ac = atom.GetContent();
                        ae.extra = ac;
                        goto SwitchComments;
                    }
                }

                if ((kind & searchFor) != 0)
                {
                    e.index = index;
                    current = node;
                    return top + 1;
                }
            }
            else if (l > 1)
            {
                // Several nodes are walked as a sequence from element l-1 down; the slot cursor is
                // saved first, so the compound later resumes at the slot before this one.
                e.index = index;
                seq = slt.Nodes;
                index = l;
                e = ref Push(seq, l, l);
                goto SequenceContinue;
            }
            else if ((node = slt.Node) != null)
            {
                if ((searchFor & AstKind.Comment) != 0)
                {
                    atom = Unsafe.As<Atom>(node);
                    if (atom.HasComments)
                    {
                        e.index = index;
                        e = ref Push(atom, BelowComments);
                        ref var ae = ref e;
                        ac = atom.GetContent();
                        ae.extra = ac;
                        goto SwitchComments;
                    }
                }

                if ((node.Kind & searchFor) != 0)
                {
                    e.index = index;
                    current = node;
                    return top + 1;
                }
            }

        SlotContinue:
            if (--index >= 0) goto SlotBegin;

            Pop();
            // As in NextLRN, the popped compound is reported here with its former index.
            if (top >= 0 && (compNode.Kind & searchFor) != 0)
            {
                current = compNode;
                return top + 1;
            }
        }

        current = null;
        return -1;
    }

    /// <summary>
    /// NextRLN with EnterCompound during each compound push and ExitCompound right before its pop,
    /// each run with the compound on top. A matching compound is returned after its ExitCompound.
    /// </summary>
    public int NextRLN<TDelegate>(ref TDelegate handler, out IAst current, AstKind searchFor)
        where TDelegate : struct, INavigatorDelegate1<TData>
    {
        IAst node;
        ISequence seq = null;
        Atom atom = default;
        IAtomContent ac = null;
        Compound compNode = null;
        AstKind kind;
        Slot slt = default;
        var o = (NavigatorOptions)(searchFor & (AstKind.Atom | AstKind.Error));
        searchFor &= ~AstKind.Error;

        while (top >= 0)
        {
            int index = 0;
            ref Entry e = ref Peek();

            if (e.extra == Navigator.CompoundSentinel)
            {
                compNode = Unsafe.As<Compound>(e.node);
                goto ProcessNode;
            }
            
            if (e.extra != Navigator.SequenceSentinel)
            {
                atom = Unsafe.As<Atom>(e.node);
                ac = Unsafe.As<IAtomContent>(e.extra);
                goto SwitchComments;
            }

        SequenceCase:
            index = e.index;
            seq = Unsafe.As<ISequence>(e.node);
            goto SequenceContinue;

        SequenceBegin:
            node = seq[index];
            kind = node.Kind;
            if ((kind & AstKind.Compound) != 0)
            {
                e.index = index;
                var cNode = Unsafe.As<Compound>(node);
                compNode = cNode;
                e = ref this.Push(cNode, o, ref handler);
                if ((options & NavigatorOptions.ErrorAtom) != 0) goto SequenceCase;
                goto ProcessNode;
            }
            if ((kind & AstKind.Atom) != 0 && (searchFor & AstKind.Comment) != 0)
            {
                atom = Unsafe.As<Atom>(node);
                if (atom.HasComments)
                {
                    e.index = index;
                    e = ref Push(atom, BelowComments);
                    ref var ae = ref e;
                    ac = atom.GetContent();
                    ae.extra = ac;
                    goto SwitchComments;
                }
            }
            if ((kind & searchFor) != 0)
            {
                e.index = index;
                current = node;
                return top + 1;
            }

        SequenceContinue:
            if (--index >= 0) goto SequenceBegin;
            Pop();
            continue;

        SwitchComments:
            switch (e.index)
            {
                case BelowComments:
                    if ((seq = ac.GetBelow()) != null)
                    {
                        e.index = RightComments;
                        goto ProcessSequence;
                    }
                    goto case RightComments;
                case RightComments:
                    if ((seq = ac.GetRight()) != null)
                    {
                        e.index = ProcessAtom;
                        goto ProcessSequence;
                    }
                    goto case ProcessAtom;
                case ProcessAtom:
                    if ((searchFor & AstKind.Atom) != 0)
                    {
                        e.index = LeftComments;
                        current = atom;
                        return top;
                    }
                    goto case LeftComments;
                case LeftComments:
                    if ((seq = ac.GetLeft()) != null)
                    {
                        e.index = AboveComments;
                        goto ProcessSequence;
                    }
                    goto case AboveComments;
                case AboveComments:
                    if ((seq = ac.GetAbove()) != null)
                    {
                        e.index = FinishAtom;
                        goto ProcessSequence;
                    }
                    goto default;
                default:
                    Pop();
                    continue;
            }

        ProcessSequence:
            index = seq.Count;
            e = ref Push(seq, index, index);
            goto SequenceContinue;

        ProcessNode:
            index = e.index;
            goto SlotContinue;

        SlotBegin:
            var l = compNode.GetSlot(index, ref slt);
            if (l == 1)
            {
                node = slt.Node;
                kind = node.Kind;
                if ((kind & AstKind.Compound) != 0)
                {
                    e.index = index;
                    var node2 = Unsafe.As<Compound>(node);
                    compNode = node2;
                    e = ref this.Push(node2, o, ref handler);
                    if ((options & NavigatorOptions.ErrorAtom) != 0) goto SequenceCase;
                    goto ProcessNode;
                }

                if ((kind & AstKind.Atom) != 0 && (searchFor & AstKind.Comment) != 0)
                {
                    atom = Unsafe.As<Atom>(node);
                    if (atom.HasComments)
                    {
                        e.index = index;
                        e = ref Push(atom, BelowComments);
                        ref var ae = ref e;
                        ac = atom.GetContent();
                        ae.extra = ac;
                        goto SwitchComments;
                    }
                }

                if ((kind & searchFor) != 0)
                {
                    e.index = index;
                    current = node;
                    return top + 1;
                }
            }
            else if (l > 1)
            {
                // Sequences raise no callbacks in the Next methods, so pushing the slot's nodes
                // here reaches the handler only through compounds inside it.
                e.index = index;
                seq = slt.Nodes;
                index = l;
                e = ref Push(seq, l, l);
                goto SequenceContinue;
            }
            else if ((node = slt.Node) != null)
            {
                if ((searchFor & AstKind.Comment) != 0)
                {
                    atom = Unsafe.As<Atom>(node);
                    if (atom.HasComments)
                    {
                        e.index = index;
                        e = ref Push(atom, BelowComments);
                        ref var ae = ref e;
                        ac = atom.GetContent();
                        ae.extra = ac;
                        goto SwitchComments;
                    }
                }

                if ((node.Kind & searchFor) != 0)
                {
                    e.index = index;
                    current = node;
                    return top + 1;
                }
            }

        SlotContinue:
            if (--index >= 0) goto SlotBegin;

            // After this pop, the returned index top + 1 is where the compound stood while
            // ExitCompound ran.
            handler.ExitCompound(ref this, ref e);
            Pop();
            if (top >= 0 && (compNode.Kind & searchFor) != 0)
            {
                current = compNode;
                return top + 1;
            }
        }

        current = null;
        return -1;
    }

    #endregion
}
