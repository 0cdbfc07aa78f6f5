/*
 * Carries one transformer event as an immutable value: the contract, the traversal in use, the
 * search context and the compound node involved.
 */
using Miberia.Common.Collections;
using Zenletia.Common.AST;
using Zenletia.Common.Tools.Composition;
using Zenletia.Common.Tools.Search;
using Zenletia.Common.Visitor;

namespace Zenletia.Common.Tools.Transform
{
	public readonly struct TransformerEventArgs
	{
		readonly public string ContractName;
		readonly public Traversal Traversal;
		readonly public ISearchContext Context;
		readonly public ICompound Node;
		/// <summary>
		/// The constructor is internal, so only this assembly creates these events.
		/// </summary>
		internal TransformerEventArgs(string contractName, Traversal traversal, ISearchContext context, ICompound node)
		{
			ContractName = contractName;
			Traversal = traversal;
			Context = context;
			Node = node;
		}
	}
}
