using System;
using System.Collections.Generic;

using Zenletia.Common.AST;
using Zenletia.Common.Visitor;
using Zenletia.Common.Tools.Search;

using Miberia.Common.Collections;

namespace Zenletia.Common.Tools
{
    /// <summary>
    /// Class responsible of creating a visitor to set all comments from the node of type <paramref name="searchedNode"/> starting from a concrete <paramref name="receivingNode"/>.
    /// </summary>
    public class CommentsManager
    {
        private static IReplaceSearcher<SCRState> setCommentsReplacer;
        protected class SCRState : ReplaceState
        {
            public Atom start;
            public Atom end;
            public List<IComment> aboveComments;
            public List<IComment> belowComments;

            public AstLocatorToken Locator;

            internal HashSet<IComment> set;
        }

        private static IReplaceSearcher<SCRState> SetCommentsReplacer
        {
            get
            {
                if (setCommentsReplacer == null)
                {
                    setCommentsReplacer = new ReplaceSearcher<SCRState>
                    {
                        Spec =
                            RSpec<ReplaceState>.New<Atom, SCRState, Atom>((atom, state) => {

                                List<IComment> above = state.aboveComments;
                                List<IComment> below = state.belowComments;

                                Sequence<IComment> newComment;
                                Atom original = atom;
                                // The above comments are merged into the start atom and the below
                                // comments into the end atom, each only once; the list is set to
                                // null once it has been consumed.
                                if (above != null && atom == state.start)
                                {
                                    IAtomContent content = atom.GetContent();
                                    Sequence<IComment> old = content?.GetAbove();

                                    newComment = CreateCommentSeq(above, 0, above.Count, old, state.Locator, ref state.set);
                                    state.aboveComments = null;
                                    // Cloning only on a change keeps node identity when every
                                    // comment was a duplicate.
                                    if (old != newComment)
                                    {
                                        Sequence<IComment> left = null, right = null, belowCmts = null;
                                        content?.Get(out _, out left, out right, out belowCmts);
                                        atom = atom.Clone(newComment, left, right, belowCmts);
                                    }
                                }
                                if (below != null && original == state.end)
                                {
                                    IAtomContent content = atom.GetContent();
                                    Sequence<IComment> old = content?.GetBelow();

                                    newComment = CreateCommentSeq(below, 0, below.Count, old, state.Locator, ref state.set);
                                    state.belowComments = null;
                                    if (old != newComment)
                                    {
                                        Sequence<IComment> aboveCmts = null, left = null, right = null;
                                        content?.Get(out aboveCmts, out left, out right, out _);
                                        return atom.Clone(aboveCmts, left, right, newComment);
                                    }
                                }

                                // The walk stops early once both lists are used up; the compound
                                // spec checks the same thing, because post-order visits parents
                                // after their atoms.
                                if ((state.aboveComments == null) && (state.belowComments == null))
                                    state.Visitor.Stop(true);

                                return atom;
                            })
                        |   RSpec<ReplaceState>.New<ICompound, SCRState, ICompound>((node, state) =>
                            {
                                if ((state.aboveComments == null) && (state.belowComments == null))
                                    state.Visitor.Stop(true);

                                return node;
                            })
                    };

                }
                return setCommentsReplacer;
            }
        }

