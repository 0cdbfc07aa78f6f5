/*
 * An extensible delegate names the context Type it works with, and its context supplies an
 * ExceptionHandler.
 */
using System;
using Zenletia.Common.Tools.Transform;
using Miberia.Common.Events;

namespace Zenletia.Common.Tools.Composition;

public interface IExtensibleAstDelegate : IWellKnownDelegate
{
	Type ContextType { get; }
}

public interface IExtensibleAstDelegateContext
{
	ExceptionHandler ExceptionHandler { get; }
}
