/*
 * Has the same shape as NodeTransformFailed and is tied to the same ExtensibleAstDelegate types:
 * it takes the sender, the node and the search context.
 */
namespace Zenletia.Common.Tools.Composition;

[Miberia.Common.Events.EventDefinition([typeof(ExtensibleAstDelegate<,>), typeof(ExtensibleAstDelegate<,,>)])]
public delegate void NodeTransformed(
	IExtensibleAstDelegate sender,
	AST.IAst node,
	Transform.ISearchContext context);