        /// <summary>
        /// Static method that returns a concrete node <paramref name="receivingNode"/> with all the comments from a node of type <paramref name="searchedNode"/> which is located in a <paramref name="locator"/>,
        /// This node returned is getting its comments above and below it              
        /// </summary>
        /// <typeparam name="T">Node type.</typeparam>
        /// <param name="receivingNode">Node in which the comments are going to be updating.</param>
        /// <param name="searchedNode">Node from which the comments are going to be retrieved..</param>
        /// <param name="locator">Node's location.</param>
        /// <param name="options">Flags specifying comment extraction options.</param>
        /// <returns> Returns a Node with comments.</returns>
        public static T SetComments<T>(T receivingNode, Compound searchedNode, AstLocatorToken locator, ExtractOptions options = ExtractOptions.Around, ICopyTrackerTokenSource copyTracker = null)
            where T : class, ICompound
        {
            // The Inside option returns the node untouched, even when Above or Below are also set.
            if ((options & ExtractOptions.Inside) != 0)
                return receivingNode; // Not supported yet!!!

            List<IComment> above = null;
            List<IComment> below = null;
            
            if ((options & ExtractOptions.Above) != 0)
                GetAboveComments(searchedNode.GetStart(), ref above);
            if ((options & ExtractOptions.Below) != 0)
                GetBelowComments(searchedNode.GetEnd(), ref below);
            
            return SetComments<T>(receivingNode, locator, above, below, copyTracker);
        }

        /// <summary>
        /// Static method that returns a concrete node <paramref name="node"/> with comments
        /// </summary>
        /// <typeparam name="T">Node type.</typeparam>
        /// <param name="node">Node in which the comments are going to be updating.</param>
        /// <param name="locator">Node's location.</param>
        /// <param name="aboveComments">Comments that are going to be setting before the <paramref name="node"/>.</param>
        /// <param name="belowComments">Comments that are going to be setting below the <paramref name="node"/>.</param>
        public static T SetComments<T>(T node, AstLocatorToken locator, List<IComment> aboveComments, List<IComment> belowComments, ICopyTrackerTokenSource copyTracker)
            where T : class, ICompound
        {
            // With both lists null, no traversal runs and the node is returned unchanged.
            if (aboveComments != null || belowComments != null)
                SetCommentsReplacer.Execute<T>(ref node, Traversal.PostOrderLeftRight,
                    new SCRState
                    {
                        start = node.GetStart(),
                        end = node.GetEnd(),
                        aboveComments = aboveComments,
                        belowComments = belowComments,
                        CopyTracker = copyTracker,
                        Locator = locator
                    });
            return node;
        }




        /// <summary>
        /// Method that extracts comments from a compound node. And store it in a list.
        /// </summary>
        /// <param name="node">Concrete node</param>
        /// <param name="comments">List containing comments</param>
        /// <param name="options">Flags specifying comment extraction options.</param>
        /// <param name="exclusions">Collection of nodes which must not be have their comments extracted. If any of 
        /// these nodes is located inside <paramref name="node"/>, then it's subnodes (comments included) will not be 
        /// searched for comments.</param>
        public static void ExtractComments(ICompound node, ExtractOptions options, ref List<IComment> comments, params ICompound[] exclusions)
        {
            if ((options & ExtractOptions.Above) != 0)
                GetAboveComments(node.GetStart(), ref comments);

            if ((options & ExtractOptions.Inside) != 0)
            {
                SpecDef<ECState> spec = Spec.New<Atom, ECState>(
                    (atom, state) => {
                        // The outer ends are skipped here, so the Above and Below options alone
                        // decide whether the start's above comments and the end's below comments
                        // are collected.
                        if (atom != state.start)
                            GetAboveComments(atom, ref state.comments);
                        if (atom != state.end)
                            GetBelowComments(atom, ref state.comments);
                    },
                    null, null, null, null);

                if ((exclusions?.Length ?? 0) != 0)
                    spec |= Spec.New<ICompound, ECState>((comp, state) =>
                    {
                        for (int i = 0; i < state.exclusions.Length; i++)
                        {
                            // An excluded compound is matched by reference, and its whole subtree,
                            // comments included, is skipped.
                            if (state.exclusions[i] == comp)
                            {
                                state.Visitor.SkipChildren(true);
                                break;
                            }
                        }
                    },
                    null, null, null, null);

                var state = new ECState {
                    comments = comments,
                    start = node.GetStart(),
                    end = node.GetEnd(),
                    exclusions = exclusions };

                new Searcher<ECState> { Spec = spec }.Execute(node, Traversal.PreOrderLeftRight, state);
                // The state may have created the list, so the caller's reference is updated from
                // it.
                comments = state.comments;
            }

            if ((options & ExtractOptions.Below) != 0)
                GetBelowComments(node.GetEnd(), ref comments);
        }

