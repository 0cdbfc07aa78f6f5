/*
 * A typed relation: Self gives the untyped ContainerItem.Relation it stands for, while TItem and
 * TRef fix the types that typed container queries return.
 */
namespace Zenletia.Common.Store;

using Zenletia.Common.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

[CLSCompliant(true)]
public interface IItemRelation<TItem, TRef>
    where TItem : class, IRepositoryItem where TRef : IItemRef
{
    ContainerItem.Relation Self { get; }
}
