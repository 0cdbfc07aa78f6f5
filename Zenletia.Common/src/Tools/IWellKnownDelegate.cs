/*
 * A delegate that reports the Type of its delegator.
 */
using System;

namespace Zenletia.Common.Tools;

public interface IWellKnownDelegate
{
	Type Delegator { get; }
}
