/*
 * Runs a transformer whose traversal is forced to post-order, so each node's children are handled
 * before the node itself. Each run is bracketed by Init and Done on the postfix result.
 * TraversalLevel tracks nesting depth by rising before a node's children and falling after them.
 * Compound nodes that end their visit with no delegate are passed to CheckMissingTransformation.
 */
using Miberia.Common.Collections;
using Zenletia.Common.AST;
using Zenletia.Common.Tools.Composition;
using Zenletia.Common.Tools.Search;
using Zenletia.Common.Visitor;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;

namespace Zenletia.Common.Tools.Transform
{
	public class BottomUpTransformer<TContext>: Transformer<TContext> where TContext: IPostfixTransformContext, ICompositeAwareContext
	{
		/// <summary>
		/// Any pre-order bit the caller passes is cleared and the post-order bit is always set;
		/// other bits, such as direction, are kept.
		/// </summary>
		public BottomUpTransformer(CompositionContainer container, string contractName, Traversal traversal = Traversal.PostOrderLeftRight, IEqualityComparer<object> keyComparer = null)
			: base(container, contractName, (traversal & ~Traversal.PreOrder) | Traversal.PostOrder, keyComparer)
		{ }

		/// <summary>
		/// The base setup runs first, then the result is initialised, so the result starts fresh
		/// for each root.
		/// </summary>
		private protected override void Init(Searcher searcher, ICompound root, TContext context)
		{
			base.Init(searcher, root, context);
			context.PostfixTransformContext.Result.Init();
		}
		private protected override void Done(Searcher searcher, TContext context)
		{
			base.Done(searcher, context);
			context.PostfixTransformContext.Result.Done();
		}

		private protected override Visitor CreateVisitor(IDelegateProvider<IAst, ISelectableAstDelegate<TContext>> provider, TContext context, Traversal traversal)
			=> new BottomUpVisitor(provider, context, traversal);

		class BottomUpVisitor: Transformer<TContext>.Visitor
		{
			internal BottomUpVisitor(IDelegateProvider<IAst, ISelectableAstDelegate<TContext>> provider, TContext context, Traversal traversal)
				: base(provider, context, traversal) { }

			protected override void EndVisit(IAst node, in DelegateData nodeDelegate)
			{
				// Only compound nodes are checked, because only they can hold children that a
				// missing transformation would leave unprocessed.
				if (nodeDelegate.Delegate == null && (node.Kind & AstKind.Compound) != 0)
					Context.PostfixTransformContext.CheckMissingTransformation((ICompound)node);
				base.EndVisit(node, nodeDelegate);
			}

			protected override bool BeforeChildren(IAst node, in DelegateData nodeDelegate)
			{
				// The increment sits in finally so the depth still moves if the base call throws.
				// This keeps it paired with the decrement in AfterChildren.
				try
				{
					return base.BeforeChildren(node, nodeDelegate);
				}
				finally
				{
					Context.PostfixTransformContext.Result.TraversalLevel++;
				}
			}
			protected override bool AfterChildren(IAst node, in DelegateData nodeDelegate)
			{
				try
				{
					return base.AfterChildren(node, nodeDelegate);
				}
				finally
				{
					Context.PostfixTransformContext.Result.TraversalLevel--;
				}
			}
		}
	}
}
