using System;
using System.Collections.Generic;
using System.Threading;

namespace Zenletia.Common.Tools
{
	/// <summary>
	/// Cache whose values may be collected; a dead entry is rebuilt on demand with the same factory
	/// and key.
	/// </summary>
	public class WeakCache<TKey, TValue> where TValue : class
	{
		private readonly Dictionary<TKey, WeakReference> values = new();
		private readonly ReaderWriterLockSlim lck = new();

		public TValue Get(TKey key, Func<TValue> create)
		{
			if (GetValue(key, create, true, out var value))
				return value;

			// Checked again under the write lock because another thread may have added the key
			// after the read lock was released.
			lck.EnterWriteLock();

			if (GetValue(key, create, false, out value))
			{
				lck.ExitWriteLock();
				return value;
			}

			// Dead entries are pruned only when something is written, so an idle cache keeps its
			// keys.
			CleanUpDeadRefs();
			values.Add(key, new WeakReference(value = create()));

			lck.ExitWriteLock();

			return value;
		}

		private bool GetValue(TKey key, Func<TValue> create, bool useLock, out TValue value)
		{
			if (useLock)
				lck.EnterReadLock();

			if (values.TryGetValue(key, out var weakRef))
			{
				if (useLock)
					lck.ExitReadLock();

				if (weakRef.Target is not TValue result)
				{
					// At this point, 2 scenarios are possible: dead AST or live AST.
					// In the case of dead AST, we should have removed all references to said node long ago, but
					// sometimes delegators have stashed references for some odd reason, or maybe we missed a case
					// when removing references, but whatever the case, we cannot guarantee that we removed
					// the references to the dead AST, so we may want to revive the instance.
					// Because AST instances are mostly immutable when it comes to their respective
					// properties, we needn't apply further modifications, so reviving the instance
					// should produce the same result.
					if (useLock)
						lck.EnterWriteLock();

					// The check is needed because the previous reader may have set the Target already.
					if ((value = weakRef.Target as TValue) == null)
					{
						weakRef.Target = value = create();
						CleanUpDeadRefs();
					}

					if (useLock)
						lck.ExitWriteLock();
				}
				else
					value = result;

				return true;
			}

			value = null;

			if (useLock)
				lck.ExitReadLock();

			return false;
		}

		private void CleanUpDeadRefs()
		{
			List<TKey> toClean = null;
			foreach (var pair in values)
				if (!pair.Value.IsAlive)
				{
					toClean ??= new List<TKey>();
					toClean.Add(pair.Key);
				}

			if (toClean != null)
			{
				foreach (var key in toClean)
					values.Remove(key);
			}
		}
	}
}
