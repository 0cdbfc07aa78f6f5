/*
 * A repository tool over item sources that reports whether a named item exists and its last UTC
 * write time, and builds an ItemKey for the name.
 */
using Zenletia.Common.Serialization;
using System;
using System.ComponentModel.Design;
using System.Linq.Expressions;
using ReferenceList = System.Collections.Immutable.ImmutableList<Zenletia.Common.Store.ItemRef>;

namespace Zenletia.Common.Store;

public interface IItemSourceStore : IRepositoryTool
{
	bool Exists(string itemName);
	
	DateTime GetLastWriteTimeUtc(string itemName);

	ItemKey CreateKey(string itemName);
}
