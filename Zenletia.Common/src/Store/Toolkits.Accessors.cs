using System;
using System.Collections.Concurrent;

namespace Zenletia.Common.Store
{
    /// <summary>
    /// Accessors that relations register for their entry types: a ref accessor gives a reference
    /// held in an entry, a result accessor makes an enumeration result from an entry. They are
    /// kept as plain function pointers, keyed by entry and target type; EnumDto has the same
    /// layout for every filter entry type, so one result accessor serves them all.
    /// </summary>
    public static partial class Toolkits
    {
        private static readonly ConcurrentDictionary<(Type, Type), nint> refAccessors = new();
        private static readonly ConcurrentDictionary<(Type, Type), nint> resultAccessors = new();

        public static unsafe void SetRefAccessor<TEntry, TRef>(delegate*<ref TEntry, ref TRef> accessor)
            => refAccessors[(typeof(TEntry), typeof(TRef))] = (nint)accessor;

        public static unsafe void SetResultAccessor<TEntry, TFilterEntry, TResult>(
            delegate*<ref TEntry, ref ConsumerContainer.EnumDto<TFilterEntry, TResult>, TResult> accessor)
            => resultAccessors[(typeof(TEntry), typeof(TResult))] = (nint)accessor;

        private static unsafe void* Find(ConcurrentDictionary<(Type, Type), nint> accessors, Type entry, Type target)
            => accessors.TryGetValue((entry, target), out var accessor) ? (void*)accessor : null;

        /// <summary>
        /// Lets a value be read for its side effects, as Eval does.
        /// </summary>
        public static Nil Eval(this Nil value) => value;

        public static unsafe class RefAccessor<TEntry, TRef>
        {
            public static delegate*<ref TEntry, ref TRef> Get()
                => (delegate*<ref TEntry, ref TRef>)Find(refAccessors, typeof(TEntry), typeof(TRef));
        }

        public static unsafe class ResultAccessor<TEntry, TFilterEntry, TResult>
        {
            private static delegate*<ref TEntry, ref TResult> getRef;

            /// <summary>
            /// Without a result accessor, a ref accessor to the result type gives the result.
            /// Null when neither is registered.
            /// </summary>
            public static void* Get()
            {
                var result = Find(resultAccessors, typeof(TEntry), typeof(TResult));
                if (result != null)
                    return result;
                getRef = RefAccessor<TEntry, TResult>.Get();
                return getRef == null ? null : (delegate*<ref TEntry, ref ConsumerContainer.EnumDto<TFilterEntry, TResult>, TResult>)&FromRef;
            }

            private static TResult FromRef(ref TEntry entry, ref ConsumerContainer.EnumDto<TFilterEntry, TResult> dto) => getRef(ref entry);
        }

        public partial struct Enums
        {
            /// <summary>
            /// The result accessor is looked up once for the slot that enums holds.
            /// </summary>
            public static unsafe Enums<TEntry, TFilterEntry, TResult> GetToolkit<TEntry, TFilterEntry, TResult>(ref Enums enums)
            {
                if (enums.getResult == null)
                    enums.getResult = ResultAccessor<TEntry, TFilterEntry, TResult>.Get();
                return new Enums<TEntry, TFilterEntry, TResult>(enums.getResult);
            }
        }

        public readonly partial struct Enums<TEntry, TFilterEntry, TResult>
        {
            private readonly unsafe void* getResult;
            private static readonly unsafe void* getFilterEntry;

            internal unsafe Enums(void* getResult) => this.getResult = getResult;

            private static unsafe void* init() => Find(refAccessors, typeof(TEntry), typeof(TFilterEntry));

            public unsafe TResult GetResult(ref TEntry entry, ref ConsumerContainer.EnumDto<TFilterEntry, TResult> dto)
                => ((delegate*<ref TEntry, ref ConsumerContainer.EnumDto<TFilterEntry, TResult>, TResult>)getResult)(ref entry, ref dto);

            public unsafe ref TFilterEntry GetFilterEntry(ref TEntry entry)
            {
                if (getFilterEntry == null)
                    throw new NotSupportedException($"No {typeof(TFilterEntry).Name} accessor for {typeof(TEntry).Name}.");
                return ref ((delegate*<ref TEntry, ref TFilterEntry>)getFilterEntry)(ref entry);
            }
        }
    }
}
