using Zenletia.Parsers.Coco;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Reflection;

namespace Zenletia.Common.Tools.Parser
{
    using System.Collections.Immutable;
    using System.Runtime.CompilerServices;
    using Matchine.Runtime.Collections;
    using static System.Runtime.CompilerServices.MethodImplOptions;

    /// <summary>
    /// Specifies whether a selector code represents optional or non-optional parsing.
    /// </summary>
    public struct SelectorCode
    {
        /// <summary>
        /// Flag bit marking a code as optional; it lies above CodeMask, so it can be OR-ed onto a
        /// token kind without changing the kind.
        /// </summary>
        internal const int OptMask = 0x40000000;
        /// <summary>
        /// Flag bit marking a negated code, accepted when the scanner token kind differs from the
        /// code.
        /// </summary>
        internal const int NotMask = 0x20000000;
        /// <summary>
        /// Low 29 bits hold the token kind; any bit outside this mask is a flag, which is how
        /// operator | detects flagged operands.
        /// </summary>
        internal const int CodeMask = 0x1fffffff;
        internal readonly int Value;
        internal readonly IEnumerable<int> ValueSet;
        private SelectorCode(int value, IEnumerable<int> valueSet)
        {
            Value = value;
            ValueSet = valueSet;
        }

        /// <summary>
        /// A selector holds either one code in Value or a set in ValueSet; a null set means the
        /// single form.
        /// </summary>
        internal bool IsSingle => ValueSet == null;

        /// <summary>
        /// Optional accept
        /// </summary>
        public static SelectorCode Opt = new SelectorCode(OptMask, null);

        /// <summary>
        /// Given the single code the transition is accepting if the scanner token kind
        /// does not match the given code.
        /// </summary>
        public static SelectorCode Not = new SelectorCode(NotMask, null);

        /// <summary>
        /// Implicit single accepting value.
        /// </summary>
        /// <param name="code">Accepting value.</param>
        /// <returns>A new <see cref="SelectorCode"/> instance.</returns>
        /// <remarks>Not and Opt codes are not implicitly converted</remarks>
        public static implicit operator SelectorCode(int code)
        {
            return new SelectorCode(code, null);
        }

        /// <summary>
        /// Implicit array of accepting values.
        /// </summary>
        /// <param name="codes">Accepting values.</param>
        /// <returns>A new <see cref="SelectorCode"/> instance.</returns>
        public static implicit operator SelectorCode(int[] codes)
        {
            if (codes == null)
                throw new ArgumentNullException(nameof(codes));
            // Value stays 0 for set forms, so a flag can still be OR-ed on later through operator
            // |.
            return new SelectorCode(0, codes);
        }

        /// <summary>
        /// Implicit hash set of accepting values.
        /// </summary>
        /// <param name="codes">Accepting values.</param>
        /// <returns>A new <see cref="SelectorCode"/> instance.</returns>
        public static implicit operator SelectorCode(ImmutableHashSet<int> codes)
        {
            if (codes == null)
                throw new ArgumentNullException(nameof(codes));
            return new SelectorCode(0, codes);
        }

        /// <summary>
        /// Creates a selector code by combining two other selector codes.
        /// </summary>
        /// <param name="left">Left code value.</param>
        /// <param name="right">Right code value.</param>
        /// <returns>A new <see cref="SelectorCode"/> instance.</returns>
        /// <exception cref="InvalidOperationException">Both codes are value sets or both carry flags.</exception>
        public static SelectorCode operator |(SelectorCode left, SelectorCode right)
        {
            // Only one side may carry a value set and only one side may carry flags; otherwise one
            // of them would be lost when the two are merged.
            if (left.ValueSet != null && right.ValueSet != null || (left.Value & ~SelectorCode.CodeMask) != 0 && (right.Value & ~SelectorCode.CodeMask) != 0)
                throw new InvalidOperationException("Left or right value must be a option SelectorCode");

            // Example: Opt | 5 gives Value 0x40000005 with no set, and Not | new[] {3, 4} gives
            // Value 0x20000000 with the set {3, 4}.
            return new SelectorCode(
                left.Value | right.Value,
                left.ValueSet ?? right.ValueSet);
        }
    }

