/*
 * Item predicates that take a relation plus either a name or a typed entry passed by in reference.
 */
using System.Diagnostics.CodeAnalysis;

namespace Zenletia.Common.Store;

public delegate bool ItemFilter(string name, ContainerItem.Relation relation);
public delegate bool ItemFilter<TEntry>(in TEntry itemEntry, ContainerItem.Relation relation);
