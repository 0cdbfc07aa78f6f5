using Zenletia.Common.AST;

namespace Zenletia.Common.Tools
{
    /// <summary>
    /// This class implements an algorithm for decide whether an expression requires nesting
    /// given an operator and it is use in a search-replace algorithm using results
    /// of type <see cref="VisitResult.Replace"/>.
    /// Order of priority are expressed as integers.
    /// </summary>
    /// <typeparam name="TExpr">The expression type</typeparam>
    /// <typeparam name="TOperator">The operator type</typeparam>
    public abstract class PrecedenceVerifier<TExpr, TOperator> where TExpr : IAst
    {
        public enum Associativity
        {
            LeftToRight = 0,
            RightToLeft = 1
        }

        protected abstract void GetPrecedence(TExpr expr, out int precedence);

        /// <summary>
        /// Higher numbers bind tighter; an operator and an expression are compared on the same
        /// scale.
        /// </summary>
        protected abstract void GetPrecedence(TOperator @operator, out int precedence, out Associativity associativity);
        
        /// <summary>
        /// Decides whether an expression (nested binary expressions) is acceptable for substitute
        /// at a place where <paramref>op</paramref> makes the effect of restricting
        /// the expression type.
        /// </summary>
        /// <remarks>
        ///     <code>if( !exprIsOnLeft ) expr = expr + op;</code>
        /// The above code is nothing but convenient: rather being a match for an expression anywhere,
        /// i.e. <c> (a + expr) </c> implies that if expr becomes <c>(x * y) = t</c>, the current
        /// operator applies only to (x * y).
        /// </remarks>
        /// <param name="expr">The expression the operator applies to</param>
        /// <param name="op">The operator</param>
        /// <param name="exprIsOnLeft"><c>true</c> when the operator is binary and is on the right-hand-side</param>
        public void Check(ref TExpr expr, TOperator op, bool exprIsOnLeft)
        {
            int             operatorPrecedence,
                            exprPrecedence;
            Associativity   associativity;

            GetPrecedence(expr, out exprPrecedence);
            GetPrecedence(op, out operatorPrecedence, out associativity );

            // A looser-binding expression under a tighter operator has to be bracketed, for
            // example a + b used as the operand of *.
            if( operatorPrecedence > exprPrecedence )
                expr = Nest(expr);
            else if( operatorPrecedence == exprPrecedence )
            {
                bool            moreNest;

                // At equal precedence associativity decides: a left operand of a right-associative
                // operator, or a right operand of a left-associative one, needs brackets, for
                // example a - (b - c).
                if( exprIsOnLeft )
                    moreNest = associativity == Associativity.RightToLeft;
                else
                    moreNest = associativity == Associativity.LeftToRight;

                if( moreNest )
                    expr = Nest(expr);
            }
        }

        /// <summary>
        /// Creates a brackted expression, so it has the maximum precedence
        /// </summary>
        /// <param name="expr"></param>
        /// <returns></returns>
        protected abstract TExpr Nest(TExpr expr);
    }
}