    public static class ParseSelectorSExt
    {
        public static ImmutableHashSet<T>.Builder Add<T>(this ImmutableHashSet<T>.Builder set, params T[] values)
        {
            for (var i = 0; i < values.Length; i++)
                set.Add(values[i]);
            return set;
        }

        public static ImmutableHashSet<T>.Builder Add<T>(this ImmutableHashSet<T>.Builder set, IEnumerable<T> values)
        {
            foreach (var tk in values)
                set.Add(tk);
            return set;
        }

        /// <summary>
        /// Returns the same instance when no values are given, so no builder is allocated in that
        /// case.
        /// </summary>
        public static ImmutableHashSet<T> Remove<T>(this ImmutableHashSet<T> set, params T[] values)
        {
            var count = values.Length;
            if (count == 0)
                return set;
            var builder = set.ToBuilder();
            // Removes in reverse order; order does not matter for a set, it only saves a separate
            // index.
            while (count-- > 0)
                builder.Remove(values[count]);
            return builder.ToImmutable();
        }

        public static ImmutableHashSet<T>.Builder Remove<T>(this ImmutableHashSet<T>.Builder set, params T[] values)
        {
            var count = values.Length;
            while (count-- > 0)
                set.Remove(values[count]);
            return set;
        }

        public static ParseSelector<TDelegate>.Selector Except<TDelegate>(this ParseSelector<TDelegate> selector
            , IEnumerable<int> codes)
            where TDelegate : class
        {
            // The selector is converted first so both overloads share the Selector.Except
            // implementation.
            return ((ParseSelector<TDelegate>.Selector)selector).Except(codes);
        }

        public static ParseSelector<TDelegate>.Selector Except<TDelegate>(this ParseSelector<TDelegate> selector, params int[] codes)
            where TDelegate : class
        {
            return ((ParseSelector<TDelegate>.Selector)selector).Except(codes);
        }
    }

    internal struct ParseSelectorFactory
    {

        /// <summary>
        /// Parse methods take the fragment by reference, so reflection lookup must use the by-ref
        /// type or the method will not be found.
        /// </summary>
        internal static readonly Type FragmentType = typeof(Fragment<Token>).MakeByRefType();
    }

