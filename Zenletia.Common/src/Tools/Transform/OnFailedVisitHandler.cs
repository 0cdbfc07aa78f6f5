/*
 * A handler that receives only the node concerned.
 */
using Zenletia.Common.AST;

namespace Zenletia.Common.Tools.Transform;

public delegate void OnFailedVisitHandler(IAst node);
