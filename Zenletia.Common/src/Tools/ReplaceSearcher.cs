using System;
using Zenletia.Common.AST;
using Zenletia.Common.Tools;
using Zenletia.Common.Tools.Search;
using Zenletia.Common.Visitor;

namespace Zenletia.Common.Tools
{
    /// <summary>
    /// Analogous to the <see cref="Searcher{TVisitor, TDelegate, TState}"/> but
    /// using <see cref="ReplacerVisitor{TDelegate, TContext}"/> instead of (simple)
    /// <see cref="DelegatorVisitor{TNode, TDelegate, TSpecific, TContext}"/> and
    /// returning false and not throwing <see cref="SearchInterruptedException{T}"/>
    /// </summary>
    public abstract class ReplaceSearcher<TVisitor, TDelegate, TState> :
                            Searcher<TVisitor, TDelegate, TState>,
                                IReplaceSearcher<TState>
        where   TVisitor : ReplacerVisitor<TDelegate, TState>
        where   TDelegate : class, IAstDelegate<TState>
        where   TState : IReplaceState
    {
        /// <summary>
        /// Initializes the base part of a type derived from the right side
        /// of the specialization, providing the delegate provider that supports
        /// the whole replacer visitor and transmit it to
        /// </summary>
        /// <param name="provider">The delegate provider for the specialization type</param>
        protected ReplaceSearcher(IDelegateProvider<IAst, TDelegate> provider) : base(provider)
        {
        }

        #region Hidden from API use

        /// <summary>
        /// Hides the void overloads of the base searcher; they always throw, because results come
        /// back as a bool and through ref.
        /// </summary>
        [Obsolete]
        public void Execute<T>(T ast, Traversal traversal, TState state)
        {
            throw new NotSupportedException("Use one of the boolean returning versions of the method");
        }

        [Obsolete]
        public void Execute<T>(T ast, Traversal traversal)
        {
            throw new NotSupportedException("Use one of the boolean returning versions of the method");
        }

        #endregion

        /// <summary>
        /// Execute the visitor search using the specified traversal and without passing anything more than
        /// the context
        /// </summary>
        /// <typeparam name="T">Any IAst subtype</typeparam>
        /// <param name="ast">The tree root</param>
        /// <param name="traversal">Flags that indicate the direction the traversal must follow to explore children</param>
        /// <returns><c>true</c> when the tree was replaced.</returns>
        public bool Execute<T>(ref T ast, Traversal traversal) where T : class, IAst
        {
            // A default state is created here, so struct state types get one too.
            return Execute(ref ast, traversal, CreateDefaultState());
        }

        /// <summary>
        /// Execute the searcher/replacer with the defined traversal mode and a cooperative object (it could be the
        /// same of the context if it were a managed type, no structure)
        /// </summary>
        /// <typeparam name="T">Any IAst subtype</typeparam>
        /// <param name="ast">Tree root to start</param>
        /// <param name="traversal">Flags that indicate the direction the traversal must follow to explore children</param>
        /// <param name="state">Supports]corporation with the client algorithm</param>
        /// <returns><c>true</c> when the tree was replaced.</returns>
        public bool Execute<T>(ref T ast, Traversal traversal, TState state) where T : class, IAst
        {
            // A null root returns false without building a visitor.
            return ast != null && Execute(ref ast, InitState(ast, CreateVisitor(traversal, state == null ? CreateDefaultState() : state)));
        }

        /// <summary>
        /// Initializes the specialized visitor associated with the state instance    
        /// </summary>
        /// <param name="ast">The root node</param>
        /// <param name="visitor">The visitor should be the same type as the one represented by </param>
        /// <returns>The context for the search</returns>
        /// <exception cref="InvalidOperationException">
        /// When the state is being used by other search 
        /// </exception>

        internal TState InitState(IAst ast, TVisitor visitor)
        {
            if (visitor != null)
            {
                var context = visitor.Context;
                var r_state = context.ReplaceState;

                // A state serves only one search at a time; its visitor link is cleared in
                // Execute's finally, so a reused state must have finished its previous run.
                if (r_state.Visitor != null)
                    throw new InvalidOperationException("The state object is busy");

                r_state.SetVisitor(visitor);
                // The root is stored in the state so a replacement of the root itself shows up as
                // a changed root after the visit.
                r_state.root = ast;
                r_state.InitTracker(ast as ICompound);

                return visitor.Context;
            }
            return default(TState);
        }

        /// <summary>
        /// Executes an accept operation in the root node when the visitor
        /// is our search visitor and there is a replacement commitment.
        /// 
        /// After the search is completed, the visitor is detached from
        /// the state
        /// </summary>
        /// <typeparam name="T">Any IAst subtype</typeparam>
        /// <param name="ast">IAst tree root</param>
        /// <param name="state">Usually the same as the context, but
        /// this is provided in case of the structure problem</param>
        /// <returns>true if the tree is changed, otherwise false</returns>
        internal bool Execute<T>(ref T ast, TState state) where T : class, IAst
        {
            
            if (state != null)
            {
                var rvis = state.ReplaceState.Visitor as TVisitor;

                try
                {
                    ast.Accept(rvis);
                    // Did the replacement??
                    var  repl = state.ReplaceState.root;

                    if (repl != ast)
                    {
                        // A replacement of another type would not fit the caller's reference, so
                        // it throws; a null replacement is allowed and sets the root to null.
                        if (repl != null && !(repl is T))
                            throw new InvalidOperationException("Node of type " + repl.GetType().FullName +
                                " can't replace node of type " + typeof(T).FullName);

                        ast = repl as T;
                        return true;
                    }
                }
                finally
                {
                    // Runs even when the visit throws, so the state can take part in a later
                    // search.
                    state.ReplaceState.SetVisitor(null);
                    state.ReplaceState.CleanUp();

                    OnVisitorUnset(rvis);
                }
            }

            return false;
        }
    }


