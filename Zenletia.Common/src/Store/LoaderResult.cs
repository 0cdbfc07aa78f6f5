/*
 * Holds the items a loader produced in one object field: nothing, a single item stored directly,
 * or an array for two or more. The count tells Get which form is present. Every constructor treats
 * a null first item as an empty result and leaves the field non-null, so IsDefault is true only
 * for default(LoaderResult).
 */
using System;
using System.Runtime.CompilerServices;

namespace Zenletia.Common.Store
{
	/// <summary>
	/// Represents the result of a loader.
	/// </summary>
	public struct LoaderResult
	{
		private object parts;
		private int count;

		public bool IsDefault => parts == null;

		public bool IsEmpty => count == 0;

		public LoaderResult(IRepositoryItem item)
		{
			if ((parts = item) == null)
			{
				count = 0;
				parts = Array.Empty<IRepositoryItem>();
			}
			else
				count = 1;
		}

		public LoaderResult(IRepositoryItem item1, IRepositoryItem item2)
		{
			if (item1 == null)
			{
				count = 0;
				parts = Array.Empty<IRepositoryItem>();
			}
			else
			{
				parts = new IRepositoryItem[] { item1, item2 };
				count = 2;
			}
		}

		public LoaderResult(IRepositoryItem item1, IRepositoryItem item2, IRepositoryItem item3)
		{
			if (item1 == null)
			{
				count = 0;
				parts = Array.Empty<IRepositoryItem>();
			}
			else
			{
				parts = new IRepositoryItem[] { item1, item2, item3 };
				count = 3;
			}
		}

		public LoaderResult(params IRepositoryItem[] items)
		{
			// The array is cloned so later changes to the caller's array do not reach this result.
			// A one-element array is unwrapped to the item itself.
			parts = items.Clone();
			if ((count = items.Length) == 1)
			{
				if ((parts = items[0]) == null)
				{
					parts = Array.Empty<IRepositoryItem>();
					count = 0;
				}
			}
			else if (count > 1 && items[0] == null)
			{
				parts = Array.Empty<IRepositoryItem>();
				count = 0;
			}
		}

		public IRepositoryItem Get(out IRepositoryItem[] parts)
		{
			parts = null;
			switch (count)
			{
				case 0: return null;
				// A count of 1 means the field holds the item itself, which is why it is
				// reinterpreted without a type check.
				case 1: return Unsafe.As<IRepositoryItem>(this.parts);
				// For two or more items, the returned array also contains the first item at index
				// 0.
				default: return (parts = Unsafe.As<IRepositoryItem[]>(this.parts))[0];
			}
		}
	}
}