    /// <summary>
    /// Factory for building a <see cref="ParseSelector{TDelegate}"/> instance
    /// </summary>
    /// <typeparam name="TDelegate">Delegate in <see cref="ParseSelector{TDelegate}"/>.</typeparam>
    internal partial struct ParseSelectorFactory<TDelegate>
        where TDelegate : class
    {

        HashSet<string> addedMethods;
        List<MethodEntry> methodTable;

        readonly string defaultMethodName, whenFailMethodName;
        readonly ParseSelector<TDelegate>.Selector baseSelector;

        internal ParseSelectorFactory(string defaultMethodName = null, string whenFailMethodName = null
            , ParseSelector<TDelegate>.Selector baseSelector = default)
        {
            // Clears every field first, because a struct constructor must assign all fields before
            // the named ones are set.
            this = default;
            this.defaultMethodName = defaultMethodName;
            this.whenFailMethodName = whenFailMethodName;
            this.baseSelector = baseSelector;
        }

        struct MethodEntry
        {
            public readonly string MethodName;
            public readonly List<int[]> Codes;
            public MethodEntry(string methodName)
            {
                MethodName = methodName;
                Codes = new List<int[]>();
            }
        }

        /// <summary>
        /// Each method name may be registered only once; a second Add with the same name throws
        /// ArgumentException.
        /// </summary>
        MethodEntry Init(string methodName)
        {
            // The tables are created lazily, so a default-constructed factory with no Add calls
            // leaves methodTable null.
            if (addedMethods == null)
            {
                addedMethods = new HashSet<string>();
                methodTable = new List<MethodEntry>();

            }
            else if (addedMethods.Contains(methodName))
                throw new ArgumentException(string.Format("Method '{0}' already added", methodName));

            addedMethods.Add(methodName);
            methodTable.Add(new MethodEntry(methodName));
            // Returns the stored entry; it is a struct, but its Codes list is shared by reference,
            // so callers adding to it update the table.
            return methodTable[methodTable.Count - 1];
        }

        /// <summary>
        /// Adds a method with a single accepting value.
        /// </summary>
        /// <param name="methodName">Name of method.</param>
        /// <param name="code">Accepting value.</param>
        public void Add(string methodName, int code)
        {
            Init(methodName).Codes.Add(new[] { code });
        }

        /// <summary>
        /// Adds a method
        /// </summary>
        /// <param name="methodName">Name of method.</param>
        /// <param name="codes">Accepting values.</param>
        public void Add(string methodName, params SelectorCode[] codes)
        {
            // The codes form one case, which SelectorCase expands into one or more code arrays in
            // the method's list.
            var caseList = Init(methodName).Codes;
            var tempCase = new SelectorCase(codes);
            tempCase.AddCasesTo(caseList);
        }

        /// <summary>
        /// Adds a method
        /// </summary>
        /// <param name="methodName">Name of method.</param>
        /// <param name="cases">Accepting cases.</param>
        public void Add(string methodName, params SelectorCase[] cases)
        {
            var caseList = Init(methodName).Codes;
            foreach (var @case in cases)
                @case.AddCasesTo(caseList);
        }

        internal void GetParams(Type ownerType,
            Type[] paramTypes, out TDelegate defaultMethod, out TDelegate whenFailMethod, out ImmutableDictionary<int, ParseSelector<TDelegate>.MethodEntry> methodTable)
        {
            new Builder(ownerType, paramTypes)
                .GetParams(defaultMethodName, whenFailMethodName, this.methodTable, this.baseSelector, out defaultMethod, out whenFailMethod, out methodTable);
        }

        partial struct Builder
        {

            Type ownerType, delegateType;
            Type[] paramTypes;

            public Builder(Type ownerType, Type[] paramTypes)
            {
                this.ownerType = ownerType;
                this.paramTypes = paramTypes;
                delegateType = typeof(TDelegate);
            }

            /// <summary>
            /// Builds one entry per first token code: either a direct method, or a list of
            /// lookahead choices tried in order.
            /// </summary>
            void AddMethod(Dictionary<int, TempEntry> builderMap
                , MethodEntryKind kind, TDelegate method
                , int code, int[] @case = null, int firstCodeToMatch = 0, bool isLast = false
                )
            {
                TempEntry tempEntry;
                if (builderMap.TryGetValue(code, out tempEntry))
                {
                    // A code that already maps directly to a method cannot also get choices, so an
                    // ambiguous grammar fails here at build time.
                    if (tempEntry.Choices == null)
                        throw new InvalidOperationException($"Method entry for token {code} is not consistent. It already has a direct matching method ('{((Delegate)(object)tempEntry.Method).Method.Name}') while trying to add '{((Delegate)(object)method).Method.Name}'.");

                    // A single-code method added after choices becomes a choice with no further
                    // codes to match.
                    if (kind == MethodEntryKind.Single)
                        tempEntry.Choices.Add(new ParseSelector<TDelegate>.LookupData(method, null, 0));
                    else
                        tempEntry.Choices.Add(new ParseSelector<TDelegate>.LookupData(method, @case, firstCodeToMatch));
                }
                else
                {
                    // A single code, or the last element of a multi-token case, maps straight to
                    // the method; any other first sighting starts a choice list.
                    if (kind == MethodEntryKind.Single || (kind == MethodEntryKind.Multi & isLast))
                        builderMap.Add(code, new TempEntry { Method = method });
                    else
                    {
                        // Capacity 1 because most codes get only one choice.
                        var dataBuilder = ImmutableArray.CreateBuilder<ParseSelector<TDelegate>.LookupData>(1);
                        dataBuilder.Add(new ParseSelector<TDelegate>.LookupData(method, @case, firstCodeToMatch));
                        builderMap.Add(code, new TempEntry { Choices = dataBuilder });
                    }
                }
            }

            /// <summary>
            /// Keys each case by its first code, and by each code after a leading run of optional
            /// ones. Entries of the base selector are kept for the codes this factory leaves out.
            /// </summary>
            internal void GetParams(string defaultMethodName, string whenFailMethodName, List<MethodEntry> methodTable,
                ParseSelector<TDelegate>.Selector baseSelector, out TDelegate defaultMethod, out TDelegate whenFailMethod,
                out ImmutableDictionary<int, ParseSelector<TDelegate>.MethodEntry> methods)
            {
                defaultMethod = defaultMethodName == null ? null : CreateDelegate(defaultMethodName);
                whenFailMethod = whenFailMethodName == null ? null : CreateDelegate(whenFailMethodName);
                var builderMap = new Dictionary<int, TempEntry>();
                foreach (var entry in methodTable ?? new List<MethodEntry>())
                {
                    var method = CreateDelegate(entry.MethodName);
                    foreach (var @case in entry.Codes)
                    {
                        if (@case.Length == 1)
                        {
                            AddMethod(builderMap, MethodEntryKind.Single, method, @case[0]);
                            continue;
                        }
                        for (int i = 0; i < @case.Length; i++)
                        {
                            AddMethod(builderMap, MethodEntryKind.Multi, method, @case[i] & SelectorCode.CodeMask, @case, i + 1, i == @case.Length - 1);
                            if ((@case[i] & unchecked((int)0xE0000000)) != SelectorCode.OptMask)
                                break;
                        }
                    }
                }
                var result = ImmutableDictionary.CreateBuilder<int, ParseSelector<TDelegate>.MethodEntry>();
                foreach (var pair in builderMap)
                    result.Add(pair.Key, new ParseSelector<TDelegate>.MethodEntry(pair.Value.Method, pair.Value.Choices));
                if (baseSelector.MethodTable != null)
                    foreach (var pair in baseSelector.MethodTable)
                        if (!result.ContainsKey(pair.Key))
                            result.Add(pair);
                methods = result.ToImmutable();
            }

            public TDelegate CreateDelegate(string methodName)
            {
                // Looks up instance methods of any visibility whose parameters match exactly,
                // by-ref types included.
                var methodInfo = ownerType.GetMethod(methodName,
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, paramTypes, null);
                if (methodInfo == null)
                    throw new InvalidOperationException($"Instance method '{methodName}' could not be found in '{ownerType.Name}'");

                // Creates an open-instance delegate with a null target, so the owner instance is
                // passed as the first argument on each call.
                return (TDelegate)(object)Delegate.CreateDelegate(delegateType, null, methodInfo);
            }

            enum MethodEntryKind
            {
                Single = 0,
                Multi = 1,
                Optional = 2
            }

            struct TempEntry
            {
                public TDelegate Method;
                public ImmutableArray<ParseSelector<TDelegate>.LookupData>.Builder Choices;
            }
        }
    }

