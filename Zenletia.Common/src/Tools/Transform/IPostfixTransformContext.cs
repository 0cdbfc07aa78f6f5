/*
 * A search context that also supplies an exception handler and exposes its
 * PostfixTransformContext.
 */
using Zenletia.Common.Tools.Composition;

namespace Zenletia.Common.Tools.Transform;

public interface IPostfixTransformContext : ISearchContext, IExtensibleAstDelegateContext
{
	PostfixTransformContext PostfixTransformContext { get; }
}
