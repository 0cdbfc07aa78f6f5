/*
 * Adapts a single relation, an immutable array, an array or an enumerator to
 * ConsumerContainer.MoveNext delegates. The delegates step through relations using a cursor the
 * caller holds and passes by ref. Each delegate reads the source from its own first argument, not
 * from the extension's target.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Zenletia.Common.Store
{
	public static class RelationEnumeratorExt
	{
		public static ConsumerContainer.MoveNext<ContainerItem.Relation> GetMoveNext(this ContainerItem.Relation relations) => (ContainerItem.Relation r, out ConsumerContainer.Relation relation, ref int next, out int count) =>
		{
			// The single relation is yielded once, when the cursor is zero. Count reports 1 then
			// and 0 on later calls.
			if (next++ == 0)
			{
				relation = (ConsumerContainer.Relation)r;
				count = 1;
				return true;
			}
			relation = null;
			count = 0;
			return false;
		};

		public static ConsumerContainer.MoveNext<ImmutableArray<ContainerItem.Relation>> GetMoveNext(this ImmutableArray<ContainerItem.Relation> relations) => (ImmutableArray<ContainerItem.Relation> relations, out ConsumerContainer.Relation relation, ref int next, out int count) =>
		{
			// Count is set to the full length on every call, whether or not a relation is
			// returned.
			if (next < (count = relations.Length))
			{
				relation = (ConsumerContainer.Relation)relations[next++];
				return true;
			}
			relation = null;
			return false;
		};

		public static ConsumerContainer.MoveNext<ContainerItem.Relation[]> GetMoveNext(this ConsumerContainer.Relation[] relations) => (ContainerItem.Relation[] relations, out ConsumerContainer.Relation relation, ref int next, out int count) =>
		{
			if (next < (count = relations.Length))
			{
				relation = (ConsumerContainer.Relation)relations[next++];
				return true;
			}
			relation = null;
			return false;
		};

		public static ConsumerContainer.MoveNext<IEnumerator<ContainerItem.Relation>> GetMoveNext(this IEnumerator<ContainerItem.Relation> relations) => (IEnumerator<ContainerItem.Relation> relations, out ConsumerContainer.Relation relation, ref int next, out int count) =>
		{
			if (relations.MoveNext())
			{
				relation = (ConsumerContainer.Relation)relations.Current;
				// On success, count is the zero-based position of the relation just returned. At
				// the end it is the total number returned, for example 3 after three relations.
				count = next++;
				return true;
			}
			relation = null;
			count = next;
			return false;
		};
	}
}
