/*
 * A callback given the search context, the compound, the decoration and error messages, and any
 * exception; it returns a bool and sets the target messages.
 */
using System;
using System.Collections.Immutable;
using Zenletia.Common.AST;

namespace Zenletia.Common.Tools.Transform;

public delegate bool UnsuccessfulTransformationCallback(
	ISearchContext context,
	ICompound node,
	ImmutableArray<string> decorationMessage,
	ImmutableArray<string> errorMessage,
	Exception exception,
	out ImmutableArray<string> targetMessage
);
