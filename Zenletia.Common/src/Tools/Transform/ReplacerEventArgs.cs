/*
 * Carries one replacement event as an immutable value: the contract, the context, the original
 * node and its optional replacement.
 */
using Miberia.Common.Collections;
using Zenletia.Common.AST;
using Zenletia.Common.Tools.Search;
using Zenletia.Common.Visitor;
using System.Reflection.Emit;

namespace Zenletia.Common.Tools.Transform
{
	public readonly struct ReplacerEventArgs
	{
		public readonly string ContractName;
		public readonly IReplaceContext Context;
		public readonly IAst Node;
		public readonly IAst NewNode;
		/// <summary>
		/// NewNode defaults to null when no replacement node is supplied. The constructor is
		/// internal, so only this assembly creates these events.
		/// </summary>
		internal ReplacerEventArgs(string contractName, IReplaceContext context, IAst node, IAst newNode = null)
		{
			ContractName = contractName;
			Context = context;
			Node = node;
			NewNode = newNode;
		}
	}
}
