/*
 * Tracks which AST builders need rebuilding and links builders into an owner tree. Marking a
 * builder modified also marks the owners above it, and Build calls BuildImpl only on builders
 * marked modified, otherwise returning the stored node. Each member holds either a finished node
 * or a child builder. MemberProxy reaches a member through a ref-returning accessor, so its edits
 * land in the owner's field. Child builders are made lazily by GetBuilder, which attaches them as
 * owned and drops the old node.
 */
using Zenletia.Common.Tools;
using System.Runtime.CompilerServices;

namespace Zenletia.Common.AST
{
	using IBaseBuilder = BaseBuilder.IBaseBuilder;

	public abstract partial class BaseBuilder
	{
		/// <summary>
		/// 0 when clean and 1 when modified; it is an int so SetModified can flip it with
		/// Interlocked.CompareExchange.
		/// </summary>
		private int modified;
		/// <summary>
		/// Set once through Owner, or replaced through ReplaceOwner; SetModified and GetOwner walk
		/// this chain.
		/// </summary>
		private BaseBuilder owner;

		public ICopyTrackerTokenSource CopyTrackerToken { get; set; }

		protected internal void SetModified()
		{
			// Walks up the owner chain marking each builder. It stops at null, at a builder
			// already marked, or where the compare-exchange finds another thread got there first.
			// Example: with child, parent and root all clean, all three become modified; if parent
			// was already modified, only child changes.
			for (var current = this;
				current != null && current.modified == 0 && Interlocked.CompareExchange(ref current.modified, 1, 0) == 0;
				current = current.owner) ;
		}

		internal void ResetModified()
		{
			// Clears only this builder; owners keep their flag until their own Build runs.
			modified = 0;
		}

		public bool IsModified { get { return modified == 1; } }

		public BaseBuilder Owner
		{
			get { return owner; }
			// An owner may be assigned once: assigning the same owner again is allowed, and a
			// different one throws. A builder that is already modified passes that on to its new
			// owner, so a builder with a null origin marks its parent as soon as it is attached.
			internal set
			{
				if (value == null) throw new ArgumentNullException(nameof(value));
				if (owner != null && owner != value) throw new ArgumentException("Builder already has an owner");
				if (IsModified) value.SetModified();
				owner = value;
			}
		}

		/// <summary>
		/// The search starts at the owner, so this builder itself is never returned, unlike the
		/// static overload, which tests start first.
		/// </summary>
		public TOwner GetOwner<TOwner>(Func<TOwner, bool> predicate = null) => GetOwner<TOwner>(Owner, predicate);

		/// <summary>
		/// The first builder from start up the owner chain that is a TOwner and passes the
		/// predicate, or default when none does.
		/// </summary>
		public static TOwner GetOwner<TOwner>(BaseBuilder start, Func<TOwner, bool> predicate)
		{
			for (var builder = start; builder != null; builder = builder.owner)
				if (builder is TOwner owner && (predicate == null || predicate(owner)))
					return owner;
			return default;
		}

		internal void ReplaceOwner(BaseBuilder value)
		{
			// Unlike the Owner setter, this accepts null or any replacement, but it still carries
			// the modified flag over to a non-null owner.
			if (IsModified && value != null) value.SetModified();
			owner = value;
		}

		protected static MemberProxy<TAst> CreateMemberProxy<TOwner, TAst>(TOwner owner,
			MemberAccessor<TAst, TOwner> accessor)
				where TOwner : BaseBuilder, IBaseBuilder
				where TAst : class, ICompound
			=> new MemberProxy<TOwner, TAst>(owner, accessor);

		/// <summary>
		/// Binds one member field of an owner: accessor returns a ref into the owner's Member
		/// struct, so writes made through it change that field in place.
		/// </summary>
		internal class MemberProxy<TOwner, TAst>(TOwner owner, MemberAccessor<TAst, TOwner> accessor) : MemberProxy<TAst>
			where TOwner : BaseBuilder, IBaseBuilder
			where TAst : class, ICompound
		{
			public override BaseBuilder Owner { get { return owner; } }

			public override bool IsSet
			{
				get
				{
					var member = accessor(owner);
					return member.IsSet;
				}
			}

			public override TAst Value
			{
				internal get
				{
					// Reads a copy and returns the stored node without running a pending builder.
					var member = accessor(owner);
					return member.Value;
				}
				set
				{
					// Taken by ref so that SetValue updates the owner's field rather than a copy.
					ref var member = ref accessor(owner);
					member.SetValue(value, owner);
				}
			}

			public override void SetBuilder<TBuilder>(TBuilder builder)
			{
				ref var member = ref accessor(owner);
				member.SetBuilder(builder, owner);
			}

			internal override IAstBuilder<TAst> Builder
			{
				get
				{
					var member = accessor(owner);
					return member.Builder;
				}
			}

			private protected override TBuilder GetBuilder<TNode, TBuilder>(IBuilderFactory<TNode, TBuilder> factory)
			{
				// The owner reuses or creates the child builder and clears the stored node.
				ref var member = ref accessor(owner);
				return owner.GetBuilder(factory, ref member);
			}
		}

