/*
 * Holds the state of a postfix transformation pass: the PostfixResult that delegates fill in, and
 * a cache of source error messages for each compound node. When a compound node fails to
 * transform, its decoration messages and source errors become a comment appended to the fallback
 * value. OnFailedTransformation can rewrite those lines, or return false to store the value with
 * no comment.
 */
using System;
using System.Collections.Immutable;
using Zenletia.Common.AST;
using Zenletia.Common.Store;
using Zenletia.Common.Tools.Composition;
using Zenletia.Common.Visitor;
using Miberia.Common.Events;

namespace Zenletia.Common.Tools.Transform
{
	public class PostfixTransformContext : SearchContext, IPostfixTransformContext, IExtensibleAstDelegateContext
	{
		private PostfixResult result;
		private ImmutableDictionary<ICompound, ImmutableArray<string>> errors;
		private EventPublisher<NodeTransformMissed> nodeTransformMissed;

		public PostfixTransformContext(ExceptionHandler exceptionHandler) : base(exceptionHandler)
		{
		}

		protected override void PublishEvents(EventAggregator events)
		{
			base.PublishEvents(events);

			events.Publish(out nodeTransformMissed, GetType());
		}

		/// <summary>
		/// Returned by reference, so callers modify the context's own result struct rather than a
		/// copy.
		/// </summary>
		public ref PostfixResult Result => ref result;
		public IBuilderSlot Target { get; set; }

		PostfixTransformContext IPostfixTransformContext.PostfixTransformContext => this;

		internal void CheckMissingTransformation(ICompound node)
		{
			// The missed-transformation event fires only when PromoteDanglingNodes reports true.
			if (result.PromoteDanglingNodes()) nodeTransformMissed?.Handler?.Invoke(this, node);
		}

		public UnsuccessfulTransformationCallback OnFailedTransformation { get; set; }

		internal void FailedTransformation(IAst failedNode, Exception exception, ICompound value)
		{
			// For atoms and other non-compound nodes, no comment is built and the value is stored
			// unchanged.
			if (failedNode.Kind == AstKind.Compound)
			{
				ref ItemData item = ref CurrentItem;
				var node = (Compound)failedNode;
				var message = PrefixTransformContext.GetDecorationMessage(node, ref item);
				var errors = PrefixTransformContext.GetErrorMessage(node, ref this.errors, ref item);
				ImmutableArray<String> lines;

				if (OnFailedTransformation is null)
					lines = message.AddRange(errors);
				else if (!OnFailedTransformation(this, node, message, errors, exception, out lines))
				{
					// The callback declined, so the fallback value is stored without a comment.
					result.Value = value;

					return;
				}

				var comments = new System.Collections.Generic.List<IComment>(1) { CommentedNode.Create(node, lines) };

				// The lines are attached as a single right-side comment on the replacement value.
				value = (ICompound)value.AppendComments(comments, CommentPos.Right, null);
			}

			result.Value = value;
		}
	}

	public static class PostfixTransformContextExt
	{
		public static void Init(this IPostfixTransformContext ctx, BaseBuilder owner = null) => ctx.PostfixTransformContext.Result.Init();
	}
}
