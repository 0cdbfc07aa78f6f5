/*
 * Creates and caches the visitor objects (replacers, top-down and bottom-up transformers,
 * collectors), so each distinct configuration is built only once per instance. The cache key
 * combines contract, traversal, the concrete visitor type and, where given, a key comparer. The
 * dictionary is created on first use, and its lock guards only lookup and insertion; each entry is
 * then built under its own lock with a double check. When DumpPath has been set, construction is
 * tagged with the key and Dump writes each cached provider that can dump itself.
 */
using Zenletia.Common.AST;
using Zenletia.Common.Tools.Composition;
using Zenletia.Common.Visitor;
using System;
using System.Collections.Generic;
using System.IO;
using Miberia.Common.Hash;
using System.ComponentModel.Composition.Hosting;
using System.Threading;

namespace Zenletia.Common.Tools.Transform
{
   public class TransformationVisitors
    {
        private readonly CompositionContainer container;

       private Dictionary<Key,Entry>? cache;

        public TransformationVisitors(CompositionContainer container)
            => this.container = container;

        public Replacer<TContext> GetReplacer<TContext>(
            string? contract,
            Traversal traversal = Traversal.PostOrderLeftRight,
            IEqualityComparer<object>? keyComparer = null)
           where TContext : IReplaceContext, ISearchState, ICompositeAwareContext
        {
            // The key stores the closed generic type, so the same contract and traversal with a
            // different context type gets its own replacer.
            var key = new Key(contract, (byte)traversal, typeof(Replacer<TContext>), keyComparer);
            // All state travels in the tuple, so the lambda captures nothing and the compiler can
            // reuse one delegate instance.
            return (Replacer<TContext>)GetOrAdd(GetCache(), key, (this, contract, traversal, keyComparer),
                k => k.Item1.CreateReplacer<TContext>(k.contract, k.traversal, k.keyComparer));
        }

        protected virtual Replacer<TContext> CreateReplacer<TContext>(
            string? contract,
            Traversal traversal,
            IEqualityComparer<object>? keyComparer)
            where TContext : IReplaceContext, ISearchState, ICompositeAwareContext
            => new Replacer<TContext>(container, contract, traversal, keyComparer);

        public Transformer<TContext> GetTopDownTransformer<TContext>(
            string? contract,
            Traversal traversal = Traversal.PreOrderLeftRight,
            IEqualityComparer<object>? keyComparer = null)
            where TContext : IPrefixTransformContext, ICompositeAwareContext
        {
            var key = new Key(contract, (byte)traversal, typeof(TopDownTransformer<TContext>), keyComparer);
            return (Transformer<TContext>)GetOrAdd(GetCache(), key, (this, contract, traversal, keyComparer),
                k => k.Item1.CreateTopDownTransformer<TContext>(k.contract, k.traversal, k.keyComparer));
        }

        protected virtual Transformer<TContext> CreateTopDownTransformer<TContext>(
            string? contract,
            Traversal traversal,
            IEqualityComparer<object>? keyComparer)
            where TContext : IPrefixTransformContext, ICompositeAwareContext
            => new TopDownTransformer<TContext>(container, contract, traversal, keyComparer);

        public Transformer<TContext> GetBottomUpTransformer<TContext>(
            string? contract,
            Traversal traversal = Traversal.PostOrderLeftRight)
            where TContext : IPostfixTransformContext, ICompositeAwareContext
        {
            // Bottom-up transformers and collectors take no comparer, so their keys leave other
            // null.
            var key = new Key(contract, (byte)traversal, typeof(BottomUpTransformer<TContext>));
            return (Transformer<TContext>)GetOrAdd(GetCache(), key, (this, contract, traversal),
                k => k.Item1.CreateBottomUpTransformer<TContext>(k.contract, k.traversal));
        }

        protected virtual Transformer<TContext> CreateBottomUpTransformer<TContext>(
            string? contract,
            Traversal traversal)
            where TContext : IPostfixTransformContext, ICompositeAwareContext
            => new BottomUpTransformer<TContext>(container, contract, traversal);

        public Collector<TContext> GetCollector<TContext>(
            string? contract,
            Traversal traversal = Traversal.PreOrderLeftRight)
            where TContext : ISearchContext, ICompositeAwareContext
        {
            var key = new Key(contract, (byte)traversal, typeof(Collector<TContext>));
            return (Collector<TContext>)GetOrAdd(GetCache(), key, (this, contract, traversal),
                k => k.Item1.CreateCollector<TContext>(k.contract, k.traversal));
        }

        protected virtual Collector<TContext> CreateCollector<TContext>(
            string? contract, Traversal traversal)
            where TContext : ISearchContext, ICompositeAwareContext
            => new Collector<TContext>(container, contract, traversal);

