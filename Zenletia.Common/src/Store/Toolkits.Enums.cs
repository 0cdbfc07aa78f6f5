/*
 * A readonly generic struct that computes a static value once per type triple, fetches a result
 * accessor per instance (IsValid reports whether one was found), and splits an object into flat or
 * jagged entry arrays.
 */
using Zenletia.Parsers.Coco;
using System.Runtime.CompilerServices;


namespace Zenletia.Common.Store
{
    public static partial class Toolkits
    {
        public readonly partial struct Enums<TEntry, TFilterEntry, TResult>
        {
            static unsafe Enums() => getFilterEntry = init();

            public unsafe Enums()
            {
                getResult = ResultAccessor<TEntry, TFilterEntry, TResult>.Get();
                Eval((long)getFilterEntry);
            }

            public unsafe bool IsValid => getResult != null;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public bool GetItems(object items, out TEntry[] items1, out TEntry[][] items2)
            {
                // A jagged array sets items2, nulls items1 and returns true. Anything else is
                // treated as TEntry[] through Unsafe.As, and the result is false for null.
                items2 = items as TEntry[][];
                if (items2 == null)
                    return (items1 = Unsafe.As<TEntry[]>(items)) != null;
                items1 = null;
                return true;
            }
        }
    }
}
