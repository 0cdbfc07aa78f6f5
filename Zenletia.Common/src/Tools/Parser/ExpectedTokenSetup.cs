/*
 * Describes a token that the parser expects, with its code, expression kind, token kind, text and
 * a set of surrogate kinds.
 */
using System.Collections.Immutable;
using Zenletia.Parsers.Coco;
using Zenletia.Common.Store;
using System.Diagnostics.CodeAnalysis;
using Zenletia.Common.AST;
using Zenletia.Matchine.Runtime.MatchingData;

namespace Zenletia.Common.Tools.Parser
{  
    public class ExpectedTokenSetup
    {
        public readonly int Code;
        public readonly string ExprKind;
        public readonly int Kind;
        public readonly string Text;
        public readonly ImmutableHashSet<int> Surrogates;

        public ExpectedTokenSetup(int code, string exprKind, int kind, string text, ImmutableHashSet<int> surrogates)
        {
            Code = code;
            ExprKind = exprKind;
            Kind = kind;
            this.Text = text;
            this.Surrogates = surrogates;
        }

        /// <summary>
        /// Returns a memberwise copy of tk with its kind and text replaced by this setup's, leaving
        /// position and other fields as they were in tk.
        /// </summary>
        internal Token Clone(Token tk)
        {
            tk = tk.MemberwiseClone();
            tk.kind = Kind;
            tk.val = this.Text;
            return tk;
        } 
    }
}