        private Dictionary<Key, Entry> GetCache()
        {
           // CompareExchange installs a dictionary only while cache is null; racing first callers
           // may each allocate one, but all of them return the single stored instance.
           Interlocked.CompareExchange(ref cache, new(), null);
           return cache!;
        }

        private static object GetOrAdd<T>(
            Dictionary<Key, Entry> cache,
            Key key,
            T data, 
            Func<T, object> factory)
        {
            Entry entry;
            // Only lookup and insertion run under the dictionary lock, so a slow visitor
            // construction blocks only callers of that same key.
            lock (cache)
            {
                if (!cache.TryGetValue(key, out entry))
                    cache.Add(key, entry = new());
            }
            // Checking first outside the lock skips locking once the entry is built; the check
            // inside the lock stops two threads from both constructing it.
            if (entry.visitor is null)
            {
                lock (entry)
                {
                    if (entry.visitor is null)
                    {
                        // While dumping, TypeDelegateProvider.Tag carries the key string during
                        // construction and is reset in the finally block even if the factory
                        // throws.
                        if (dumpPath != null)
                        {
                            try
                            {
                                TypeDelegateProvider.Tag = key.ToString();
                                return entry.visitor = factory(data);
                            }
                            finally
                            {
                                TypeDelegateProvider.Tag = null;
                            }
                        }
                        entry.visitor = factory(data);
                    }
                }
            }
            return entry.visitor;
        }

        /// <summary>
        /// Static, so one dump location is shared by every instance in the process.
        /// </summary>
        static string? dumpPath;

        public static string DumpPath 
        { 
            set
            {
                // Stored as an absolute path, and delegate-provider tagging is switched on for
                // every visitor built afterwards.
                dumpPath = Path.GetFullPath(value);
                TypeDelegateProvider.TaggingEnabled = true;
            }
        }

        public void Dump()
        {
            if (dumpPath is null)
                return;
            // Each call writes under a new folder named from the UTC time down to 100-nanosecond
            // ticks.
            var path = Path.Combine(
                dumpPath,
                "TypeDelegateProvider",
                $"{DateTime.UtcNow:yyyyMMddTHHmmss.fffffff}");

            // The provider's dump path is set even when nothing has been cached yet.
            TypeDelegateProvider.DumpPath = path;
            var entries = cache;
            if (entries is null)
                return;
            // The directory is created only when at least one cached visitor implements
            // IProviderDumper.
            bool first = true;
            lock (entries)
                foreach (var pair in entries)
                {
                    // Taking the entry lock waits for any construction of that visitor still in
                    // progress.
                    lock (pair.Value)
                    {
                        if (pair.Value.visitor is IProviderDumper d)
                        {
                            if (first)
                            {
                                Directory.CreateDirectory(path);
                                first = false;
                            }
                            d.Dump(pair.Key.ToString());
                        }
                    }
                }
        }

        /// <summary>
        /// Two keys are equal when traversal, visitor type and contract all match and other is the
        /// same object, since other is compared by reference and contract by string value. The hash
        /// is cached in hashcode, with -1 meaning not yet computed; a negative combined hash is
        /// simply recomputed on each call.
        /// </summary>
        protected class Key : IEquatable<Key>
        {
            private readonly string? contract;
            private readonly byte traversal;
            private readonly Type contextType;
            private readonly object? other;
            private int hashcode = -1;
            internal Key(string? contract, byte traversal, Type contextType, object? other = null)
            {
                this.contract = contract;
                this.traversal = traversal;
                this.contextType = contextType;
                this.other = other;
            }

            public override bool Equals(object? obj)
                => obj is Key k && Equals(k);

            public bool Equals(Key? other)
                => traversal == other!.traversal
                    && contextType == other.contextType
                    && contract == other.contract
                    && this.other == other.other;

            public override int GetHashCode()
                => hashcode >= 0 ? hashcode :
                  (hashcode = Hasher.Combine(contract,
                       Hasher.SimpleCombine((int)traversal, other == null ? contextType.GetHashCode() :
                                  Hasher.Combine(contextType, other.GetHashCode()))));

            /// <summary>
            /// Used both as the construction tag and as the dump name, for example
            /// "contract-Full.Type.Name-5-ComparerTypeName", where the traversal is printed as its
            /// byte value.
            /// </summary>
            public override string ToString()
                => $"{contract}-{contextType.FullName}-{traversal}{(
                        other == null ? "" : "-" + other.GetType().FullName)}";
        }

        /// <summary>
        /// A class rather than a struct, so the entry can be locked and its visitor filled in after
        /// it is already stored in the dictionary.
        /// </summary>
        private class Entry
        {
            public object visitor = null!;
        }
    }
}
