/*
 * A context that decides whether a given delegate is enabled at a given CompositeDelegateContext
 * point, and that carries a key selector and a write-only event aggregator.
 */
using System.Buffers;
using Zenletia.Common.AST;
using Zenletia.Common.Tools.Composition;
using Zenletia.Common.Tools.Transform;
using Zenletia.Common.Visitor;
using Miberia.Common.Events;

namespace Zenletia.Common.Tools.Composition;

public interface ICompositeAwareContext
{
	bool IsEnabled(object @delegate, CompositeDelegateContext context);
	KeySelector KeySelector { get; set; }
	EventAggregator Events { set; }
}
