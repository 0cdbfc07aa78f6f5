/*
 * Holds the settings for one recovery method in read-only fields that the constructor sets once.
 * With never changes an instance: it builds a new one from each non-null argument and keeps the
 * current value for every argument left null.
 */
using System.Collections.Immutable;
using Zenletia.Parsers.Coco;
using Fragment = Zenletia.Matchine.Runtime.Collections.Fragment<Zenletia.Parsers.Coco.Token>;

namespace Zenletia.Common.Tools.Parser
{
    /// <summary>
    /// Immutable configuration for a recovery method.
    /// </summary>
    public class RecoverySetup
    {
        public readonly int Code;
        public readonly string ExprKind;
        public readonly StartSet Start;
        public readonly FollowSet Follow;
        public readonly NestingPairs Nesting;
        public readonly bool ConsumeFollow;

        public RecoverySetup(
            int code,
            string exprKind,
            StartSet start,
            FollowSet follow,
            NestingPairs nesting,
            bool consumeFollow = false)
        {
            Code = code;
            ExprKind = exprKind;
            Start = start;
            Follow = follow;
            Nesting = nesting;
            ConsumeFollow = consumeFollow;
        }

        /// <summary>
        /// A null argument means "keep the current value", so With cannot set ExprKind back to
        /// null. For example, With(code: 5) copies every field except Code.
        /// </summary>
        public RecoverySetup With(
            int? code = null,
            string exprKind = null,
            StartSet? start = null,
            FollowSet? follow = null,
            NestingPairs? nesting = null,
            bool? consumeFollow = null) =>
            new RecoverySetup(
                code ?? Code,
                exprKind ?? ExprKind,
                start ?? Start,
                follow ?? Follow,
                nesting ?? Nesting,
                consumeFollow ?? ConsumeFollow);
    }
}
