/*
 * Supplies the runtime helpers that matching code calls to set up cursors over many kinds of
 * collections, record bindings and compare sequences. The wrapper structs each hold a cursor and
 * convert to it implicitly, so code that receives a wrapper can use it as a plain cursor. The stub
 * overloads throw whenever they run; their only content is the return type that overload
 * resolution chooses for given argument types. The Alloc methods all follow one pattern: if the
 * cursor already holds matching data of the needed type, that data and the cursor are
 * re-initialised; otherwise a new TopCursor around fresh matching data replaces the caller's
 * cursor. The comparison helpers rely on the cursor's Save, Commit, Rollback and Restore calls
 * being balanced on every exit path.
 */
using System;
using System.Runtime;
using Zenletia.Matchine.Runtime.Collections;
using System.Collections;
using System.Collections.Generic;
using Zenletia.Matchine.Runtime.MatchingData;
using Zenletia.Matchine.Runtime.Matcher;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace Zenletia.Matchine.Runtime
{
    /// <summary>
    /// The EnmTypeOf overload taking IEnumerable&lt;T&gt;, Object and Object returns this wrapper;
    /// the implicit conversion hands back the wrapped TopCursor unchanged.
    /// </summary>
    public struct CursorForEnum<T>
    {
        public TopCursor<T> c;
        public static implicit operator TopCursor<T>(CursorForEnum<T> cursor)
        { return cursor.c; }
    }
    /// <summary>
    /// Returned by the EnmTypeOf overload whose third argument is an IMatchingSource&lt;T&gt; and
    /// whose second is a ValueType.
    /// </summary>
    public struct CursorForMSEnum<T>
    {
        public TopCursor<T> c;
        public static implicit operator TopCursor<T>(CursorForMSEnum<T> cursor)
        { return cursor.c; }
    }
    /// <summary>
    /// Non-generic counterpart over Object items, returned when only the non-generic IEnumerable
    /// matches with two Object arguments.
    /// </summary>
    public struct CursorForOldEnum
    {
        public TopCursor<Object> c;
        public static implicit operator TopCursor<Object>(CursorForOldEnum cursor)
        { return cursor.c; }
    }
    /// <summary>
    /// Returned both for an IEnumerable&lt;T&gt; with a ValueType second argument and for an
    /// IEnumerable&lt;T&gt; with an Object and an IMatchingSource&lt;T&gt;.
    /// </summary>
    public struct CursorForVTEnum<T>
    {
        public TopCursor<T> c;
        public static implicit operator TopCursor<T>(CursorForVTEnum<T> cursor)
        { return cursor.c; }
    }
    public struct CursorForVTMSEnum<T>
    {
        public TopCursor<T> c;
        public static implicit operator TopCursor<T>(CursorForVTMSEnum<T> cursor)
        { return cursor.c; }
    }
    public struct CursorForList<T>
    {
        public TopCursor<T> c;
        public static implicit operator TopCursor<T>(CursorForList<T> cursor)
        { return cursor.c; }
    }
    /// <summary>
    /// Declared as a ref struct, so instances can live only on the stack and cannot be boxed or
    /// stored in fields of ordinary classes; it wraps a Cursor&lt;T&gt; rather than a
    /// TopCursor&lt;T&gt;.
    /// </summary>
    public ref struct CursorForFragment<T>
    {
        public Cursor<T> c;
        public static implicit operator Cursor<T>(CursorForFragment<T> cursor)
        { return cursor.c; }
    }
    public struct CursorForOldList
    {
        public TopCursor<Object> c;
        public static implicit operator TopCursor<Object>(CursorForOldList cursor)
        { return cursor.c; }
    }
    public struct CursorForOldVTEnum
    {
        public TopCursor<Object> c;
        public static implicit operator TopCursor<Object>(CursorForOldVTEnum cursor)
        { return cursor.c; }
    }
    /// <summary>
    /// Chosen when all three EnmTypeOf arguments are strings; the cursor is over chars.
    /// </summary>
    public struct CursorForString
    {
        public TopCursor<char> c;
        public static implicit operator TopCursor<char>(CursorForString cursor)
        { return cursor.c; }

    }
    public struct CursorForArray<T>
    {
        public TopCursor<T> c;
        public static implicit operator TopCursor<T>(CursorForArray<T> cursor)
        { return cursor.c; }
    }

    /// <summary>
    /// The debugger steps over these methods instead of into them.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    public class MatcherOps
    {
        /// <summary>
        /// Every EnmTypeOf overload throws when called. They differ only in which wrapper struct
        /// overload resolution selects; for example, a T[] first argument with Object and object
        /// picks CursorForArray&lt;T&gt;.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static CursorForArray<T> EnmTypeOf<T>(T[] a, Object b, object c)
        { throw new InvalidOperationException(); }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static CursorForVTEnum<T> EnmTypeOf<T>(IEnumerable<T> a, ValueType b, object c)
        { throw new InvalidOperationException(); }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static CursorForVTMSEnum<T> EnmTypeOf<T>(IEnumerable<T> a, ValueType b, IMatchingSource<T> c)
        { throw new InvalidOperationException(); }
        /// <summary>
        /// With an IList first argument and two ValueType arguments, this overload is chosen over
        /// the IEnumerable ones because IList is the more specific interface.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static CursorForOldList EnmTypeOf(IList a, ValueType b, ValueType c)
        { throw new InvalidOperationException(); }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static CursorForList<T> EnmTypeOf<T>(IList<T> a, ValueType b, ValueType c)
        { throw new InvalidOperationException(); }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static CursorForOldVTEnum EnmTypeOf(IEnumerable a, ValueType b, Object c)
        { throw new InvalidOperationException(); }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static CursorForString EnmTypeOf(String a, String b, String c)
        { throw new InvalidOperationException(); }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static CursorForEnum<T> EnmTypeOf<T>(IEnumerable<T> a, Object b, Object c)
        { throw new InvalidOperationException(); }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static CursorForVTEnum<T> EnmTypeOf<T>(IEnumerable<T> a, Object b, IMatchingSource<T> c)
        { throw new InvalidOperationException(); }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static CursorForOldEnum EnmTypeOf(IEnumerable a, Object b, Object c)
        { throw new InvalidOperationException(); }
        /// <summary>
        /// When the arguments are Fragment&lt;T&gt; values, overload resolution selects the ref
        /// struct wrapper over a Cursor&lt;T&gt;.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static CursorForFragment<T> EnmTypeOf<T>(Fragment<T> a, Fragment<T> b, Fragment<T> c)
        { throw new InvalidOperationException(); }
        /// <summary>
        /// Throws when called; its signature ties the return type and both out parameters to the
        /// type of the first argument.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static T Xpnd<T>(T a, out T b, out T c)
        { throw new InvalidOperationException(); }

        /// <summary>
        /// The Fragment&lt;T&gt; overload is preferred over the generic one for fragment arguments.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static Fragment<T> Xpnd<T>(Fragment<T> a, out Fragment<T> b, out Fragment<T> c)
        { throw new InvalidOperationException(); }
        /// <summary>
        /// The SlcTypeOf overloads map a collection, enumerator, cursor or array of T to
        /// Slice&lt;T&gt;, and non-generic IEnumerable or IEnumerator to Slice&lt;Object&gt;. Each
        /// one throws when called.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static Slice<T> SlcTypeOf<T>(IEnumerable<T> collection)
        { throw new InvalidOperationException(); }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static Slice<Object> SlcTypeOf(IEnumerator collection)
        { throw new InvalidOperationException(); }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static Slice<T> SlcTypeOf<T>(IEnumerator<T> collection)
        { throw new InvalidOperationException(); }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static Slice<T> SlcTypeOf<T>(Cursor<T> collection)
        { throw new InvalidOperationException(); }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static Slice<T> SlcTypeOf<T>(TopCursor<T> collection)
        { throw new InvalidOperationException(); }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static Slice<T> SlcTypeOf<T>(T[] collection)
        { throw new InvalidOperationException(); }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static Slice<Object> SlcTypeOf(IEnumerable collection)
        { throw new InvalidOperationException(); }

        /// <summary>
        /// Throws when called; its return type simply repeats the argument's type.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static T VarTypeOf<T>(T a)
        { throw new InvalidOperationException(); }
        /// <summary>
        /// The ItmTypeOf overloads give an element type: T for IEnumerable&lt;T&gt;, Char for
        /// String, and Object for non-generic IEnumerable. A string matches all three, but the
        /// exact String overload wins.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static T ItmTypeOf<T>(IEnumerable<T> enumerable)
        { throw new InvalidOperationException(); }
        
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static Char ItmTypeOf(String str) => throw new InvalidOperationException();
        
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static Object ItmTypeOf(IEnumerable enumerable) => throw new InvalidOperationException();

		/// <summary>
		/// The LstTypeOf overloads give an IList&lt;T&gt; type for a pair of bindings. The struct
		/// overload lets a T and a T? pair resolve to IList&lt;T&gt;, and the string overload
		/// accepts any char sequence as the second argument.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static IList<T> LstTypeOf<T>(T binding, T binding2) => throw new InvalidOperationException();

		[EditorBrowsable(EditorBrowsableState.Never)]
		public static IList<T> LstTypeOf<T>(T binding, Nullable<T> binding2) where T : struct => throw new InvalidOperationException();

        [EditorBrowsable(EditorBrowsableState.Never)]
		public static IList<T> LstTypeOf<T>(string l1, T l2) where T : IEnumerable<char> => throw new InvalidOperationException();

		/// <summary>
		/// For struct arguments the ValueType overload wins, because ValueType is a better
		/// conversion target than Object; this is the choice between DStructType and DObjectType.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static DStructType DMatchTypeOf(ValueType a) => throw new InvalidOperationException();
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static DObjectType DMatchTypeOf(Object a) => throw new InvalidOperationException();
		/// <summary>
		/// The choice between RStructType and RObjectType follows the same ValueType-over-Object
		/// rule.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static RStructType RMatchTypeOf(ValueType a)
        { throw new InvalidOperationException(); }
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static RObjectType RMatchTypeOf(Object a)
        { throw new InvalidOperationException(); }

		// This method is used to allocate items as an IList<> to opted matching bindings

		[EditorBrowsable(EditorBrowsableState.Never)]
        public static void AddBinding<T1, T2>(ref IList<T1> list, T2 value) where T2 : T1
        {
			// The list is created on the first binding, so a binding slot with no match stays
			// null. Because T2 derives from T1, value is added without a cast; for example, a null
			// list given 5 becomes [5].
			if (list is null)
				list = new List<T1>();
			list.Add(value);
        }

		/// <summary>
		/// When list is null or is not a List&lt;T&gt;, a new List&lt;T&gt; replaces it in the
		/// caller's variable before the add. The typed list is returned so the caller can keep
		/// using it without casting.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static IList<T> AddBinding<T>(ref IList list, T value)
        {
			var tlist = list as List<T>;
			if (tlist is null)
				list = tlist = new List<T>();
			tlist.Add(value);
			return tlist;
        }

		/// <summary>
		/// Trims a binding list back to an earlier length; a null list is left alone. Precondition:
		/// length is -1 with a non-empty list, or between 0 and Count.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static void SetLength<T>(IList<T> list, int length)
        {
            if (list != null)
            {
                // -1 removes only the last item. Otherwise a List<T> drops its tail in one call;
                // for example, 5 items with length 2 gives RemoveRange(2, 3). Other lists remove
                // from the end backwards, so the indices still to be removed stay valid.
                if (length == -1)
                    list.RemoveAt(list.Count - 1);
                else if (length == 0)
                    list.Clear();
                else if (list is List<T> tlist)
                    tlist.RemoveRange(length, list.Count - length);
                else
                    for (int i = list.Count - 1; i >= length; i--)
                        list.RemoveAt(i);
            }
        }

		/// <summary>
		/// Dispatches on the collection's runtime type, most specific first. Arrays also implement
		/// IList&lt;T&gt;, so the array test must come before the IList&lt;T&gt; test for arrays to
		/// get ArrayMatchingData instead of ListMatchingData.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static bool AllocFromEnum<T>(IEnumerable<T> collection, ref TopCursor<T> cursor)
        {
            if (collection == null)
                return false;
            if (collection is Slice<T>)
                AllocFromSlice<T>((Slice<T>)collection, ref cursor);
            else if (collection is T[])
                AllocFromArray<T>((T[])collection, ref cursor);
            else if (collection is IList<T>)
                AllocFromList<T>((IList<T>)collection, ref cursor);
            else if (collection is IMatchingSource<T>)
                AllocFromEnum<T>((IMatchingSource<T>)collection, ref cursor);
            else
            {
                // Matching data already of this exact type is reused by re-initialising it with
                // the new collection and resetting the cursor. Anything else makes the method
                // build a new TopCursor.
                GenericEnumeratorMatchingData<T> md = cursor.MatchingData as GenericEnumeratorMatchingData<T>;
                if (md != null)
                {
                    md.Init(collection);
                    cursor.Init();
                }
                else
                    cursor = new TopCursor<T>(new GenericEnumeratorMatchingData<T>(collection));
            }
            // False is returned only for a null collection; every other input yields true.
            return true;
        }

		/// <summary>
		/// Same reuse-or-replace pattern, with matching data that keeps the
		/// IMatchingSource&lt;T&gt;.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static bool AllocFromEnum<T>(IMatchingSource<T> collection, ref TopCursor<T> cursor)
        {
			if (collection is null)
				return false;
            GenericEnumeratorMatchingDataWithSource<T> gemd = cursor.MatchingData as GenericEnumeratorMatchingDataWithSource<T>;
            if (gemd != null)
            {
                gemd.Init(collection);
                cursor.Init();
            }
            else
                cursor = new TopCursor<T>(new GenericEnumeratorMatchingDataWithSource<T>(collection));
            return true;
        }

		/// <summary>
		/// No null check is needed because TStruct is a value type. The matching data type depends
		/// on both T and TStruct, so a cursor left over from a different struct type fails the cast
		/// and is replaced.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static bool AllocFromStructEnum<TStruct, T>(TStruct collection,
            ref TopCursor<T> cursor) where TStruct : struct, IEnumerable<T>
        {
            StructEnumMatchingData<T, TStruct> md = cursor.MatchingData as StructEnumMatchingData<T, TStruct>;
            if (md != null)
            {
                md.Init(collection);
                cursor.Init();
            }
            else
                cursor = new TopCursor<T>(new StructEnumMatchingData<T, TStruct>(collection));
            return true;
        }

		/// <summary>
		/// Same pattern as the struct enumerable case, using list-based matching data for struct
		/// lists.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static bool AllocFromStructList<TList, T>(TList collection, ref TopCursor<T> cursor)
            where TList : struct, IList<T>
        {
            StructListMatchingData<T, TList> md = cursor.MatchingData as StructListMatchingData<T, TList>;
            if (md != null)
            {
                md.Init(collection);
                cursor.Init();
            }
            else
                cursor = new TopCursor<T>(new StructListMatchingData<T, TList>(collection));
            return true;
        }

		/// <summary>
		/// TStruct must be both an enumerable and an IMatchingSource&lt;T&gt;; the data is reused
		/// only when it already has this exact generic type.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static bool AllocFromMSStructEnum<TStruct, T>(TStruct collection, ref TopCursor<T> cursor)
            where TStruct : struct, IEnumerable<T>, IMatchingSource<T>
        {
            StructEnumMatchingDataWithSource<T, TStruct> md = cursor.MatchingData as StructEnumMatchingDataWithSource<T, TStruct>;
            if (md != null)
            {
                md.Init(collection);
                cursor.Init();
            }
            else
                cursor = new TopCursor<T>(new StructEnumMatchingDataWithSource<T, TStruct>(collection));
            return true;
        }

		/// <summary>
		/// The reuse test accepts any EnumMatchingData already on the cursor; a new cursor is built
		/// with StructEnumMatchingData&lt;TStruct&gt; around the struct.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static bool AllocFromStructEnum<TStruct>(TStruct collection,
            ref TopCursor<Object> cursor) where TStruct : struct, IEnumerable, IEquatable<TStruct>
        {
            EnumMatchingData md = cursor.MatchingData as EnumMatchingData;
            if (md != null)
            {
                md.Init(collection);
                cursor.Init();
            }
            else
                cursor = new TopCursor<Object>(new StructEnumMatchingData<TStruct>(collection));
            return true;
        }

		/// <summary>
		/// IList extends IEnumerable, so the struct list satisfies AllocFromStructEnum's
		/// constraints and is handled the same way.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static bool AllocFromOldStructList<TStruct>(TStruct collection,
            ref TopCursor<Object> cursor) where TStruct : struct, IList, IEquatable<TStruct> =>
            AllocFromStructEnum<TStruct>(collection, ref cursor);

		/// <summary>
		/// A null string returns false and leaves the cursor untouched.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static bool AllocFromString(String collection, ref TopCursor<char> cursor)
        {
            if (collection == null)
                return false;
            StringMatchingData smd = cursor.MatchingData as StringMatchingData;
            if (smd != null)
            {
                smd.Init(collection);
                cursor.Init();
            }
            else
                cursor = new TopCursor<char>(new StringMatchingData(collection));
            return true;
        }

		/// <summary>
		/// Strings take the StringMatchingData path; any other char sequence goes through the
		/// generic enumerable dispatch. Null returns false before either path runs.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static bool Alloc(IEnumerable<char> collection, ref TopCursor<char> cursor)
        {
            if (collection == null)
                return false;
            String col;
            if ((col = collection as String) != null)
                AllocFromString(col, ref cursor);
            else
                AllocFromEnum<char>(collection, ref cursor);
            return true;
        }

		/// <summary>
		/// A cursor already over the slice's data from the slice's start is only reset; any other
		/// cursor, empty or over earlier data, is replaced by a fresh cursor from the slice.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		internal static bool AllocFromSlice<T>(Slice<T> slice, ref TopCursor<T> cursor)
        {
			// The cursor's start is found as RootIndex minus Index. For example, with RootIndex 5
			// and Index 2 the start is 3, so a slice with StartIndex 3 over the same matching data
			// only gets Init.
			if (cursor.IsNull || !ReferenceEquals(cursor.MatchingData, slice.MatchingData) || cursor.RootIndex - cursor.Index != slice.StartIndex)
				cursor = slice.GetCursor();
			else
				cursor.Init();
            return true;
        }

		/// <summary>
		/// Unlike AllocFromEnum, this method has no IMatchingSource branch. Slices and arrays are
		/// checked before falling back to ListMatchingData, for the same ordering reason.
		/// </summary>
		public static bool AllocFromList<T>(IList<T> collection, ref TopCursor<T> cursor)
        {
            if (collection == null)
                return false;
            if (collection is Slice<T>)
                AllocFromSlice<T>((Slice<T>)collection, ref cursor);
            else if (collection is T[])
                AllocFromArray<T>((T[])collection, ref cursor);
            else
            {
                ListMatchingData<T> md = cursor.MatchingData as ListMatchingData<T>;
                if (md != null)
                {
                    md.Init(collection);
                    cursor.Init();
                }
                else
                    cursor = new TopCursor<T>(new ListMatchingData<T>(collection));
            }
            return true;
        }

		/// <summary>
		/// Reuses ArrayMatchingData when the cursor already has it; a null array returns false.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static bool AllocFromArray<T>(T[] collection, ref TopCursor<T> cursor)
        {
            if (collection == null)
                return false;
                ArrayMatchingData<T> amd = cursor.MatchingData as ArrayMatchingData<T>;
                if (amd != null)
                {
                    amd.Init(collection);
                cursor.Init();
                }
                else
                    cursor = new TopCursor<T>(new ArrayMatchingData<T>(collection));
            return true;
        }

		/// <summary>
		/// Non-generic path: items are exposed as Object through EnumMatchingData.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static bool AllocFromEnum(IEnumerable collection, ref TopCursor<Object> cursor)
        {
            if (collection == null)
                return false;
                EnumMatchingData md = cursor.MatchingData as EnumMatchingData;
                if (md != null)
                {
                    md.Init(collection);
                cursor.Init();
                }
                else
                    cursor = new TopCursor<Object>(new EnumMatchingData(collection));
            return true;
        }

		/// <summary>
		/// Always succeeds; the cursor is the fragment's own enumerator.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static bool AllocComparisonEnum<T>(in Fragment<T> f, out Cursor<T> cursor)
        {
            cursor = f.GetEnumerator();
            return true;
        }

		/// <summary>
		/// Returns false only when GetEnumerator yields null.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static bool AllocComparisonEnum<T>(IEnumerable<T> a, out IEnumerator<T> enumerator)
        {
            enumerator = a.GetEnumerator();
            return enumerator != null;
        }

		/// <summary>
		/// Forwards to the non-generic AllocFromEnum and discards its bool result.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static void AllocFromFromList(IList collection, ref TopCursor<Object> cursor) =>
                AllocFromEnum(collection, ref cursor);

		/// <summary>
		/// Checks that the cursor's remaining items equal the collection's items in order, and that
		/// both run out together. The outer Save marks the starting point. Each loop pass adds an
		/// inner Save before MoveNext and commits it once the items match. For example, cursor
		/// [a,b] against [a,b] matches twice, then both end, so the result is true; against [a,b,c]
		/// the cursor ends first and the result is false.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static bool CompareFragment<T>(Cursor<T> cursor, IEnumerable collection) where T : class
        {
            IEnumerator b = collection.GetEnumerator();
            cursor.Save();
            while (true)
            {
                cursor.Save();
                if (!cursor.MoveNext())
                {
                    // The collection still has items after the cursor ran out. The two Rollbacks
                    // undo the inner and outer saves, returning the cursor to where the comparison
                    // began.
                    if (b.MoveNext())
                    {
                        cursor.Rollback();
                        cursor.Rollback();
                        return false;
                    }
                    // Both sequences ended together: the inner save is restored and the outer one
                    // committed.
                    cursor.Restore();
                    cursor.Commit();
                    return true;
                }
                // MoveNext is skipped when the collection has already ended. Object.Equals handles
                // null on either side, so a null item equals only another null.
                if ((!b.MoveNext()) || (!Object.Equals(cursor.Value, b.Current)))
                {
                    cursor.Rollback();
                    cursor.Rollback();
                    return false;
                }
                cursor.Commit();
            }
        }

		/// <summary>
		/// Reads the first element to test for emptiness. A non-empty sequence is wrapped with its
		/// already-advanced enumerator, so that element is not lost. An empty one returns e, or
		/// null when failed[0] is set.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static IEnumerable<T> StartEnumeration<T>(IEnumerable<T> e, bool[] failed)
        {
            IEnumerator<T> enumerator = e.GetEnumerator();
            if (enumerator.MoveNext())
                return new StartedEnumeration<T>(e, enumerator);
            return (failed[0]) ? null : e;
        }
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static IEnumerable StartEnumeration(IEnumerable e, bool[] failed)
        {
            IEnumerator enumerator = e.GetEnumerator();

            // The non-generic enumerable and enumerator are wrapped so the same
            // StartedEnumeration<object> type can hold them.
            if (enumerator.MoveNext())
                return new StartedEnumeration<object>(new LegacyEnumerableWrapper(e),
                    new LegacyEnumeratorWrapper(enumerator));
            return (failed[0]) ? null : e;
        }

		/// <summary>
		/// Three-way step for an element-wise comparison. It returns 1 when enum2 is exhausted
		/// (committing the cursor), -1 when enum2 has an item but the cursor does not (rolling
		/// back), and 0 when both advanced. Because enum2 is tested first, exhausting both at once
		/// gives 1.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static int PrepareComparison<T>(Cursor<T> cursor, IEnumerator enum2)
        {
            if (!enum2.MoveNext())
            {
                cursor.Commit();
                return 1;
            }
            else if ((!cursor.MoveNext()))
            {
                cursor.Rollback();
                return -1;
            }
            return 0;
        }

		/// <summary>
		/// Same logic as the Cursor&lt;T&gt; overload, applied to a TopCursor&lt;T&gt;.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static int PrepareComparison<T>(TopCursor<T> cursor, IEnumerator enum2)
        {
            if (!enum2.MoveNext())
            {
                cursor.Commit();
                return 1;
            }
            else if ((!cursor.MoveNext()))
            {
                cursor.Rollback();
                return -1;
            }
            return 0;
        }

		/// <summary>
		/// The cursor only supplies T and is never read. The result is true when T is fragmentType
		/// or derives from or implements it; for example, fragmentType Object with T String gives
		/// true.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static bool IsAssignable<T>(Type fragmentType, Cursor<T> cursor) => fragmentType.IsAssignableFrom(typeof(T));

		[EditorBrowsable(EditorBrowsableState.Never)]
		public static bool GetRelativeItem<T>(ref Cursor<T> cursor, int relativeOffset, out T item) =>
                cursor.GetRelativeItem(relativeOffset, out item);

		[EditorBrowsable(EditorBrowsableState.Never)]
		public static bool GetRelativeItem<T>(ref TopCursor<T> cursor, int relativeOffset, out T item) =>
                cursor.GetRelativeItem(relativeOffset, out item);

		/// <summary>
		/// Turns the bool-plus-out pattern into a nullable: item is null exactly when the lookup
		/// fails.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static bool GetRelativeItem<T>(ref Cursor<T> cursor, int relativeOffset, out T? item) where T : struct
        {
            T returnItem;
            if (cursor.GetRelativeItem(relativeOffset, out returnItem))
            {
                item = returnItem;
                return true;
            }
            else
            {
                item = null;
                return false;
            }
        }

		/// <summary>
		/// Same conversion as the Cursor&lt;T&gt; overload, for a TopCursor&lt;T&gt;.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static bool GetRelativeItem<T>(ref TopCursor<T> cursor, int relativeOffset, out T? item) where T : struct
        {
            T returnItem;
            if (cursor.GetRelativeItem(relativeOffset, out returnItem))
            {
                item = returnItem;
                return true;
            }
            else
            {
                item = null;
                return false;
            }
        }

		/// <summary>
		/// Sets only the single value; values is left as it was.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static void Return<T>(ref MultiResult<T> result, T value) => result.value = value;

		/// <summary>
		/// Sets only the sequence; value is left as it was.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static void Return<T>(ref MultiResult<T> result, IEnumerable<T> values) => result.values = values;

		/// <summary>
		/// Any side effects happen while the caller evaluates expr, before the call.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static void Eval<T>(T expr)
	    {
		    // This just consumes/ignores the argument
	    }
    }
}
