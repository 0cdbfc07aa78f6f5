/*
 * Builds compound nodes and gathers comments to place above and below the result. Comments arrive
 * either as strings, which become line comments, or as whole lists handed over by AddComments.
 * CompleteBuild attaches both lists to the finished node and then forgets them.
 */
using System;
using System.Collections.Generic;

namespace Zenletia.Common.AST
{
    public abstract class CompoundBuilder<TCompound> : BaseBuilder<TCompound>, IAstBuilder<TCompound> where TCompound : class, ICompound
    {
        protected CompoundBuilder(TCompound origin) : base(origin) { }

        private protected override void BuildStarted() => onBuildStarted?.Invoke(this);

        ICompound IAstBuilder.BuildAst() => Build();

        public Comments Comments { get; set; }

        /// <summary>
        /// Only a non-empty list triggers Comment.AppendComments. The finally block clears both
        /// lists even if that call throws, so comments never carry over into a later build.
        /// </summary>
        private protected override TCompound CompleteBuild(TCompound node)
        {
            if (aboveComments?.Count > 0 || (belowComments?.Count > 0))
            {
                try
                {
                    return (TCompound)(object)Comment.AppendComments(node, aboveComments, null, belowComments, CopyTrackerToken);
                }
                finally
                {
                    aboveComments = belowComments = null;
                }
            }

            return node;
        }

        public abstract int TypeId { get; }

        #region Comments

        public void AddCommentsAbove(LanguageServices services, params string[] comments)
            => AppendComments(ref aboveComments, comments, services);

        public void AddCommentsBelow(LanguageServices services, params string[] comments)
            => AppendComments(ref belowComments, comments, services);

        /// <summary>
        /// A null or empty array does nothing, and the list is created only on first use.
        /// </summary>
        static void AppendComments(ref List<IComment> commentLst, string[] comments, LanguageServices services)
        {
            int n = comments == null ? 0 : comments.Length;
            if (n == 0) return;
            if (commentLst == null)
                commentLst = new List<IComment>();

            for (int i = 0; i < n; i++)
                commentLst.Add(LineComment.Emit(comments[i], services));
        }

        List<IComment> aboveComments;
        List<IComment> belowComments;

        /// <summary>
        /// With no list yet, the builder takes ownership of the caller's list and nulls the
        /// caller's reference; otherwise it copies the entries and clears the caller's list. Either
        /// way the caller keeps no pending comments.
        /// </summary>
        internal override void AddComments(ref List<IComment> comments, bool atEnd)
        {
            if (atEnd)
            {
                if (belowComments == null)
                {
                    belowComments = comments;
                    comments = null;
                }
                else
                {
                    belowComments.AddRange(comments);
                    comments.Clear();
                }
            }
            else
            {
                if (aboveComments == null)
                {
                    aboveComments = comments;
                    comments = null;
                }
                else
                {
                    aboveComments.AddRange(comments);
                    comments.Clear();
                }
            }

            SetModified();
        }

        #endregion

        #region Events

        /// <summary>
        /// Called with this builder when building starts.
        /// </summary>
        Action<BaseBuilder> onBuildStarted;

        public Action<BaseBuilder> OnBuildStarted { set => onBuildStarted = value; }

        #endregion

        /// <summary>
        /// The message names the missing member and the builder type, and the original exception
        /// becomes the inner one.
        /// </summary>
        protected InvalidOperationException GetMissingMemberException(ArgumentNullException ex) =>
            new(
                $"Member {ex.ParamName} must have a value using builder {GetType().FullName}.", ex);

    }
}
