using Miberia.Common.Collections;
using Miberia.Common.Events;
using Zenletia.Common.AST;
using Zenletia.Common.Tools.Composition;
using Zenletia.Common.Tools.Search;
using Zenletia.Common.Visitor;
using System;
using System.Threading;

namespace Zenletia.Common.Tools
{
	/// <summary>
	/// Search state shared with a search engine; it holds at most one visitor at a time and can
	/// optionally track the chain of enclosing compound nodes.
	/// </summary>
	public class SearchState: ISearchState, ICompositeAwareContext
	{
		/// <summary>
		/// Gets the <see cref="IDelegatorVisitor{TVisitable}"/> of <see cref="IAst"/>
		/// linked to this state.
		/// </summary>
		public IDelegatorVisitor<IAst> Visitor => visitor;
		private IDelegatorVisitor<IAst> visitor;

		/// <summary>
		/// Sets/removes the visitor used by the search engine that is using this state instance.
		/// </summary>
		/// <remarks>
		/// The visitor is set/unset automatically by internal search implementations.
		/// This implementations allow you to store the same instance over multiple search engines.
		/// </remarks>
		/// <exception cref="InvalidOperationException">The state object is busy.</exception>
		internal virtual void SetVisitor(IDelegatorVisitor<IAst> visitor)
		{
			if (visitor != null)
			{
				// A second engine may not attach while one is already attached; passing null first
				// releases the state.
				if (this.visitor != null)
					throw new InvalidOperationException("The state object is busy");

				// Parent tracking hooks are wired only when tracking was enabled before the
				// visitor is attached.
				if (parents != null && visitor is IDelegatorVisitorWithEvents<IAst, SearchState> v)
					SetupParentsTrackig(v);

				SetupVisitor(visitor);
			}
			else
			{
				// Handlers are removed from the old visitor before it is replaced, so a reused
				// state does not push or pop twice.
				if (beforeChildren != null && parents != null && this.visitor is IDelegatorVisitorWithEvents<IAst, SearchState> v)
				{
					v.BeforeChildrenEvent -= beforeChildren;
					v.AfterChildrenEvent -= afterChildren;
				}

				UnsetVisitor(this.visitor);
			}

			this.visitor = visitor;
		}

		private VisitHandler<IAst, SearchState> beforeChildren, afterChildren;

		protected virtual void SetupVisitor(IDelegatorVisitor<IAst> visitor) { }
		protected virtual void UnsetVisitor(IDelegatorVisitor<IAst> visitor) { }

		/// <summary>
		/// Sets the event aggregator which the state object will use to publish events.
		/// </summary>
		/// <remarks>
		/// The events are published automatically by internal search implementations.
		/// This implementations allow you to store the same instance over multiple search engines.
		/// </remarks>
		public EventAggregator Events { set { if (value != null) PublishEvents(value); } }

		protected virtual void PublishEvents(EventAggregator events) { }


		private protected virtual void SetupParentsTrackig(IDelegatorVisitorWithEvents<IAst, SearchState> v)
		{
			// A compound is pushed before its children are visited and popped after them, so the
			// top of the stack is the parent of the node being visited.
			beforeChildren = (node, ctx) =>
			{
				if (node.Kind == AstKind.Compound)
				{
					ctx.parents.Push((Compound)node);
				}
			};
			afterChildren = (node, ctx) =>
			{
				if (node.Kind == AstKind.Compound)
				{
					ctx.parents.Pop();
				}
			};
			v.BeforeChildrenEvent += beforeChildren;
			v.AfterChildrenEvent += afterChildren;
		}


		#region ISearchState implementation
		SearchState ISearchState.SearchState => this;
		#endregion
		#region Parent/parents tracking
		protected ArrayList<Compound> parents;

		public void EnableParentTracking()
		{
			// Once a visitor is attached, tracking can be enabled only while it is stopped;
			// otherwise pushes and pops would be unbalanced. In any other case the call has no
			// effect.
			if (parents == null)
				if (visitor == null)
					parents = new ArrayList<Compound>(true);
				else if (visitor.IsStopped && visitor is IDelegatorVisitorWithEvents<IAst, SearchState> v)
				{
					parents = new ArrayList<Compound>(true);
					SetupParentsTrackig(v);
				}
		}


		public Compound Parent
		{
			get
			{
				if (parents == null)
					throw new InvalidOperationException("Parent tracking is not enabled.");
				// Null means the visited node has no enclosing compound, for example at the root.
				return (parents.Count > 0) ? parents.Peek() : null;
			}
		}

		public ArrayList<Compound>.Array GetParents()
		{
			if (parents == null)
				throw new InvalidOperationException("Parent tracking is not enabled.");
			return parents.GetArray();
		}
		#endregion

		#region Cancelation
		protected CancellationToken cancellationToken;
		public CancellationToken CancellationToken
		{
			set
			{
				// Cancelling the token stops the visitor that is attached when cancellation fires,
				// not when the token was set.
				if (value.CanBeCanceled)
					value.Register(() => Visitor?.Stop(true));
				cancellationToken = value;
			}
		}
		#endregion

		#region ICompositeAwareContext implementation
		bool ICompositeAwareContext.IsEnabled(object @delegate, CompositeDelegateContext context) => true;

		public KeySelector KeySelector { get; set; }
		#endregion
	}
}