    /// <summary>
    /// Fluent interface for declaring a <see cref="ParseSelector{TOwner, TReturn}"/> instance.
    /// </summary>
    /// <typeparam name="TOwner">Class owner of parse methods.</typeparam>
    /// <typeparam name="TReturn">Type returned by the parse method.</typeparam>
    public struct ParseSelectorFactory<TOwner, TReturn> : IEnumerable
        where TReturn : class
    {

        /// <summary>
        /// Wraps the delegate-typed factory so grammar code can use collection-initializer syntax
        /// with method names.
        /// </summary>
        ParseSelectorFactory<ParseMethod<TOwner, TReturn>> actualFactory;
        /// <summary>
        /// Creates a new <see cref="ParseSelectorFactory{TOwner, TReturn}"/>
        /// </summary>
        public ParseSelectorFactory(string defaultMethodName = null, string whenFailMethodName = null, ParseSelector<ParseMethod<TOwner, TReturn>>.Selector baseSelector = default(ParseSelector<ParseMethod<TOwner, TReturn>>.Selector))
            => actualFactory = new ParseSelectorFactory<ParseMethod<TOwner, TReturn>>(defaultMethodName, whenFailMethodName, baseSelector);

        /// <summary>
        /// Adds a parse method to the factory.
        /// </summary>
        /// <param name="methodName">Name of parse method.</param>
        /// <param name="code">Accepting value.</param>
        public void Add(string methodName, int code) => actualFactory.Add(methodName, code);

        /// <summary>
        /// Adds a parse method to the factory.
        /// </summary>
        /// <param name="methodName">Name of parse method.</param>
        /// <param name="codes">Accepting values.</param>
        public void Add(string methodName, params SelectorCode[] codes) => actualFactory.Add(methodName, codes);

        /// <summary>
        /// Adds a parse method to the factory.
        /// </summary>
        /// <param name="methodName">Name of parse method.</param>
        /// <param name="cases">Accepting values.</param>
        public void Add(string methodName, params SelectorCase[] cases) => actualFactory.Add(methodName, cases);
        /// <summary>
        /// Creates an instance of <see cref="ParseSelector{TOwner, TReturn}"/> from this factory.
        /// </summary>
        /// <param name="factory"></param>
        /// <returns></returns>
        public static implicit operator ParseSelector<TOwner, TReturn>(ParseSelectorFactory<TOwner, TReturn> factory)
        {
            ParseMethod<TOwner, TReturn> defaultMethod, whenFailMethod;
            ImmutableDictionary<int, ParseSelector<ParseMethod<TOwner, TReturn>>.MethodEntry> methodTable;
            // The parse method signature is a single by-ref fragment parameter.
            factory.actualFactory.GetParams(typeof(TOwner)
                , new[] { ParseSelectorFactory.FragmentType }
                , out defaultMethod, out whenFailMethod, out methodTable);

            return new ParseSelector<TOwner, TReturn>(defaultMethod, whenFailMethod, methodTable);
        }

        /// <summary>
        /// IEnumerable is implemented only so collection initializers compile; enumerating always
        /// throws.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Fluent interface for declaring a <see cref="ParseSelector{TOwner, TParam, TReturn}"/> instance.
    /// </summary>
    /// <typeparam name="TOwner">Class owner of parse methods.</typeparam>
    /// <typeparam name="TParam">Extra parameter type.</typeparam>
    /// <typeparam name="TReturn">Type returned by the parse method.</typeparam>
    public struct ParseSelectorFactory<TOwner, TParam, TReturn> : IEnumerable
        where TParam : struct
        where TReturn : class
    {
        ParseSelectorFactory<ParseMethod<TOwner, TParam, TReturn>> actualFactory;

        /// <summary>
        /// Creates a new <see cref="ParseSelectorFactory{TOwner, TParam, TReturn}"/>
        /// </summary>
        public ParseSelectorFactory(string defaultMethodName = null, string whenFailMethodName = null, ParseSelector<ParseMethod<TOwner, TParam, TReturn>>.Selector baseSelector = default(ParseSelector<ParseMethod<TOwner, TParam, TReturn>>.Selector))
            => actualFactory = new ParseSelectorFactory<ParseMethod<TOwner, TParam, TReturn>>(defaultMethodName, whenFailMethodName, baseSelector);

        /// <summary>
        /// Adds a parse method to the factory.
        /// </summary>
        /// <param name="methodName">Name of parse method.</param>
        /// <param name="code">Accepting value.</param>
        public void Add(string methodName, int code) => actualFactory.Add(methodName, code);

        /// <summary>
        /// Adds a parse method to the factory.
        /// </summary>
        /// <param name="methodName">Name of parse method.</param>
        /// <param name="codes">Accepting values.</param>
        public void Add(string methodName, params SelectorCode[] codes) => actualFactory.Add(methodName, codes);

        /// <summary>
        /// Adds a parse method to the factory.
        /// </summary>
        /// <param name="methodName">Name of parse method.</param>
        /// <param name="cases">Accepting values.</param>
        public void Add(string methodName, params SelectorCase[] cases) => actualFactory.Add(methodName, cases);
        /// <summary>
        /// Creates an instance of <see cref="ParseSelector{TOwner, TParam, TReturn}"/> from this factory.
        /// </summary>
        /// <param name="factory"></param>
        /// <returns></returns>
        public static implicit operator ParseSelector<TOwner, TParam, TReturn>(ParseSelectorFactory<TOwner, TParam, TReturn> factory)
        {
            ParseMethod<TOwner, TParam, TReturn> defaultMethod, whenFailMethod;
            ImmutableDictionary<int, ParseSelector<ParseMethod<TOwner, TParam, TReturn>>.MethodEntry> methodTable;
            // Methods with an extra parameter take it by reference after the fragment, so both
            // types must be by-ref for the lookup.
            factory.actualFactory.GetParams(typeof(TOwner)
                , new[] { ParseSelectorFactory.FragmentType, typeof(TParam).MakeByRefType() }
                , out defaultMethod, out whenFailMethod, out methodTable);

            return new ParseSelector<TOwner, TParam, TReturn>(defaultMethod, whenFailMethod, methodTable);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            throw new NotSupportedException();
        }
    }

}