        private class ECState: SearchState
        {
            internal List<IComment> comments;
            internal Atom start, end;
            internal ICompound[] exclusions;
        }

        /// <summary>
        /// Method that extracts comments from an atom node.And store it in a list.
        /// </summary>
        /// <param name="node">Concrete node.</param>
        /// <param name="comments">List containing comments</param>
        /// <param name="options">Flags specifying comment extraction options.</param>
        public static void ExtractComments(Atom node, ref List<IComment> comments, ExtractOptions options = ExtractOptions.Around)
        {
            // Atoms without comments are skipped, so a null list stays null.
            if (node.HasComments)
            {
                if ((options & ExtractOptions.Above) != 0)
                    GetAboveComments(node, ref comments);

                if ((options & ExtractOptions.Below) != 0)
                    GetBelowComments(node, ref comments);
            }
        }




        private static IReplaceSearcher<ATCState> aroundCommentsReplacer;
        protected class ATCState : ReplaceState
        {
            public Atom searched;

            public Action<Sequence.Builder<IComment>> first;

            public Action<Sequence.Builder<IComment>> second;

            public CommentPos firstPos;
            public CommentPos secondPos;
        }
        private static IReplaceSearcher<ATCState> AroundCommentsReplacer
        {
            get
            {
                if (aroundCommentsReplacer == null)
                {
                    aroundCommentsReplacer = new ReplaceSearcher<ATCState>
                    {
                        Spec =
                        RSpec<ReplaceState>.New<Atom, ATCState, Atom> (
                            (atom, state) =>
                            {
                                // Only the single searched atom is edited; the walk stops there
                                // whatever the result.
                                if (atom == state.searched)
                                {
                                    state.Visitor.Stop(true);
                                    // The non-short-circuit | ensures both actions run and both
                                    // out values are set.
                                    if (ExecuteAction(atom, state.first, state.firstPos, out Sequence<IComment> firstComments) |
                                        ExecuteAction(atom, state.second, state.secondPos, out Sequence<IComment> secondComments))
                                    {
                                        Sequence<IComment> above = null;
                                        Sequence<IComment> left = null;
                                        Sequence<IComment> right = null;
                                        Sequence<IComment> below = null;

                                        atom.GetContent()?.Get(out above, out left, out right, out below);

                                        // When the first position is Above, the pair replaces
                                        // above and left; otherwise it replaces right and below.
                                        return state.firstPos == CommentPos.Above
                                            ? atom.Clone(firstComments, secondComments, right, below)
                                            : atom.Clone(above, left, firstComments, secondComments);
                                    }
                                }
                                return atom;
                            })
                    };
                }
                return aroundCommentsReplacer;
            }
        }

        private static bool ExecuteAction(Atom atom, Action<Sequence.Builder<IComment>> action, CommentPos pos, out Sequence<IComment> comments)
        {
            // A missing sequence is replaced by an empty one, so actions always get a builder.
            comments = atom.GetContent()?[pos] ?? Sequence<IComment>.Empty;
            if (action != null)
            {
                var sb = comments.ToBuilder();
                action(sb);

                var s = sb.Build();
                // The result is compared by content, so an action that leaves the comments as they
                // were does not force a clone.
                if (!s.SEquals(comments))
                {
                    comments = s;
                    return true;
                }
            }
            return false;
        }

