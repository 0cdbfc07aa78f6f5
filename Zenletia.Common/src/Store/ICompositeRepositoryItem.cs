/*
 * A repository item with a GetEnumerator over child items, which foreach can use even though it
 * does not implement IEnumerable.
 */
namespace Zenletia.Common.Store;

using System;
using System.Collections.Generic;

[CLSCompliant(true)]
public interface ICompositeRepositoryItem : IRepositoryItem
{
    IEnumerator<IRepositoryItem> GetEnumerator();
}
