/*
 * Runs a search over an AST by building a fresh visitor for each Execute call from a delegate
 * provider and a search state, then letting the root node accept it. An optional init callback
 * runs on each new visitor before traversal. The state is bound to the visitor only while the
 * traversal runs and is unbound in a finally block, after which an optional unset callback runs.
 * The provider is either passed in or built lazily, once, by InitProvider; Searcher<TContext>
 * builds it from a Spec that must be set before the first Execute.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Visitor;
using System;

namespace Zenletia.Common.Tools
{
    public abstract class Searcher<TVisitor,TDelegate,TState>
        where TVisitor:class,IDelegatorVisitor<IAst,TDelegate,IAst,TState>
        where TDelegate : class, IAstDelegate<TState>
        where TState:ISearchState
    {
        /// <summary>
        /// Null when no provider is passed in; filled once by GetProvider.
        /// </summary>
        private IDelegateProvider<IAst, TDelegate> provider;

        internal Searcher(IDelegateProvider<IAst,TDelegate> provider)
        {
            this.provider = provider;
        }
        public void Execute<T>(T ast, Traversal traversal) where T : class, IAst
        {
            this.Execute<T>(ast, traversal, CreateDefaultState());
        }

        public void Execute<T>(T ast, Traversal traversal,TState state) where T : class, IAst
        {
            // A null ast does nothing: no state is created and no visitor is built.
            if (ast != null)
            {
                // A null state is replaced with a default one, so callers may pass null to get a
                // fresh state.
                if (state == null)
                    state = CreateDefaultState();
                Execute<T>(ast, CreateVisitor(traversal, state));
            }
        }

        protected internal virtual TState CreateDefaultState()
        {
            // Looks up a constructor for TState at run time; when none is found or it yields null,
            // default(TState) is returned.
            var ctor = InitializerSupport.GetConstructor(typeof(TState));
            var state= ctor?.Invoke();
            if (state != null)
                return (TState)state;
            return default;
        }

        internal void Execute<T>(T ast, TVisitor visitor) where T : class, IAst
        {
            if (visitor != null)
            {
                // The state is given the visitor before Accept and cleared in finally, so it
                // refers to the visitor only during this traversal, even when a callback throws.
                var state = visitor.Context.SearchState;
                state.SetVisitor(visitor);
                try
                {
                    ast.Accept(visitor);
                }
                finally
                {
                    state.SetVisitor(null);
                    // The unset callback runs after the state has been cleared.
                    OnVisitorUnset(visitor);
                }
            }
        }

        private Action<TVisitor> initDelegate;
        /// <summary>
        /// Set-only; the action runs on every visitor right after CreateVisitorImpl builds it and
        /// before traversal starts.
        /// </summary>
        public Action<TVisitor> InitVisitor { set => initDelegate = value; }
        internal TVisitor CreateVisitor(Traversal traversal, TState state)
        {
            TVisitor visitor = CreateVisitorImpl(traversal, state);
            initDelegate?.Invoke(visitor);
            return visitor;
        }
        protected abstract TVisitor CreateVisitorImpl(Traversal traversal, TState state);

        private Action<TVisitor> unsetDelegate;
        public Action<TVisitor> UnsetVisitor { set => unsetDelegate = value; }
        internal void OnVisitorUnset(TVisitor visitor)
        {
            unsetDelegate?.Invoke(visitor);
        }

        /// <summary>
        /// Lock object, created on first need by GetProvider.
        /// </summary>
        object lck;
        protected IDelegateProvider<IAst, TDelegate> GetProvider()
        {
            if (provider == null)
            {
                // CompareExchange makes every thread lock on the same object even if several race
                // to create it; the second null check under the lock makes InitProvider run at
                // most once per successful build.
                System.Threading.Interlocked.CompareExchange(ref lck, new object(), null);
                lock (lck)
                {
                    if (provider == null)
                        provider = InitProvider();
                }
            }
            return provider;
        }

        /// <summary>
        /// Subclasses constructed without a provider must override this, or GetProvider throws
        /// NotSupportedException.
        /// </summary>
        protected virtual IDelegateProvider<IAst, TDelegate> InitProvider() => throw new NotSupportedException();
    }

    public class Searcher<TContext>:Searcher<IDelegatorVisitor<IAst, IAstDelegate<TContext>,IAst,TContext>, IAstDelegate<TContext>, TContext>
        where TContext : ISearchState
    {
        /// <summary>
        /// With no provider given, Spec must be set before the first Execute.
        /// </summary>
        public Searcher() : this(null)
        {
        }
        public Searcher(IDelegateProvider<IAst, IAstDelegate<TContext>> provider) :base(provider)
        {
        }

        /// <summary>
        /// Each call builds a new AstVisitor that shares the one cached provider.
        /// </summary>
        protected override IDelegatorVisitor<IAst, IAstDelegate<TContext>, IAst, TContext> CreateVisitorImpl(Traversal traversal, TContext ctx)
            => new AstVisitor<TContext>(GetProvider(), ctx,traversal);

        private Search.SpecDef<TContext> spec;

        /// <summary>
        /// Sets the delegates the provider is built from, once; the spec is released when the
        /// provider is built.
        /// </summary>
        public Search.SpecDef<TContext> Spec
        {
            set
            {
                // A second assignment before the provider is built throws. Once the provider
                // exists, the field is null again, so a later assignment is accepted but never
                // read, because InitProvider is not called again.
                if (spec != null)
                    throw new InvalidOperationException("Spec already set");
                spec = value;
            }
        }

        protected override IDelegateProvider<IAst, IAstDelegate<TContext>> InitProvider()
        {
            if (spec == null)
                throw new InvalidOperationException("Both Delegate provider and Spec have not been set");
            try
            {
                return new AstDelegateProvider<TContext>(spec.Delegates);
            }
            finally
            {
                // The spec is cleared even if building the provider throws; a later call then
                // fails with the "not been set" error rather than retrying the same spec.
                spec = null;
            }
        }
    }

    public class Searcher: Searcher<SearchState>
    {
        /// <summary>
        /// Passes a null provider, so Spec must be set before use.
        /// </summary>
        public Searcher() : base(null)
        {
        }

        public Searcher(IDelegateProvider<IAst, IAstDelegate<SearchState>> provider) : base(provider)
        {
        }

        /// <summary>
        /// Builds SearchState directly rather than through the run-time constructor lookup.
        /// </summary>
        protected internal override SearchState CreateDefaultState() => new SearchState();
    }
}
