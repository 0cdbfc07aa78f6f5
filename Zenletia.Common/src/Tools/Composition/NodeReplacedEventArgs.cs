/*
 * Carries the data of one node replacement: the original node, its replace context, and either a
 * single new node or an array of new nodes. Each constructor sets one of the two and always leaves
 * the other null.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Tools.Transform;

namespace Zenletia.Common.Tools.Composition {
	public readonly struct NodeReplacedEventArgs {
		public readonly IAst Node;
		public readonly IReplaceContext Context;
		public readonly IAst NewNode;
		public readonly IAst[] NewNodes;

		public NodeReplacedEventArgs(IAst node, IReplaceContext context, IAst newNode) {
			this.Node = node;
			this.Context = context;
			this.NewNode = newNode;
			this.NewNodes = null;
		}

		public NodeReplacedEventArgs(IAst node, IReplaceContext context, IAst[] newNodes) {
			this.Node = node;
			this.Context = context;
			this.NewNodes = newNodes;
			this.NewNode = null;
		}
	}
}
