/*
 * An event tied to the prefix and postfix transform contexts, in which the search context is the
 * sender and the node is a compound.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Tools.Transform;

namespace Zenletia.Common.Tools.Composition;

[Miberia.Common.Events.EventDefinition([typeof(PrefixTransformContext), typeof(PostfixTransformContext)])]
public delegate void NodeTransformMissed(
	ISearchContext sender,
	ICompound node);
