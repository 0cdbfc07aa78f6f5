/*
 * IBuilder reports a node kind; IBuilder<out T> builds a T and exposes IsModified, and its out
 * variance lets a builder of a derived node serve as a builder of its base.
 */
namespace Zenletia.Common.AST;

using Zenletia.Common.Serialization;
using Zenletia.Common.Tools;
using System;
using System.Runtime.CompilerServices;

[CLSCompliant(true)]
public interface IBuilder
{
    AstKind Kind { get; }
}

[CLSCompliant(true)]
public interface IBuilder<out T>
{
    bool IsModified { get; }
    T Build();
}
