/*
 * A handler that receives a node and its target builder slot.
 */
using Zenletia.Common.AST;

namespace Zenletia.Common.Tools.Transform;

public delegate void OnFailedTransformHandler(IAst node, IBuilderSlot target);
