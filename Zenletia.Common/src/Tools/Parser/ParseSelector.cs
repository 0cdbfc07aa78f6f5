/*
 * Chooses and runs a parse method from the first token's kind and, when needed, a short lookahead.
 * A method table maps each first-token kind to a MethodEntry that either names one delegate or
 * holds LookupData choices tried in order against the following tokens. The typed Parse methods
 * fall back to a caller-supplied method, then a global default, and call the fail method when the
 * chosen one returns null. Selector exposes the table alone for narrowing or rebinding to another
 * delegate type, and SelectorCase expands code sets into flat int arrays.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using Zenletia.Matchine.Runtime.Collections;
using Zenletia.Parsers.Coco;

namespace Zenletia.Common.Tools.Parser
{
    public abstract partial class ParseSelector<TDelegate> where TDelegate : class
    {
        protected readonly TDelegate? globalDefaultMethod;
        protected readonly TDelegate whenFailMethod;
        private ImmutableDictionary<int, MethodEntry> methodTable;

        internal ParseSelector(TDelegate? globalDefaultMethod, TDelegate whenFailMethod, ImmutableDictionary<int, MethodEntry> methodTable)
        {
            this.globalDefaultMethod = globalDefaultMethod;
            this.whenFailMethod = whenFailMethod;
            this.methodTable = methodTable;
        }

        internal ImmutableDictionary<int, MethodEntry> MethodTable => methodTable;

        /// <summary>
        /// tokens[0] is read unconditionally, so callers must ensure at least one token; the Parse
        /// methods check this first.
        /// </summary>
        protected bool GetMethod(in Fragment<Token> tokens, out TDelegate method)
        {
            method = default!;
            return methodTable.TryGetValue(tokens[0].kind, out var entry) && entry.Match(in tokens, out method);
        }
        
        /// <summary>
        /// Builds a delegate of newDelegateType over the same target and method;
        /// Delegate.CreateDelegate throws when the signatures are incompatible.
        /// </summary>
        private static object ConvertDelegateType(object method, Type newDelegateType)
        {
            Delegate source = (Delegate)method;
            return Delegate.CreateDelegate(newDelegateType, source.Target, source.Method);
        }

        internal partial struct MethodEntry
        {
            internal readonly TDelegate Method;
            internal readonly ImmutableArray<LookupData> Choices;

            /// <summary>
            /// An entry without choices maps its first token straight to Method.
            /// </summary>
            internal bool IsSingleCase => Choices.IsDefault;

            public MethodEntry(TDelegate method, ImmutableArray<LookupData>.Builder? choices)
            {
                Method = method;
                // MoveToImmutable avoids a copy but requires a full builder, so one with spare
                // capacity is copied with ToImmutable. A null builder leaves Choices default,
                // marking a single-case entry.
                Choices = choices is null? default : (choices.Capacity == choices.Count ? choices.MoveToImmutable() : choices.ToImmutable());
            }

            public bool Match(in Fragment<Token> tokens, out TDelegate method)
            {
                if(IsSingleCase)
                {
                    method = Method;
                    return true;
                }

                // count is how many tokens are known to be available, starting with the first;
                // passing it by ref lets later choices reuse what earlier ones fetched. The first
                // matching choice wins.
                int count = 1;
                for (int i = 0, length = Choices.Length; i < length; i++)
                {
                    var item = Choices[i];
                    if (item.Match(tokens, ref count))
                    {
                        method = item.Method;
                        return true;
                    }
                }

                method = default!;
                return false;
            }

            public ParseSelector<TNewDelegate>.MethodEntry Convert<TNewDelegate>(Type newDelegateType) where TNewDelegate : class
            {
                if (this.IsSingleCase)
                    return new ParseSelector<TNewDelegate>.MethodEntry((TNewDelegate)ConvertDelegateType(this.Method, newDelegateType), null);

                ImmutableArray<ParseSelector<TNewDelegate>.LookupData>.Builder builder = ImmutableArray.CreateBuilder<ParseSelector<TNewDelegate>.LookupData>(this.Choices.Length);

                foreach (LookupData item in this.Choices)
                    builder.Add(item.Convert<TNewDelegate>(newDelegateType));

                // Choice entries carry no Method of their own; the builder was sized to
                // Choices.Length, so the constructor takes the MoveToImmutable path.
                return new ParseSelector<TNewDelegate>.MethodEntry(null!, builder);
            }
        }

        internal struct LookupData
        {
            internal readonly TDelegate Method;
            /// <summary>
            /// Lookahead selector codes; null makes this choice match unconditionally.
            /// </summary>
            private int[] codes;
            private int firstCodeToMatch;

            public LookupData(TDelegate method, int[] codes, int firstCodeToMatch)
            {
                Method = method;
                this.codes = codes;
                this.firstCodeToMatch = firstCodeToMatch;
            }

            /// <summary>
            /// Checks codes from firstCodeToMatch against tokens from index 1, since the table key
            /// covered token 0. When k reaches the known count it asks for (k + 1) * 2 tokens; if
            /// still short the choice fails, even for optional or negated codes. Example: k = 1
            /// with count = 1 asks for 4, and if 4 arrive, positions 2 and 3 need no further call.
            /// </summary>
            internal bool Match(in Fragment<Token> tokens, ref int count)
            {
                if (this.codes == null)
                    return true;

                for (int i = firstCodeToMatch, length = this.codes.Length, k = 1; i < length; i++)
                {
                    if (k < count || k < (count = tokens.GetCount((k + 1) * 2)))
                    {
                        int code = this.codes[i];
                        int value = tokens[k++].kind;
                        // The top three bits select the test: none means exact match, OptMask lets
                        // an absent token through without consuming it, NotMask fails on the given
                        // kind and otherwise consumes the token; any other pattern consumes it
                        // unchecked.
                        switch (code & unchecked((int)0xE0000000))
                        {
                            case 0:
                                if (value != code) return false;
                                break;

                            case SelectorCode.OptMask:
                                if (value != (code & SelectorCode.CodeMask))
                                    k--;
                                break;

                            case SelectorCode.NotMask:
                                if (value == (code & SelectorCode.CodeMask))
                                    return false;
                                break;
                        }
                    }
                    else return false;
                }
                return true;
            }

            public ParseSelector<TNewDelegate>.LookupData Convert<TNewDelegate>(Type newDelegateType) where TNewDelegate : class
            {
                return new ParseSelector<TNewDelegate>.LookupData((TNewDelegate)ConvertDelegateType(this.Method, newDelegateType), this.codes, this.firstCodeToMatch);
            }
        }

        public struct Selector
        {
            internal readonly ImmutableDictionary<int, MethodEntry> MethodTable;

            private Selector(ImmutableDictionary<int, MethodEntry> methodTable) => this.MethodTable = methodTable;

            /// <summary>
            /// Copies only the method table; the default and fail methods stay with the
            /// ParseSelector.
            /// </summary>
            public static implicit operator Selector(ParseSelector<TDelegate> selector) => new Selector(selector.MethodTable);

            /// <summary>
            /// Drops entries for the given first-token kinds; kinds not in the table are ignored.
            /// </summary>
            public Selector Except(IEnumerable<int> codes) => new Selector(this.MethodTable.RemoveRange(codes));

            /// <summary>
            /// Rebuilds every entry with delegates recreated for TNewDelegate, keeping the same
            /// choices and codes.
            /// </summary>
            public ParseSelector<TNewDelegate>.Selector Convert<TNewDelegate>() where TNewDelegate : class
            {
                ImmutableDictionary<int, ParseSelector<TNewDelegate>.MethodEntry>.Builder builder = ImmutableDictionary.CreateBuilder<int, ParseSelector<TNewDelegate>.MethodEntry>();
                Type newDelegateType = typeof(TNewDelegate);
                foreach (KeyValuePair<int, MethodEntry> pair in this.MethodTable)
                    builder.Add(pair.Key, pair.Value.Convert<TNewDelegate>(newDelegateType));

                return new ParseSelector<TNewDelegate>.Selector(builder.ToImmutable());
            }
        }
    }

    public class ParseSelector<TOwner, TReturn> : ParseSelector<ParseMethod<TOwner, TReturn>> where TReturn : class
    {
        /// <summary>
        /// Without a fail method, a fallback returning null is installed, so a failed parse yields
        /// null.
        /// </summary>
        internal ParseSelector(ParseMethod<TOwner, TReturn>? globalDefaultMethod, ParseMethod<TOwner, TReturn>? whenFailMethod, ImmutableDictionary<int, MethodEntry> methodTable)
            : base(globalDefaultMethod, whenFailMethod ?? new ParseMethod<TOwner, TReturn>((TOwner parser, in Fragment<Token> tokens) => default(TReturn)!), methodTable)
        { }

        /// <summary>
        /// Picks the table's method, else defaultMethod, else globalDefaultMethod, replacing a null
        /// result with whenFailMethod's. An empty fragment, or no method at all, returns null
        /// without calling whenFailMethod.
        /// </summary>
        public TReturn? Parse(TOwner owner, in Fragment<Token> tokens, ParseMethod<TOwner, TReturn>? defaultMethod = null)
        {
            TReturn? node;
            if (tokens.GetCount(1) > 0)
                if(GetMethod(in tokens, out var parseMethod))
                {
                    node = parseMethod(owner, in tokens);
                    if (node is null)
                    {
                        node = whenFailMethod(owner, in tokens);
                    }
                    return node;
                }
                else if (defaultMethod is not null)
                {
                    node = defaultMethod(owner, in tokens);
                    if (node is null)
                    {
                        node = whenFailMethod(owner, in tokens);
                    }
                    return node;
                }
                else if (globalDefaultMethod is not null)
                {
                    node = globalDefaultMethod.Invoke(owner, in tokens);
                    if (node is null)
                    {
                        node = whenFailMethod(owner, in tokens);
                    }
                    return node;
                }
            return default;
        }

        /// <summary>
        /// Goes through the Selector view, so the result carries the table only, with each delegate
        /// recreated for the new return type.
        /// </summary>
        public ParseSelector<ParseMethod<TOwner, TNewReturn>>.Selector ChangeReturnType<TNewReturn>() => ((Selector)this).Convert<ParseMethod<TOwner, TNewReturn>>();
    }

    public class ParseSelector<TOwner, TParam, TReturn> : ParseSelector<ParseMethod<TOwner, TParam, TReturn>>
        where TParam : struct
        where TReturn : class
    {
        internal ParseSelector(ParseMethod<TOwner, TParam, TReturn>? globalDefaultMethod, ParseMethod<TOwner, TParam, TReturn>? whenFailMethod, ImmutableDictionary<int, MethodEntry> methodTable)
            : base(globalDefaultMethod, whenFailMethod ?? new ParseMethod<TOwner, TParam, TReturn>((TOwner owner, in Fragment<Token> tokens, in TParam param) => default(TReturn)!), methodTable)
        { }

        public TReturn? Parse(TOwner owner, in Fragment<Token> tokens, in TParam param, ParseMethod<TOwner, TParam, TReturn>? defaultMethod = null)
        {
            TReturn? node;
            if (tokens.GetCount(1) > 0)
                if (GetMethod(in tokens, out var parseMethod))
                {
                    node = parseMethod(owner, in tokens, in param);
                    if (node is null)
                    {
                        node = whenFailMethod(owner, in tokens, param);
                    }
                    return node;
                }
                else if (defaultMethod is not null)
                {
                    node = defaultMethod(owner, in tokens, in param);
                    if (node is null)
                    {
                        node = whenFailMethod(owner, in tokens, param);
                    }
                    return node;
                }
                else if (globalDefaultMethod is not null)
                {
                    node = globalDefaultMethod.Invoke(owner, in tokens, param);
                    if (node is null)
                    {
                        node = whenFailMethod(owner, in tokens, param);
                    }
                    return node;
                }
            return default;
        }

        public ParseSelector<ParseMethod<TOwner, TParam, TNewReturn>>.Selector ChangeReturnType<TNewReturn>() => ((Selector)this).Convert<ParseMethod<TOwner, TParam, TNewReturn>>();
    }

    /// <summary>
    /// One lookahead case as selector codes, where a non-single code stands for a set of values.
    /// </summary>
    public struct SelectorCase
    {
        private SelectorCode[] codes;

        public SelectorCase(params SelectorCode[] codes)
        {
            this.codes = codes;
        }

        /// <summary>
        /// Appends one int array per concrete case: single codes copy their Value, set codes expand
        /// into the cross product. Example: codes [A, B{1, 2}, C{3, 4}] add four arrays ending
        /// (B|1, C|3), (B|2, C|3), (B|1, C|4), (B|2, C|4).
        /// </summary>
        internal void AddCasesTo(List<int[]> casesList)
        {
            int length = this.codes.Length;
            int[] cases = new int[length];
            bool hasMultiples = false;

            for (int i = 0; i < length; i++)
            {
                SelectorCode code = this.codes[i];
                if (code.IsSingle)
                    cases[i] = code.Value;
                else
                    hasMultiples = true;
            }

            if (hasMultiples)
            {
                List<int[]> multipleCases = new List<int[]>();
                multipleCases.Add(cases);

                for (int i = 0; i < length; i++)
                {
                    SelectorCode code = this.codes[i];
                    if (!code.IsSingle)
                        ExpandCasesForCodeSet(multipleCases, i, code);
                }

                casesList.AddRange(multipleCases);
            }
            else casesList.Add(cases);
        }

        /// <summary>
        /// The first value fills position idx in the existing cases; each further value clones the
        /// first count cases, so clones from this call are not cloned again. An empty set leaves
        /// the position at 0.
        /// </summary>
        private void ExpandCasesForCodeSet(List<int[]> cases, int idx, SelectorCode code)
        {
            IEnumerator<int> itor = code.ValueSet.GetEnumerator();

            if (itor.MoveNext())
            {
                foreach (int[] currCase in cases) currCase[idx] = code.Value | itor.Current;

                int count = cases.Count;
                while (itor.MoveNext())
                {
                    for (int i = 0; i < count; i++)
                    {
                        int[] newCase = (int[])cases[i].Clone();
                        newCase[idx] = code.Value | itor.Current;
                        cases.Add(newCase);
                    }
                }
            }
        }
    }
}