        public static T ApplyToComments<T>(T node,
                Action<Sequence.Builder<IComment>> above = null,
                Action<Sequence.Builder<IComment>> left = null,
                Action<Sequence.Builder<IComment>> right = null,
                Action<Sequence.Builder<IComment>> below = null,
                ForcedCommentOptions forcedCommentOptions = ForcedCommentOptions.None,
                ICopyTrackerTokenSource copyTracker = null)
            where T : class, ICompound
        {
            // Above and left go on the start atom, found by walking from the left; the EndToken
            // option moves them to the end atom.
            if (above != null || left != null)
                AroundCommentsReplacer.Execute<T>(ref node, Traversal.PostOrderLeftRight,
                    new ATCState
                    {
                        searched = forcedCommentOptions == ForcedCommentOptions.EndToken ? node.GetEnd() : node.GetStart(),
                        first = above,
                        second = left,
                        firstPos = CommentPos.Above,
                        secondPos = CommentPos.Left,
                        CopyTracker = copyTracker
                    });

            // Right and below go on the end atom, found by walking from the right; the StartToken
            // option moves them to the start atom.
            if (right != null || below != null)
                AroundCommentsReplacer.Execute<T>(ref node, Traversal.PostOrderRightLeft,
                    new ATCState
                    {
                        searched = forcedCommentOptions == ForcedCommentOptions.StartToken ? node.GetStart() : node.GetEnd(),
                        first = right,
                        second = below,
                        firstPos = CommentPos.Right,
                        secondPos = CommentPos.Below,
                        CopyTracker = copyTracker
                    });

            return node;
        }

        private static IReplaceSearcher<ATCState2> commentsReplacer;
        protected class ATCState2 : ReplaceState
        {
            public Action<Compound, Atom, Sequence.Builder<IComment>, CommentPos> Action;
        }
        private static IReplaceSearcher<ATCState2> CommentsReplacer
        {
            get
            {
                if (commentsReplacer == null)
                {
                    commentsReplacer = new ReplaceSearcher<ATCState2>
                    {
                        Spec = RSpec<ReplaceState>.New<Atom, ATCState2, Atom>(
                            (atom, state) =>
                            {
                                var cloneNeeded = false;

                                (Sequence<IComment> above, Sequence<IComment> left, Sequence<IComment> right, Sequence<IComment> below) = (null, null, null, null);
                                atom.GetContent()?.Get(out above, out left, out right, out below);

                                Sequence<IComment> abv = ExecuteAction(atom, above, CommentPos.Above, state, ref cloneNeeded);
                                Sequence<IComment> lft = ExecuteAction(atom, left, CommentPos.Left, state, ref cloneNeeded);
                                Sequence<IComment> rgt = ExecuteAction(atom, right, CommentPos.Right, state, ref cloneNeeded);
                                Sequence<IComment> blw = ExecuteAction(atom, below, CommentPos.Below, state, ref cloneNeeded);

                                return cloneNeeded ? atom.Clone(abv, lft, rgt, blw) : atom;
                            })
                    };
                }
                return commentsReplacer;
            }
        }
        
        private static Sequence<IComment> ExecuteAction(Atom atom, Sequence<IComment> cmts, CommentPos pos, ATCState2 state, ref bool cloneNeeded)
        {
            var count = cmts?.Count ?? 0;
            // Empty or missing sides are never passed to the action.
            if (count > 0)
            {
                var sb = cmts.ToBuilder();
                state.Action(state.Parent, atom, sb, pos);

                var newCmts = sb.Build();
                // A change is detected by reference, so a builder that returns the same instance
                // when unchanged avoids a clone.
                if (cmts != newCmts)
                {
                    cloneNeeded = true;
                    cmts = newCmts;
                }
            }
            return cmts;
        }
        
