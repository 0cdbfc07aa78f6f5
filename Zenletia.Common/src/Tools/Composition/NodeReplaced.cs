/*
 * Declares two event delegates tied by EventDefinition to both ReplaceAstDelegate generic types.
 * NodeReplaceFailed receives the node and its replace context, while NodeReplaced receives its
 * arguments by in reference.
 */
namespace Zenletia.Common.Tools.Composition;

[Miberia.Common.Events.EventDefinition([typeof(ReplaceAstDelegate<,,>), typeof(ReplaceAstDelegate<,,,>)])]
public delegate void NodeReplaceFailed(
	IExtensibleAstDelegate sender,
	Common.AST.IAst node,
	Tools.Transform.IReplaceContext context
);

[Miberia.Common.Events.EventDefinition([typeof(ReplaceAstDelegate<,,>), typeof(ReplaceAstDelegate<,,,>)])]
public delegate void NodeReplaced(
	IExtensibleAstDelegate sender,
	in NodeReplacedEventArgs args
);
