/*
 * Creates a builder for a node type from an optional node that defaults to null; the in and out
 * variance widen where one factory can be used.
 */
namespace Zenletia.Common.AST;

using Zenletia.Common.Serialization;
using Zenletia.Common.Tools;
using System;
using System.Runtime.CompilerServices;


[CLSCompliant(true)]
public interface IBuilderFactory<in TNode, out TBuilder>
    where TNode : class where TBuilder : IBuilder<TNode>
{
    TBuilder CreateBuilder(TNode node = null);
}