        /// <summary>
        /// Static method that applies a function to the comments of a given node
        /// </summary>
        /// <typeparam name="T">Node type.</typeparam>
        /// <param name="node">Node on which the function is going to be applied.</param>
        /// <param name="action">Function to apply to the node comments <see cref="Sequence{T}"/>.</param>
        /// <param name="copyTracker">Node that holds the weak table on which the clone updates are registered.</param>
        public static T ApplyToComments<T>(T node, Action<Compound, Atom, Sequence.Builder<IComment>, CommentPos> action, Traversal traversal, ICopyTrackerTokenSource copyTracker = null)
            where T : Compound
        {
            CommentsReplacer.Execute(ref node, traversal, new ATCState2
            {
                Action = action,
                CopyTracker = copyTracker
            });
            return node;
        }

        /// <summary>
        /// Static method that prunes comments from a node. See <see cref="Sequence{T}.Remove(Func{T, int, bool})"/>.
        /// </summary>
        /// <param name="node">Compoud node which comments are going to be pruned.</param>
        /// <param name="condition">The condition to be met for prunning. Returns always <code>true</code> on <code>null</code>.</param>
        /// <param name="copyTracker">Node that holds the weak table on which the clone updates are registered.</param>
        public static T PruneComments<T>(T node, Func<Compound, Atom, IComment, CommentPos, bool> condition = null, ICopyTrackerTokenSource copyTracker = null)
            where T : Compound =>
            ApplyToComments(node, (comp, atom, csi, pos) => csi.Remove((cmt, idx) => condition == null || condition(comp, atom, cmt, pos)), Traversal.PostOrderLeftRight, copyTracker);

        /// <summary>
        /// Saves the comments above a given atom in a 'global' list of comments.
        /// </summary>
        /// <param name="atom">Atom node which comments are going to be saved.</param>
        /// <param name="lst">Container where comments are going to be saved.</param>
        private static void GetAboveComments(Atom atom, ref List<IComment> lst)
        {
            var content = atom.GetContent();
            if (content != null)
            {
                SaveComment(content.GetAbove(), ref lst);
                SaveComment(content.GetLeft(), ref lst);
            }
        }

        /// <summary>
        /// Saves the comments below a given atom in a 'global' list of comments.
        /// </summary>
        /// <param name="atom">Atomnode which comments are going to be saved.</param>
        /// <param name="lst">Container where comments are going to be saved.</param>
        private static void GetBelowComments(Atom atom, ref List<IComment> lst)
        {
            var content = atom.GetContent();
            if (content != null)
            {
                SaveComment(content.GetRight(), ref lst);
                SaveComment(content.GetBelow(), ref lst);
            }
        }

        /// <summary>
        /// Saves a comment in a 'global' list of comments.
        /// </summary>
        /// <param name="cmt">Comment unit which is going to be saved.</param>
        /// <param name="lst">Container where comments are going to be saved.</param>
        private static void SaveComment(Sequence<IComment> cmt, ref List<IComment> lst)
        {
            if (cmt != null)
            {
                if (lst == null)
                    lst = new List<IComment>();
                foreach (IComment comment in cmt)
                    lst.Add(comment);
            }
        }

