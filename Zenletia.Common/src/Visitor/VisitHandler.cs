/*
 * A handler that receives a node and its context, and is used by the visitor events.
 */
namespace Zenletia.Common.Visitor;

public delegate void VisitHandler<in TVisitable, in TContext>(TVisitable node, TContext ctx);
