/*
 * The prefix counterpart: a search context with an exception handler that exposes its
 * PrefixTransformContext.
 */
using Zenletia.Common.Tools.Composition;

namespace Zenletia.Common.Tools.Transform;

public interface IPrefixTransformContext : ISearchContext, IExtensibleAstDelegateContext
{
	PrefixTransformContext PrefixTransformContext { get; }
}