        public static T BindComments<T>(T atom, List<IComment> lst, Traversal traversal, bool isLast, AstLocatorToken locator)
        where T: Atom
        {
            // The list must not be null, and it is shortened in place so that the next atom only
            // sees the comments left over.
            var count = lst.Count;
            if (count > 0)
            {
                HashSet<IComment> set = null;

                var index = 0;
                var content = atom.GetContent();
                // Both start from the atom's current comments, so a side that is not processed keeps them.
                Sequence<IComment> above = content?.GetAbove();
                Sequence<IComment> below = content?.GetBelow();
                if (((traversal & Traversal.LeftRight) != 0) | isLast)
                {
                    // Comments are sorted by position; this takes every comment that lies on a
                    // line before the atom's first line, or that cannot be placed because the
                    // locator is empty or a location is missing, as the above group.
                    while (index < count && (locator.IsEmpty || !lst[index].GetLocation(locator, out Location commloc) || !atom.GetLocation(locator, out FullLocation atomLoc) || commloc.Line < atomLoc.Line))
                        index++;
                    above = CreateCommentSeq(lst, 0, index, content?.GetAbove(), locator, ref set);
                }

                int start = index;
                // With no locator, the left and right groups stay empty and every remaining
                // comment falls into the below group.
                if (!locator.IsEmpty)
                    while (index < count && lst[index].GetLocation(locator, out Location commloc) && atom.GetLocation(locator, out FullLocation atomLoc) && commloc.Line == atomLoc.Line && commloc.Offset1 < atomLoc.Offset1)
                        index++;
                // Comments on the atom's first line that end before the atom begins are taken as
                // its left comments.
                Sequence<IComment> left = CreateCommentSeq(lst, start, index - start, content?.GetLeft(), locator, ref set);

                start = index;
                // Comments on the atom's first line that start after the atom ends become right
                // comments; the walk stops at the first comment that fits neither group.
                if (!locator.IsEmpty)
                    while (index < count && lst[index].GetLocation(locator, out Location commloc) && atom.GetLocation(locator, out FullLocation atomLoc) && commloc.Line == atomLoc.Line && commloc.Offset1 > atomLoc.Offset2)
                        index++;
                Sequence<IComment> right = CreateCommentSeq(lst, start, index - start, content?.GetRight(), locator, ref set);

                if (((traversal & Traversal.RightLeft) != 0) | isLast)
                {
                    start = index;
                    // Comments past the atom's last line, or ones without a location, go below;
                    // below is only filled for right-to-left walks or the last atom.
                    while (index < count && (locator.IsEmpty || !lst[index].GetLocation(locator, out Location commloc) || !atom.GetLocation(locator, out FullLocation atomLoc) || commloc.Line > atomLoc.Line2))
                        index++;
                    below = CreateCommentSeq(lst, start, index - start, content?.GetBelow(), locator, ref set);
                }

                // Consumed comments are always a prefix of the list, so they are dropped from the
                // front; when nothing was taken, the atom is returned unchanged.
                if (index > 0)
                {
                    lst.RemoveRange(0, index);
                    return (T)atom.Clone(above, left, right, below);
                }
            }
            return atom;
        }

        private static Sequence<IComment> CreateCommentSeq(List<IComment> newComments, int start, int count, Sequence<IComment> currentComments, AstLocatorToken locator, ref HashSet<IComment> set)
        {
            // With nothing new to add, the current sequence is returned as it is, which may be
            // null.
            if (count == 0)
                return currentComments;
            if (currentComments != null)
            {
                if (set == null)
                    set = new HashSet<IComment>();

                foreach (var cmnt in currentComments)
                    set.Add(cmnt);

                ArrayList<IComment> comments = null;

                // The first location of each list decides the order: e.g. old at offset 10 and new
                // at 40 gives old then new, otherwise new then old.
                currentComments[0].GetLocation(locator, out Location oldLocation);
                newComments[start].GetLocation(locator, out Location newLocation);
                if (oldLocation.Offset1 < newLocation.Offset1)
                {
                    for (int end = start + count; start < end; start++)
                    {
                        var cmnt = newComments[start];
                        // A comment already in the current sequence is not added twice; if every
                        // new comment is a duplicate, the current instance is returned.
                        if (!set.Contains(cmnt))
                        {
                            if (comments == null)
                            {
                                comments = new ArrayList<IComment>(count + currentComments.Count, false);
                                currentComments.AddTo(comments);
                            }
                            comments.Add(cmnt);
                        }
                    }
                }
                else
                {
                    for (int end = start + count; start < end; start++)
                    {
                        var cmnt = newComments[start];
                        if (!set.Contains(cmnt))
                        {
                            if (comments == null)
                                comments = new ArrayList<IComment>(count + currentComments.Count, false);
                            comments.Add(cmnt);
                        }
                    }
                    if (comments != null)
                        currentComments.AddTo(comments);
                }

                // The set is shared by the caller through ref and reused across the four sides, so
                // it must be emptied before the next call.
                set.Clear();

                return comments == null ? currentComments : Sequence<IComment>.CreateFromBuilder(comments);
            }
            // Without current comments, the slice is copied straight into a new sequence.
            return Sequence<IComment>.Create(newComments, start, count);
        }


