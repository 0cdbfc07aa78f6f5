/*
 * Visits the children of compound AST nodes for a delegate-driven visitor, using each node as its
 * own lookup key. ChildrenLoop walks slots forward or backward depending on the traversal flags,
 * sets the services field from the parent before each child's Accept, and stops walking once the
 * base visitor asks to skip siblings or halt.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Tools;
using Zenletia.Common.Visitor;

namespace Zenletia.Common.Tools
{
	public class AstVisitor<TDelegate, TContext> : DelegatorVisitor<IAst, TDelegate, IAst, TContext> where TDelegate : class, IAstDelegate<TContext>
	{
		private LanguageServices services;

		public AstVisitor(IDelegateProvider<IAst, TDelegate> provider, Traversal traversal)
			: base(provider, traversal)
		{

		}

		public AstVisitor(IDelegateProvider<IAst, TDelegate> provider, TContext ctx, Traversal traversal)
			: base(provider, ctx, traversal)
		{

		}

		protected override void SetKey(IAst node, ref IAst nodeKey) 
			=> nodeKey = node;

		protected override void ChildrenLoop(IAst node)
		{
			// Non-compound nodes have no children, so nothing below them is visited.
			if ((node.Kind & AstKind.Compound) != 0)
			{
				Slot slot = new Slot();
				var c = (Compound)node;
				if ((traversal & Traversal.LeftRight) != 0)
				{

					var slots = c.GetSlotCount();
					for (int i = 0; i < slots; i++)
					{
						// GetSlot fills the reused slot and returns its node count; slot.Node acts
						// as element 0 and Nodes[1..count-1] as the rest, so a count of 3 visits
						// Node, Nodes[1], Nodes[2].
						int count = c.GetSlot(i, ref slot);
						if (count > 0)
						{
							// Reset before every child because a nested Accept can overwrite this
							// field.
							services = c.Services;
							slot.Node.Accept(this);
							// Returning here also abandons every remaining slot, not just this
							// slot's nodes.
							if (MustSkipSiblings() || !CanContinueProcessing())
								return;
							for (int n = 1; n < count; n++)
							{
								services = c.Services;
								slot.Nodes[n].Accept(this);
								if (MustSkipSiblings() || !CanContinueProcessing())
									return;
							}
						}
						else if (slot.Node != null)
						{
							services = c.Services;
							slot.Node.Accept(this);
							if (MustSkipSiblings() || !CanContinueProcessing())
								return;
						}
					}
				}
				else
				{
					var slots = c.GetSlotCount();
					for (int i = slots - 1; i >= 0; i--)
					{
						int count = c.GetSlot(i, ref slot);
						// Post-decrement gives the last index, so a count of 3 visits Nodes[2],
						// Nodes[1], then Node, mirroring the forward order.
						if (count-- > 0)
						{
							while (count > 0)
							{
								services = c.Services;
								slot.Nodes[count].Accept(this);
								if (MustSkipSiblings() || !CanContinueProcessing())
									return;
								count--;
							}
							services = c.Services;
							slot.Node.Accept(this);
							if (MustSkipSiblings() || !CanContinueProcessing())
								return;
						}
						else if (slot.Node != null)
						{
							services = c.Services;
							slot.Node.Accept(this);
							if (MustSkipSiblings() || !CanContinueProcessing())
								return;
						}
					}
				}
			}
		}
	}

	public class AstVisitor<TContext> : AstVisitor<IAstDelegate<TContext>, TContext>
	{
		public AstVisitor(IDelegateProvider<IAst, IAstDelegate<TContext>> provider, Traversal traversal)
			: base(provider, traversal)
		{

		}

		public AstVisitor(IDelegateProvider<IAst, IAstDelegate<TContext>> provider, TContext context, Traversal traversal)
			: base(provider, context, traversal)
		{

		}
	}
}
