/*
 * Static factories that wrap plain actions or functions into SearchDelegate objects for one node
 * type T, picking the concrete delegate class from the shape of the callback. Search overloads
 * take actions, and replace overloads take functions that return either one replacement node or an
 * array of them. Callbacks with no context parameter get TDefaultContext as the delegate's context
 * type, while callbacks that take a context carry their own TContext. Passing
 * before/after-children hooks, and optionally enter/exit hooks, selects the Full variants.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Tools;
using Zenletia.Common.Tools.Replace;
using Zenletia.Common.Tools.Search;
using System;

namespace Zenletia.Common.Tools
{
    /// <summary>
    /// TDefaultContext is the context type given to every delegate built from a callback that does
    /// not declare its own context type; it is constrained to IReplaceState.
    /// </summary>
    public class RSpec<TDefaultContext> where TDefaultContext : IReplaceState
    {

        #region Search

        /// <summary>
        /// T has to be given explicitly when the lambda's parameter is untyped, because C# cannot
        /// infer it from the lambda; for example New&lt;MyNode&gt;(n =&gt; ...) yields a
        /// SearchDelegate&lt;MyNode, TDefaultContext&gt;.
        /// </summary>
        public static SearchDelegate<T, TDefaultContext> New<T>(Action<T> visitAction) where T : class, IAst
        {
            return new ActionWoStateSearchDelegate<T, TDefaultContext>(visitAction);
        }

        /// <summary>
        /// Unlike the replace overloads, no IReplaceState constraint is placed on TContext here.
        /// </summary>
        public static SearchDelegate<T, TContext> New<T, TContext>(Action<T, TContext> visitAction) where T : class, IAst
        {
            return new ActionSearchDelegate<T, TContext>(visitAction);
        }

        /// <summary>
        /// The before- and after-children actions are required parameters, while the enter and exit
        /// hooks default to null; all five are passed on in the same order.
        /// </summary>
        public static SearchDelegate<T, TDefaultContext> New<T>(Action<T> visitAction, Action<T> beforeChildrenAction, Action<T> afterChildrenAction, Action<T> enterNodeAction = null, Action<T> exitNodeAction = null) where T : class, IAst
        {
            return new FullActionWoStateSearchDelegate<T, TDefaultContext>(visitAction, beforeChildrenAction, afterChildrenAction, enterNodeAction, exitNodeAction);
        }

        /// <summary>
        /// Same as the overload above, but every hook also receives the TContext instance.
        /// </summary>
        public static SearchDelegate<T, TContext> New<T, TContext>(Action<T, TContext> visitAction, Action<T, TContext> beforeChildrenAction, Action<T, TContext> afterChildrenAction, Action<T, TContext> enterNodeAction = null, Action<T, TContext> exitNodeAction = null) where T : class, IAst
        {
            return new FullActionSearchDelegate<T, TContext>(visitAction, beforeChildrenAction, afterChildrenAction, enterNodeAction, exitNodeAction);
        }

        #endregion

        #region Replace

        /// <summary>
        /// Chosen when the lambda returns a single TResult node; a lambda returning TResult[] binds
        /// to the array overloads further down instead.
        /// </summary>
        public static SearchDelegate<T, TDefaultContext> New<T, TResult>(Func<T, TResult> func) where T : class, IAst where TResult : class, IAst
        {
            return new FuncWoStateSearchReplaceDelegate<TDefaultContext, T, TResult>(func);
        }


        /// <summary>
        /// Context-taking single-result replace; here TContext must be an IReplaceState.
        /// </summary>
        public static SearchDelegate<T, TContext> New<T, TContext, TResult>(Func<T, TContext, TResult> func)
            where T : class, IAst
            where TContext : IReplaceState
            where TResult : class, IAst
        {
            return new FuncSearchReplaceDelegate<TContext, T, TResult>(func);
        }

        /// <summary>
        /// All four hooks receive the same TContext as the replace function.
        /// </summary>
        public static SearchDelegate<T, TContext> New<T, TContext, TResult>(Func<T, TContext, TResult> func, Action<T, TContext> beforeChildrenAction, Action<T, TContext> afterChildrenAction, Action<T, TContext> enterNodeAction = null, Action<T, TContext> exitNodeAction = null)
            where T : class, IAst
            where TContext : IReplaceState
            where TResult : class, IAst
        {
            return new FullFuncSearchReplaceDelegate<TContext, T, TResult>(func, beforeChildrenAction, afterChildrenAction, enterNodeAction, exitNodeAction);
        }

        /// <summary>
        /// Context-free single-result replace with hooks; the delegate's context type is
        /// TDefaultContext.
        /// </summary>
        public static SearchDelegate<T, TDefaultContext> New<T, TResult>(Func<T, TResult> func, Action<T> beforeChildrenAction, Action<T> afterChildrenAction, Action<T> enterNodeAction = null, Action<T> exitNodeAction = null)
            where T : class, IAst
            where TResult : class, IAst
        {
            return new FullFuncWoStateSearchReplaceDelegate<TDefaultContext, T, TResult>(func, beforeChildrenAction, afterChildrenAction, enterNodeAction, exitNodeAction);
        }

        /// <summary>
        /// The function and hooks take the context as a second parameter, yet only two type
        /// arguments are needed because the context type is fixed to TDefaultContext; it reuses the
        /// context-taking delegate class closed over TDefaultContext.
        /// </summary>
        public static SearchDelegate<T, TDefaultContext> New<T, TResult>(Func<T, TDefaultContext, TResult> func, Action<T, TDefaultContext> beforeChildrenAction, Action<T, TDefaultContext> afterChildrenAction, Action<T, TDefaultContext> enterNodeAction = null, Action<T, TDefaultContext> exitNodeAction = null)
            where T : class, IAst
            where TResult : class, IAst
        {
            return new FullFuncSearchReplaceDelegate<TDefaultContext, T, TResult>(func, beforeChildrenAction, afterChildrenAction, enterNodeAction, exitNodeAction);
        }

        /// <summary>
        /// Array form: the callback may return several nodes as TResult[], which selects the M
        /// delegate classes.
        /// </summary>
        public static SearchDelegate<T, TDefaultContext> New<T, TResult>(Func<T, TResult[]> func) where T : class, IAst where TResult : class, IAst
        {
            return new FuncWoStateMSearchReplaceDelegate<TDefaultContext, T, TResult>(func);
        }


        /// <summary>
        /// Context-taking array form; TContext must be an IReplaceState.
        /// </summary>
        public static SearchDelegate<T, TContext> New<T, TContext, TResult>(Func<T, TContext, TResult[]> func)
            where T : class, IAst
            where TContext : IReplaceState
            where TResult : class, IAst
        {
            return new FuncMSearchReplaceDelegate<TContext, T, TResult>(func);
        }

        /// <summary>
        /// Context-free array form with hooks, keyed on TDefaultContext.
        /// </summary>
        public static SearchDelegate<T, TDefaultContext> New<T, TResult>(Func<T, TResult[]> func, Action<T> beforeChildrenAction, Action<T> afterChildrenAction, Action<T> enterNodeAction = null, Action<T> exitNodeAction = null)
            where T : class, IAst
            where TResult : class, IAst
        {
            return new FuncWoStateMFullSearchReplaceDelegate<TDefaultContext, T, TResult>(func, beforeChildrenAction, afterChildrenAction, enterNodeAction, exitNodeAction);
        }


        /// <summary>
        /// Context-taking array form with hooks; every callback receives the same TContext.
        /// </summary>
        public static SearchDelegate<T, TContext> New<T, TContext, TResult>(Func<T, TContext, TResult[]> func, Action<T, TContext> beforeChildrenAction, Action<T, TContext> afterChildrenAction, Action<T, TContext> enterNodeAction = null, Action<T, TContext> exitNodeAction = null)
            where T : class, IAst
            where TContext : IReplaceState
            where TResult : class, IAst
        {
            return new FuncMFullSearchReplaceDelegate<TContext, T, TResult>(func, beforeChildrenAction, afterChildrenAction, enterNodeAction, exitNodeAction);
        }

        #endregion
    }

    /// <summary>
    /// Shorthand whose default context is ReplaceState, so RSpec.New&lt;T&gt;(action) yields a
    /// SearchDelegate&lt;T, ReplaceState&gt;.
    /// </summary>
    public class RSpec : RSpec<ReplaceState>
    {
    }
}