		/// <summary>
		/// Holds a member as a finished node, a builder that produces it, or both after SetBuilder
		/// or GetValue.
		/// </summary>
		protected internal struct Member<T>
			where T : IAst
		{
			public T Value;
			public IAstBuilder<T> Builder;

			internal bool IsSet => Value != null || Builder != null;

			public void SetValue(T value, BaseBuilder owner)
			{
				Value = value;
				// Marks the owner before dropping the builder, so the owner's next Build picks up
				// the new value.
				owner.SetModified();
				Builder = null;
			}

			/// <summary>
			/// When a builder is present it is built on every call and the result is cached into
			/// Value; the builder itself is kept.
			/// </summary>
			public T GetValue() => Builder == null ? Value : Value = Builder.Build();

			public void SetBuilder(IAstBuilder<T> builder, BaseBuilder owner)
			{
				// Value is left as it was, and GetValue will prefer the builder.
				Builder = builder;
				owner.SetModified();
			}
		}

		protected internal delegate ref Member<TAst> MemberAccessor<TAst, TOwner>(TOwner builder)
			where TAst : IAst;

		/// <summary>
		/// Lets a MemberProxy, which only knows TOwner, call the owner's generic builder factory
		/// and comment hook.
		/// </summary>
		protected internal interface IBaseBuilder
		{
			TBuilder GetBuilder<TAst, TNodeParam, TBuilder>(
				IBuilderFactory<TNodeParam, TBuilder> factory,
				ref Member<TAst> node)
					where TAst : class, IAst
					where TNodeParam : class, TAst
					where TBuilder : BaseBuilder, IAstBuilder<TNodeParam>;

			void AddComments(ref List<IComment> comments, bool atEnd);
		}
	}

	public abstract class BaseBuilder<T> : BaseBuilder, IBuilder<T>, IBaseBuilder
	{
		/// <summary>
		/// The node this builder started from, replaced by each node Build produces.
		/// </summary>
		private T origin;

		internal abstract void AddComments(ref List<IComment> comments, bool atEnd);

		protected abstract T BuildImpl();

		// Constructor
		protected BaseBuilder(T origin)
		{
			this.origin = origin;
			// With no starting node the builder counts as modified, so the first Build calls
			// BuildImpl.
			if (origin == null) SetModified();
		}

		// Properties
		protected T Origin
		{
			get { return origin; }
		}

		// Method
		public T Build()
		{
			// After a rebuild the flag is cleared, so repeated Build calls reuse the result until
			// something marks this builder again.
			if (IsModified)
			{
				BuildStarted();
				origin = BuildImpl();
				ResetModified();
			}
			// CompleteBuild runs on every Build with a non-null node, even when nothing changed,
			// and its result replaces the stored node.
			if (origin != null)
				origin = CompleteBuild(origin);
			return origin;
		}

		private protected virtual void BuildStarted() { }
		private protected virtual T CompleteBuild(T node) => node;

		// Helpers
		protected TBuilder GetBuilder<TNodeField, TNodeParam, TBuilder, TBuilderField>(
			IBuilderFactory<TNodeParam, TBuilder> factory,
			ref TNodeField node,
			ref TBuilderField builderField)
				where TNodeField : class
				where TNodeParam : class, TNodeField
				where TBuilder : BaseBuilder<TNodeParam>, TBuilderField
				where TBuilderField : IBuilder<TNodeField>
		{
			// Reuses a builder already in the field and otherwise creates one from the node. A
			// node that is not a TNodeParam reaches the factory as null. The node field is then
			// cleared, so from here on the member's content comes only from the builder.
			if (builderField is not TBuilder builder)
			{
				builderField = (TBuilder)(builder = factory.CreateBuilder(node as TNodeParam));
				// If the new builder started from null it is already modified, so attaching it
				// marks this builder modified too.
				builder.Owner = this;
				node = null;
			}
			return builder;
		}

		TBuilder IBaseBuilder.GetBuilder<TAst, TNodeParam, TBuilder>(IBuilderFactory<TNodeParam, TBuilder> factory, ref Member<TAst> member)
		{
			// Same scheme as the helper above, applied to a Member struct.
			if (member.Builder is not TBuilder builder)
			{
				member.Builder = builder = factory.CreateBuilder(member.Value as TNodeParam);
				builder.Owner = this;
				member.Value = default;
			}
			return builder;
		}

		void IBaseBuilder.AddComments(ref List<IComment> comments, bool atEnd) => AddComments(ref comments, atEnd);

		/// <summary>
		/// These builders are attached at creation, so SetModified on them reaches this builder.
		/// </summary>
		protected SequenceBuilder<TItem> CreateSequenceBuilder<TItem>(Sequence<TItem> sequence)
			where TItem : class, IAst => new SequenceBuilder<TItem>(sequence) { Owner = this };
		protected ChoiceBuilder<T1, T2> CreateChoiceBuilder<T1, T2>(Choice<T1, T2> choice) where T1 : class, IAst where T2 : class, IAst => new ChoiceBuilder<T1, T2>(choice) { Owner = this };
		protected ChoiceBuilder<T1, T2, T3> CreateChoiceBuilder<T1, T2, T3>(Choice<T1, T2, T3> choice) where T1 : class, IAst where T2 : class, IAst where T3 : class, IAst => new ChoiceBuilder<T1, T2, T3>(choice) { Owner = this };
		protected SequenceBuilder<TItem, TSep> CreateSequenceBuilder<TItem, TSep>(Sequence<TItem, TSep> sequence)
			where TItem : class, IAst
			where TSep : Atom
		{
			return new SequenceBuilder<TItem, TSep>(sequence) { Owner = this };
		}
	}
}