        /// <summary>
        /// Static method that sets comments in the given comment options for a given node.
        /// </summary>
        /// <typeparam name="T">Node which comments are going to be set matching the given comment options </typeparam>
        /// <param name="atom">Node which comments are going to be set matching the given comment options.</param>
        /// <param name="aboveComments">Comments to be set above the node.</param>
        /// <param name="leftComments">Comments to be set at left of node.</param>
        /// <param name="rightComments">Comments to be set at right of node.</param>
        /// <param name="belowComments">Comments to be set below the node.</param>
        public static T SetComments<T>(T atom, Sequence<IComment> aboveComments, Sequence<IComment> leftComments, Sequence<IComment> rightComments, Sequence<IComment> belowComments)
        where T: Atom
        {
            return (T)atom.Clone(aboveComments, leftComments, rightComments, belowComments);
        }
    }

    public static class CompositionExtensions
    {
        /// <summary>
        /// A null batch makes the helper create a fresh batch, which is then composed into the
        /// container.
        /// </summary>
        public static void AddParts<TItem>(this System.ComponentModel.Composition.Hosting.CompositionContainer container, System.Collections.Generic.IEnumerable<TItem> parts, System.ComponentModel.Composition.Primitives.ExportDefinition exportDefinition = null) =>
            container.Compose(AddParts((System.ComponentModel.Composition.Hosting.CompositionBatch)null, parts, exportDefinition));

        public static System.ComponentModel.Composition.Hosting.CompositionBatch AddParts<T>(this System.ComponentModel.Composition.Hosting.CompositionBatch batch, System.Collections.Generic.IEnumerable<T> parts, System.ComponentModel.Composition.Primitives.ExportDefinition exportDefinition = null)
        {
            if(batch == null)
                batch = new System.ComponentModel.Composition.Hosting.CompositionBatch();

            // When an export definition is given, each part is also exported under that
            // definition, with its instance as the value.
            if (exportDefinition == null)
                foreach (var part in parts)
                    System.ComponentModel.Composition.AttributedModelServices.AddPart(batch, part);
            else
                foreach (var part in parts)
                {
                    System.ComponentModel.Composition.AttributedModelServices.AddPart(batch, part);
                    batch.AddExport(new ValueExport(exportDefinition, part));
                }

            return batch;
        }

        private class ValueExport : System.ComponentModel.Composition.Primitives.Export
        {
            private readonly object value;

            /// <summary>
            /// The base Export needs a value factory; it is never called, because
            /// GetExportedValueCore is overridden.
            /// </summary>
            private static Func<object> Dummy { get => () => null; }

            internal ValueExport(System.ComponentModel.Composition.Primitives.ExportDefinition exportDefinition, object value):base(exportDefinition, Dummy)
            {
                this.value = value;
            }

            protected override object GetExportedValueCore() => value;
        }

        public static System.ComponentModel.Composition.Primitives.ExportDefinition CreateExportDefinition(this System.Type exportType, string contractName = null) =>
            new System.ComponentModel.Composition.Primitives.ExportDefinition(contractName ?? exportType.FullName,
                System.Collections.Immutable.ImmutableDictionary.Create<string, object>().Add("ExportTypeIdentity", exportType.FullName));

        public static System.ComponentModel.Composition.Primitives.ExportDefinition CreateExportDefinition<TExportedType>(this string contractName) =>
            new System.ComponentModel.Composition.Primitives.ExportDefinition(contractName,
                System.Collections.Immutable.ImmutableDictionary.Create<string, object>().Add("ExportTypeIdentity", typeof(TExportedType).FullName));
    }
}