    /// <summary>
    /// Another specialization of the searcher algorithm using
    /// <see cref="ReplacerVisitor{TDelegate, TContext}"/>.
    /// 
    /// For this, client crafts a <see cref="Tools.Search.SpecDef{TContext}"/> and
    /// rises the <see cref="Spec"/> property to create the <see cref="Searcher{TDelegate, TContext}"/>
    /// </summary>
    /// <typeparam name="TVisitor">The specific visitor type</typeparam>
    /// <typeparam name="TState">The -structure- state type</typeparam>
    public abstract class ReplaceSearcher<TVisitor, TState> :
                            ReplaceSearcher<TVisitor, IAstDelegate<TState>, TState>
        where   TVisitor : ReplacerVisitor<IAstDelegate<TState>, TState>
        where   TState : IReplaceState

    {
        private Search.SpecDef<TState>                      spec;

        internal ReplaceSearcher(IDelegateProvider<IAst, IAstDelegate<TState>> provider)
            : base(provider)
        {
        }

        #region Searcher portions

        /// <summary>
        /// Sets the specification defitions for defining the search parameters in
        /// the derived <see cref="Searcher{TDelegate, TContext}.Provider"/>
        /// </summary>
        public Search.SpecDef<TState>                   Spec
        {
            set
            {
                // The spec can be set only once; InitProvider clears it after use.
                if( spec != null )
                    throw new InvalidOperationException("Spec already set");
                spec = value;
            }
        }

        protected override IDelegateProvider<IAst, IAstDelegate<TState>> InitProvider()
        {
            if( spec == null )
                throw new InvalidOperationException("Both Delegate provider and Spec have not been set");
            try
            {
                // The spec's delegates are read once here and the spec is released in finally,
                // whether or not creation succeeds.
                return new AstDelegateProvider<TState>(spec.Delegates);
            }
            catch(InvalidOperationException e )
            {
                throw new InvalidOperationException(
                    "Exception creating TypeDelegateProvider for " + GetType().FullName + ": " + e.Message, e);
            }
            finally
            {
                spec = null;
            }
        }

        #endregion
    }
    /// <summary>
    /// Replace searcher over the delegates of its <see cref="ReplaceSearcher{TVisitor, TState}.Spec"/>.
    /// </summary>
    /// <typeparam name="TState">The state type</typeparam>
    public class ReplaceSearcher<TState> :
                            ReplaceSearcher<ReplacerVisitor<IAstDelegate<TState>, TState>, TState>
        where   TState : IReplaceState
    {
        public ReplaceSearcher() : base(null)
        {
        }

        protected override ReplacerVisitor<IAstDelegate<TState>, TState> CreateVisitorImpl(Traversal traversal, TState state)
            => new ReplacerVisitor<IAstDelegate<TState>, TState>(GetProvider(), state, traversal);
    }

    /// <summary>
    /// Replace searcher with a <see cref="ReplaceState"/> state.
    /// </summary>
    public class ReplaceSearcher : ReplaceSearcher<ReplaceState>
    {
        /// <summary>
        /// Runs in pre-order, left to right.
        /// </summary>
        /// <returns><c>true</c> when the tree was replaced.</returns>
        public bool Execute<T>(ref T ast) where T : class, IAst
            => Execute(ref ast, Traversal.PreOrderLeftRight);
    }
}
