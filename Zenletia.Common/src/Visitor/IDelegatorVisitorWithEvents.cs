/*
 * Six visit events, each handed the node and its context, covering the start and end of a visit,
 * the time around the delegate call, and the time around the children.
 */
namespace Zenletia.Common.Visitor;

public interface IDelegatorVisitorWithEvents<out TVisitable, out TContext>
{
	event VisitHandler<TVisitable, TContext> StartVisitEvent;
	event VisitHandler<TVisitable, TContext> EndVisitEvent;
	event VisitHandler<TVisitable, TContext> BeforeDelegateEvent;
	event VisitHandler<TVisitable, TContext> AfterDelegateEvent;
	event VisitHandler<TVisitable, TContext> BeforeChildrenEvent;
	event VisitHandler<TVisitable, TContext> AfterChildrenEvent;
}
