using Miberia.Common.Collections;
using Zenletia.Common.AST;
using Zenletia.Common.Visitor;
using System;
using System.Collections.Generic;

namespace Zenletia.Common.Tools
{
	/// <summary>
	/// State of a replace search. Delegates set <see cref="NewNode"/> or <see cref="NewNodes"/> while
	/// visiting a node; the state records the substitute for the node's parent, and when the
	/// parent's children are done it rebuilds the parent through
	/// <see cref="Compound.Replace(ReplacerContext)"/>, which in turn is recorded for its own parent,
	/// up to the root. Nodes off the changed paths are kept as they are.
	/// </summary>
	public class ReplaceState : SearchState, IReplaceState
	{
		/// <summary>
		/// Current root; replacing the root itself changes it.
		/// </summary>
		internal IAst root;

		private CopyTrackerToken token;
		private ICopyTrackerTokenSource copyTracker;

		private IAst newNode;
		private IAst[] newNodes;
		private bool hasNew;

		/// <summary>
		/// Node being visited → its substitute (null when removed), for the node's later hooks.
		/// </summary>
		private readonly Dictionary<IAst, IAst> substitutes = new Dictionary<IAst, IAst>(ReferenceEqualityComparer.Instance);

		/// <summary>
		/// One list of recorded child replacements for each compound on the parent stack, and the list
		/// of the compound popped last, which DoPendingReplacements consumes.
		/// </summary>
		private readonly Stack<List<(int index, IAst old, IAst[] nodes)>> levels = new Stack<List<(int index, IAst old, IAst[] nodes)>>();
		private List<(int index, IAst old, IAst[] nodes)> popped;

		public ReplaceState()
		{
			parents = new ArrayList<Compound>(true);
		}

		#region IReplaceState implementation
		ReplaceState IReplaceState.ReplaceState => this;

		public CopyTrackerToken Token => token;
		#endregion

		/// <summary>
		/// Copy tracker given by the caller; rebuilt compounds are reported through its token.
		/// </summary>
		public ICopyTrackerTokenSource CopyTracker { set => copyTracker = value; }

		/// <summary>
		/// Single substitute of the visited node; null removes it.
		/// </summary>
		public IAst NewNode
		{
			set
			{
				newNode = value;
				newNodes = null;
				hasNew = true;
			}
		}

		/// <summary>
		/// Substitutes of the visited node (1→N); null or empty removes it.
		/// </summary>
		public IAst[] NewNodes
		{
			set
			{
				newNodes = value ?? Array.Empty<IAst>();
				newNode = null;
				hasNew = true;
			}
		}

		/// <summary>
		/// Number of enclosing compounds of the node being visited.
		/// </summary>
		internal int Deep => parents.Count;

		/// <summary>
		/// Parents are pushed by the replacer visitor itself, so no hooks are needed.
		/// </summary>
		private protected override void SetupParentsTrackig(IDelegatorVisitorWithEvents<IAst, SearchState> v)
		{
		}

		internal void InitTracker(ICompound root)
		{
			if (copyTracker != null)
				token = copyTracker.Token;
			else
			{
				var tracker = CompoundCopyTracker.Get(root);
				token = tracker != null ? new CopyTrackerToken(tracker) : default;
			}
		}

		/// <summary>
		/// The node's substitute, the node itself if it has none, or null if it was removed. With
		/// several substitutes, the first stands for the node.
		/// </summary>
		internal IAst GetReplacement(IAst node)
		{
			while (node != null && substitutes.TryGetValue(node, out IAst s) && !ReferenceEquals(s, node))
				node = s;
			return node;
		}

		/// <summary>
		/// Called after the delegate of <paramref name="node"/> ran: what it set replaces the node in its
		/// parent (or as root).
		/// </summary>
		internal void SaveSurrogate(IAst node)
		{
			if (!hasNew)
				return;
			hasNew = false;
			var nodes = newNodes ?? (newNode != null ? new[] { newNode } : Array.Empty<IAst>());
			newNode = null;
			newNodes = null;

			if (node == null || (nodes.Length == 1 && ReferenceEquals(nodes[0], node)))
				return;
			var old = Original(node);
			substitutes[node] = nodes.Length > 0 ? nodes[0] : null;
			Record(old, nodes);
		}

		/// <summary>
		/// Records the substitutes of <paramref name="old"/>, the node of the tree being visited, at the
		/// visitor's current index in the current parent, or as the new root.
		/// </summary>
		private void Record(IAst old, IAst[] nodes)
		{
			if (levels.Count == 0)
			{
				if (nodes.Length > 1)
					throw new InvalidOperationException("The root can't be replaced by " + nodes.Length + " nodes");
				root = nodes.Length > 0 ? nodes[0] : null;
				return;
			}
			var level = levels.Peek();
			int index = ((IReplacerVisitor)Visitor).CurrentIndex;
			// A node already recorded (a rebuilt compound that its delegate then replaced) keeps its
			// entry, with the new substitutes.
			if (level.Count > 0 && level[level.Count - 1].index == index && ReferenceEquals(level[level.Count - 1].old, old))
				level[level.Count - 1] = (index, level[level.Count - 1].old, nodes);
			else
				level.Add((index, old, nodes));
		}

		/// <summary>
		/// The node of the tree that <paramref name="node"/> stands for.
		/// </summary>
		private IAst Original(IAst node)
		{
			foreach (var pair in substitutes)
				if (ReferenceEquals(pair.Value, node) && !ReferenceEquals(pair.Key, node))
					return Original(pair.Key);
			return node;
		}

		/// <summary>
		/// Drops the substitutes of <paramref name="node"/> when its visit ends.
		/// </summary>
		internal void RemoveReplacement(IAst node)
		{
			while (node != null && substitutes.Remove(node, out IAst s) && !ReferenceEquals(s, node))
				node = s;
		}

		internal void PushParent(Compound container)
		{
			parents.Push(container);
			levels.Push(new List<(int index, IAst old, IAst[] nodes)>());
		}

		internal void PopParent()
		{
			parents.Pop();
			popped = levels.Pop();
		}

		/// <summary>
		/// Rebuilds <paramref name="container"/> with the replacements recorded for its children and
		/// records the new node in its own parent (or as root). <paramref name="finalIndex"/> is the
		/// child index the walk ended at; right-to-left walks count from int.MinValue + 1 at the last
		/// child, so their indexes are turned around.
		/// </summary>
		internal void DoPendingReplacements(Compound container, int finalIndex)
		{
			var entries = popped;
			popped = null;
			if (entries == null || entries.Count == 0)
				return;
			// The container's own delegate replaced or removed it before its children were walked:
			// what it set stands, and the changes made below the old node are dropped.
			if (!ReferenceEquals(GetReplacement(container), container))
				return;

			if (entries[0].index < 0)
			{
				for (int i = 0; i < entries.Count; i++)
					entries[i] = (finalIndex - 1 - entries[i].index, entries[i].old, entries[i].nodes);
				entries.Reverse();
			}

			var rebuilt = container.Replace(new ReplacerContext(entries));
			if (ReferenceEquals(rebuilt, container))
				return;
			token.Raise(container, rebuilt, false);
			substitutes[container] = rebuilt;
			Record(container, new IAst[] { rebuilt });
		}

		/// <summary>
		/// Clears what a walk left, so the state can serve another one.
		/// </summary>
		internal void CleanUp()
		{
			root = null;
			token = default;
			newNode = null;
			newNodes = null;
			hasNew = false;
			substitutes.Clear();
			levels.Clear();
			popped = null;
			parents.Clear();
		}
	}
}
