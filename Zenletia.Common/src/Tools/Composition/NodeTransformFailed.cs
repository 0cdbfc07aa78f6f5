/*
 * An event tied to both ExtensibleAstDelegate types that receives the sender, the node and its
 * search context.
 */
namespace Zenletia.Common.Tools.Composition;

[Miberia.Common.Events.EventDefinition([typeof(ExtensibleAstDelegate<,>), typeof(ExtensibleAstDelegate<,,>)])]
public delegate void NodeTransformFailed(
	IExtensibleAstDelegate sender,
	AST.IAst node,
	Transform.ISearchContext context);
