/*
 * Records, during a prefix traversal, which builder slot should receive each source node's
 * transformed result, and handles nodes whose transformation failed or never happened. Init sets
 * the root target, and Init(ICompound) binds the root node to it. The SetTarget overloads map
 * nodes to slots and also file each node under the depth (parents.Count) at which it was mapped,
 * so Release can forget a whole level at once. GetTarget, TransferSlot and
 * CheckMissingTransformation take a node's pending mapping from the start or the end of its list,
 * depending on whether the visitor runs left-to-right. Failures turn decoration and source error
 * messages into a comment, which is added to a sequence builder or appended to the slot's default
 * value.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using Zenletia.Common.AST;
using Zenletia.Common.Store;
using Zenletia.Common.Tools.Composition;
using Zenletia.Common.Tools.Parser;
using Zenletia.Common.Tools.PrettyPrinter;
using Zenletia.Common.Visitor;
using Miberia.Common.Collections;
using Miberia.Common.Events;

namespace Zenletia.Common.Tools.Transform
{
	public class PrefixTransformContext : SearchContext, IPrefixTransformContext, IExtensibleAstDelegateContext
	{
		/// <summary>
		/// Stays a default struct until Init runs; its null Slot is what the check in
		/// Init(ICompound) detects.
		/// </summary>
		private TargetData rootTarget;
		/// <summary>
		/// Passed to OnMissingTarget and OnFailedTransformation; defaults to this context.
		/// </summary>
		private IPrefixTransformContext owner;
		/// <summary>
		/// Built lazily by GetErrorMessage; stays null until the first failure is reported.
		/// </summary>
		private ImmutableDictionary<ICompound, ImmutableArray<string>> errors;
		private EventPublisher<NodeTransformMissed> nodeTransformMissed;

		/// <summary>
		/// A node can hold several pending targets, and they are consumed in order.
		/// </summary>
		private readonly MultiMap<IAst, TargetData> nodeSlots = new MultiMap<IAst, TargetData>();
		/// <summary>
		/// Groups nodes by the traversal depth at which they were mapped, so Release can drop them
		/// together.
		/// </summary>
		private readonly MultiMap<int, IAst> levelNodes = new MultiMap<int, IAst>();

		public PrefixTransformContext(ExceptionHandler exceptionHandler) : base(exceptionHandler)
		{
		}

		public void Init<T>(IBuilderSlot<T> rootTarget, T defaultValue = default, IPrefixTransformContext owner = null) where T : Compound
		{
			if (rootTarget is null) throw new ArgumentNullException(nameof(rootTarget));

			// A null default leaves the setter null, so a failed node then writes nothing into a
			// single-value slot.
			this.rootTarget = new TargetData(rootTarget, defaultValue is null ? null : SetComments<T>.Instance, defaultValue);
			this.owner = owner ?? this;
		}

		public void Init<T>(ISequenceBuilder<T> rootTarget, IPrefixTransformContext owner = null) where T : class, ICompound
		{
			if (rootTarget is null) throw new ArgumentNullException(nameof(rootTarget));

			this.rootTarget = new TargetData(rootTarget, null, null);
			this.owner = owner ?? this;
		}

		internal void Init(ICompound root)
		{
			// Slot is null only while rootTarget is still default, meaning neither public Init
			// overload has run.
			if (rootTarget.Slot is null) throw new InvalidOperationException("Init has not beed called.");

			// Added directly rather than through SetSlot, so the root is not recorded in
			// levelNodes and Release does not drop it by depth.
			nodeSlots.Add(root, rootTarget);
		}

		PrefixTransformContext IPrefixTransformContext.PrefixTransformContext => this;

		public IBuilderSlot RootTarget => rootTarget.Slot;
		public BaseBuilder RootBuilder => rootTarget.Slot?.Owner;
		public UnsuccessfulTransformationCallback OnFailedTransformation { get; set; }
		public Action<IPrefixTransformContext, IAst> OnMissingTarget { get; set; }

		private void SetSlot(IAst node, in TargetData slot)
		{
			nodeSlots.Add(node, slot);
			// Depth is parents.Count at the time of the call; Release at that same depth removes
			// these mappings.
			levelNodes.Add(parents.Count, node);
		}

		public void SetTarget<T>(IAst node, IBuilderSlot<T> target, T defaultValue) where T : Compound
		{
			SetSlot(node, new TargetData(target, SetComments<T>.Instance, defaultValue));
		}

		public void SetTarget<T>(IAst node, ISequenceBuilder<T> target) where T : class, IAst
		{
			SetSlot(node, new TargetData(target, null, null));
		}

		public void SetTarget<T>(Sequence<T> nodes, IBuilderSlot target) where T : class, IAst
		{
			// Each item gets the same slot with no default setter, so a failed item gets a comment
			// only if the slot is a sequence.
			foreach (var node in nodes) SetSlot(node, new TargetData(target, null, null));
		}

		public void SetTarget<TItem, TSep>(Sequence<TItem, TSep> nodes, IBuilderSlot target) where TItem : class, IAst where TSep : Atom
		{
			foreach (var node in nodes) SetSlot(node, new TargetData(target, null, null));
		}

		public void SetTarget<TSourceItem, TTargetItem, TSequence>(Sequence<TSourceItem> nodes, SequenceBuilderBase<TTargetItem, TSequence> target, TTargetItem defaultValue) where TSourceItem : Compound where TTargetItem : Compound
		{
			// The sequence builder is wrapped in SequenceTarget so that each failed item can
			// contribute a default value, with its comment appended.
			foreach (var node in nodes) SetSlot(node, new TargetData(new SequenceTarget<TTargetItem, TSequence>(target), SetComments<TTargetItem>.Instance, defaultValue));
		}

		public void SetTarget<TTarget, TSequence>(IAst node, SequenceBuilderBase<TTarget, TSequence> target, TTarget defaultValue) where TTarget : Compound
		{
			SetSlot(node, new TargetData(new SequenceTarget<TTarget, TSequence>(target), SetComments<TTarget>.Instance, defaultValue));
		}

		internal bool GetTarget(IAst node, out TargetData target)
		{
			// With two targets set on the same node, s1 then s2, a left-to-right visitor takes s1
			// first, while the other direction takes s2 first.
			if (IsLeftRight)
			{
				if (nodeSlots.TakeFromStart(node, out target)) return true;
			}
			else
			{
				if (nodeSlots.TakeFromEnd(node, out target)) return true;
			}

			// On a miss, the owner is notified and false is returned, leaving target at its
			// default.
			OnMissingTarget?.Invoke(owner, node);

			return false;
		}

		internal void Release()
		{
			// Drops every mapping recorded at the current depth, including mappings that were
			// never taken.
			if (levelNodes.TryGetValue(parents.Count, out IEnumerable<IAst> nodes))
			{
				foreach (var node in nodes) nodeSlots.Remove(node);

				levelNodes.Remove(parents.Count);
			}
		}

		internal void TransferSlot(IAst node, IAst child)
		{
			if (IsLeftRight)
			{
				// Moves one pending mapping from node to child and files it at the current depth;
				// if node has none, nothing happens.
				if (nodeSlots.TakeFromStart(node, out var target)) SetSlot(child, target);
			}
			else
			{
				if (nodeSlots.TakeFromEnd(node, out var target)) SetSlot(child, target);
			}
		}

		protected override void PublishEvents(EventAggregator events)
		{
			base.PublishEvents(events);

			events.Publish(out nodeTransformMissed, GetType());
		}

		internal void CheckMissingTransformation(Compound node)
		{
			TargetData target;

			if (IsLeftRight)
			{
				// Nothing is reported unless a mapping is still pending for the node.
				if (!nodeSlots.TakeFromStart(node, out target)) return;
			}
			else
			{
				if (!nodeSlots.TakeFromEnd(node, out target)) return;
			}

			nodeTransformMissed?.Handler?.Invoke(this, node);

			// No exception is available here, so the callback receives null.
			FailedTransformation(node, target, null);
		}

		internal void FailedTransformation(Compound node, in TargetData target, Exception exception)
		{
			ref ItemData item = ref CurrentItem;
			var message = GetDecorationMessage(node, ref item);
			var errors = GetErrorMessage(node, ref this.errors, ref item);
			ImmutableArray<String> lines;

			// Decoration lines come first, followed by the source error lines.
			if (OnFailedTransformation is null)
				lines = message.AddRange(errors);
			else if (!OnFailedTransformation(owner, node, message, errors, exception, out lines)) return;

			var comments = new System.Collections.Generic.List<IComment>(1) { CommentedNode.Create(node, lines) };

			// Sequence slots receive the comment directly; any other slot gets its default value
			// with the comment, or nothing if no setter was given.
			if (target.Slot.Kind == MemberKind.Sequence)
				((BaseBuilder.IBaseBuilder)target.Slot).AddComments(ref comments, true);
			else
				target.SetDefault(comments);
		}

		internal readonly struct TargetData
		{
			public readonly IBuilderSlot Slot;
			private readonly Action<IBuilderSlot, ICompound, List<IComment>> setDefault;
			private readonly ICompound defaultValue;

			public TargetData(IBuilderSlot slot, Action<IBuilderSlot, ICompound, List<IComment>> setDefault, ICompound defaultValue)
			{
				Slot = slot;
				this.setDefault = setDefault;
				this.defaultValue = defaultValue;
			}

			public void SetDefault(List<IComment> comments)
			{
				setDefault?.Invoke(Slot, defaultValue, comments);
			}
		}

		private class SetComments<T> where T : Compound
		{
			internal readonly static Action<IBuilderSlot, ICompound, List<IComment>> Instance = (target, defaultValue, comments) =>
			{
				var slot = (IBuilderSlot<T>)target;

				// With no comments, the default value is stored as is; otherwise the comments are
				// appended on its right before the cast to T.
				slot.Value = (T)(comments is null || comments.Count <= 0 ? defaultValue : defaultValue.AppendComments(comments, CommentPos.Right, null));
			};
		}

		static internal ImmutableArray<string> GetErrorMessage(ICompound node, ref ImmutableDictionary<ICompound, ImmutableArray<string>> errors, ref ItemData current)
		{
			// Built once per context from the current item's source errors. If no AstSource is
			// present, an empty map is cached, and later calls return empty even if a source has
			// been set by then.
			if (errors is null)
			{
				if (current.Source is AstSource source)
				{
					var errorsBuilder = ImmutableDictionary.CreateBuilder<ICompound, ImmutableArray<string>>();

					foreach (var error in source.Errors)
					{
						// Errors that are not attached to a compound node are ignored; messages
						// for the same node are concatenated in the order they appear.
						if (error.Node is ICompound errorContent)
						{
							if (errorsBuilder.TryGetValue(errorContent, out var value))
								errorsBuilder[errorContent] = value.AddRange(error.Message);
							else
								errorsBuilder.Add(errorContent, error.Message);
						}
					}

					errors = errorsBuilder.ToImmutable();
				}
				else
					errors = ImmutableDictionary<ICompound, ImmutableArray<string>>.Empty;
			}

			return errors.TryGetValue(node, out var message) ? message : ImmutableArray<string>.Empty;
		}

		static internal ImmutableArray<string> GetDecorationMessage(ICompound node, ref ItemData current)
		{
			var decoration = PrettyPrinter.PrettyPrinter.GetCommentOutDecoration(current.Decorated);

			// A missing decoration map, or a node absent from it, yields an empty array.
			return decoration?.TryGetValue(node, out var message) == true ? message : ImmutableArray<string>.Empty;
		}

		private bool IsLeftRight => (Visitor.Traversal & Traversal.LeftRight) != 0;

		/// <summary>
		/// Collects pretty-printed text as a list of lines, with each WriteLine moving the buffered
		/// text into Lines and clearing the buffer.
		/// </summary>
		private class PrintOutput : WriterOutput
		{
			private StringWriter writer;

			public List<String> Lines = new List<String>();

			public PrintOutput(PrettyPrinterOptions options) : base(options.IndentStr, options.NewLineStr, new StringWriter())
			{
				writer = (StringWriter)textWriter;
			}

			public override void WriteLine()
			{
				var builder = writer.GetStringBuilder();

				// An empty buffer still adds an empty entry, so blank lines are kept.
				if (builder.Length == 0)
					Lines.Add("");
				else
				{
					Lines.Add(builder.ToString());
					builder.Clear();
				}
			}

			protected internal override void Finish()
			{
				// Text written since the last WriteLine becomes the final entry; if there is none,
				// an empty entry is still added.
				WriteLine();
				base.Finish();
			}
		}
	}

	public static class PrefixTransformContextExt
	{
		[Obsolete]
		public static void Init<T>(this IPrefixTransformContext ctx, IBuilderSlot<T> rootTarget, TransformationVisitors visitors, IPrefixTransformContext owner = null) where T : Compound => ctx.PrefixTransformContext.Init(rootTarget, owner: owner);
		public static void Init<T>(this IPrefixTransformContext ctx, IBuilderSlot<T> rootTarget, IPrefixTransformContext owner = null) where T : Compound => ctx.PrefixTransformContext.Init(rootTarget, owner: owner);
		public static void Init<T>(this IPrefixTransformContext ctx, ISequenceBuilder<T> rootTarget, IPrefixTransformContext owner = null) where T : Compound => ctx.PrefixTransformContext.Init(rootTarget, owner);

		/// <summary>
		/// These extensions forward to the context's PrefixTransformContext, so callers can write
		/// node.SetTarget(target, default, ctx).
		/// </summary>
		public static void SetTarget<T>(this ICompound node, IBuilderSlot<T> target, T defaultValue, IPrefixTransformContext ctx) where T : Compound => ctx.PrefixTransformContext.SetTarget(node, target, defaultValue);
		public static void SetTarget<T>(this Sequence<T> nodes, IBuilderSlot target, IPrefixTransformContext ctx) where T : class, IAst => ctx.PrefixTransformContext.SetTarget(nodes, target);
		public static void SetTarget<TItem, TSep>(this Sequence<TItem, TSep> nodes, IBuilderSlot target, IPrefixTransformContext ctx) where TItem : class, IAst where TSep : Atom => ctx.PrefixTransformContext.SetTarget(nodes, target);

		public static void SetTarget<TSourceItem, TTargetItem, TSequence>(this Sequence<TSourceItem> nodes, SequenceBuilderBase<TTargetItem, TSequence> target, TTargetItem defaultValue, IPrefixTransformContext ctx)
			where TSourceItem : Compound where TTargetItem : Compound =>
				ctx.PrefixTransformContext.SetTarget(nodes, target, defaultValue);

		public static void SetTarget<TTarget, TSequence>(this IAst node, SequenceBuilderBase<TTarget, TSequence> target, TTarget defaultValue, IPrefixTransformContext ctx)
			where TTarget : Compound => ctx.PrefixTransformContext.SetTarget(node, target, defaultValue);

		public static void SetTarget<T>(this IAst node, ISequenceBuilder<T> target, IPrefixTransformContext ctx) where T : class, IAst => ctx.PrefixTransformContext.SetTarget(node, target);
	}
}
