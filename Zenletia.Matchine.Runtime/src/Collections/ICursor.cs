/*
 * Defines the cursor contract over matching data: stepping forward with MoveNext, repositioning
 * with Reset and Sync, a Save/Commit/Rollback/Restore stack for backtracking, and creating slices
 * and fragments from the current position.
 */
using Zenletia.Matchine.Runtime.MatchingData;


namespace Zenletia.Matchine.Runtime.Collections
{
    internal interface ICursor<T>
    {
        T Current { get; }

        int Index { get; }
        int RootIndex { get; }

        bool IsNull { get; }

        void Commit();

        Fragment<T> CreateFragment();

        Fragment<TNew> CreateFragment<TNew>() where TNew: T;

        void CreateSlice(int startIndex, ref Slice<T> slice);

        void Cut();

        void MoveEnd();

        bool MoveNext();

        void Reset();

        bool Reset(int newIndex);

        void Restore();

        void Rollback();

        void Save();

        void Sync();

        void SyncParent();

        void Release(uint offset = 0);
    }
}
