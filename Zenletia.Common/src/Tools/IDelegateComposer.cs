/*
 * Composes delegates keyed by Type, optionally mutating the current one, and folds a list of
 * interface-target delegates into it. It then completes into a TypeDelegateProvider.
 */
using System;

namespace Zenletia.Common.Tools;

internal interface IDelegateComposer<TDelegate> where TDelegate : class, IWellKnownDelegate
{
	TDelegate Compose(Type key, TDelegate current, TDelegate newDelegate, bool mayMutate);
	TDelegate ComposeInterfaceTargets(TDelegate current, Miberia.Common.Collections.ArrayList<(Type type, TDelegate target)> targets);
	void Complete(TypeDelegateProvider<TDelegate> provider);
}
