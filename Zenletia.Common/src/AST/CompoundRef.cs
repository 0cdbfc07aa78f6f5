/*
 * Refers to a compound by the id of the stored source that holds it and the node's index there,
 * plus a weak reference to the live node. A reference created from a source builder starts
 * pending, with index -1, until Finish turns the builder into a source. The source is pinned in
 * the repository whenever an index is obtained or deserialized. Serialization writes the type
 * name, source id and index, finishing a pending reference first.
 */
using System;
using System.Reflection;
using System.ComponentModel.Composition;
using StoreExceptionHandler = Zenletia.Common.Tools.ExceptionHandler;
using Zenletia.Common.Serialization;
using Zenletia.Common.Store;

namespace Zenletia.Common.AST
{
    public abstract class CompoundRef
    {
        protected Repository repository;
        protected UniqueId sourceId;
        protected int nodeIndex;
        AstSourceBuilder referredSource;

        protected abstract Compound InternalGet();

        /// <summary>
        /// The builder is told about the reference, which stays pending until Finish runs.
        /// </summary>
        public static CompoundRef<T> Create<T>(Repository repo, AstSourceBuilder si, T node) where T : Compound
        {
            var result = new CompoundRef<T>(repo, node);
            si.RegisterPendingRef(result);
            result.referredSource = si;
            return result;
        }

        /// <summary>
        /// The source already exists, so the index is looked up at once.
        /// </summary>
        public static CompoundRef<T> Create<T>(Repository repo, AstSource source, T node) where T : Compound
        {
            repo?.Pin(source.Id);
            return new CompoundRef<T>(repo, source.Id, node, source[node]);
        }

        protected abstract string ReferredType { get; }

        [Export(typeof(ISerializerDelegate))]
        public class Serializer : SerializerDelegate<CompoundRef>
        {
            private const long uniqueKey = 635398969373414898L;

            public override long Key => uniqueKey;

            protected override void Serialize(CompoundRef node, SerializerContext ctx)
            {
                node.CheckFinished();
                ctx.Write(node.ReferredType);
                ctx.WriteValue(node.sourceId);
                ctx.WritePacked((uint)node.nodeIndex);
            }

            protected override void Deserialize(CompoundRef node, SerializerContext ctx)
            {
                node.repository = ctx.GetValue<Repository>();
                ctx.ReadValue(ref node.sourceId);
                node.nodeIndex = (int)ctx.ReadPacked();
                node.repository?.Pin(node.sourceId);
            }

            /// <summary>
            /// Reads the type name that Serialize wrote and creates an empty CompoundRef of that
            /// type through the private generic Create.
            /// </summary>
            protected override CompoundRef CreateObject(SerializerContext ctx)
                => create.Get((string)ctx.Read()).Invoke();


            static readonly GenericDelegateByTypeName<Func<CompoundRef>> create =
                new(typeof(Serializer).GetMethod(nameof(Create), BindingFlags.NonPublic | BindingFlags.Static));

            private static CompoundRef<T> Create<T>() where T : Compound => new();
        }

        /// <summary>
        /// A pending reference builds its source, drops the builder, and finds the index of the
        /// node returned by Get; finished references are left unchanged.
        /// </summary>
        internal void Finish()
        {
            if (nodeIndex < 0)
            {
                var refSource = referredSource.ToSource();
                referredSource = null;
                nodeIndex = refSource[InternalGet()];
                sourceId = refSource.Id;
                repository?.Pin(sourceId);
            }
        }

        /// <summary>
        /// Throws when the index is still negative after Finish.
        /// </summary>
        void CheckFinished()
        {
            if (nodeIndex < 0)
                Finish();

            if (nodeIndex < 0)
                throw new InvalidOperationException("Pending compound reference can't be serialized");
        }
    }

    public class CompoundRef<T> : CompoundRef where T : Compound
    {
        private WeakReference<T> nodeRef;

        internal CompoundRef() { }

        internal CompoundRef(Repository repository, T node)
        {
            this.repository = repository;
            this.nodeRef = new WeakReference<T>(node);
            this.nodeIndex = -1;
        }

        internal CompoundRef(Repository repo, UniqueId sourceId, T node, int nodeIndex)
        {
            this.repository = repo;
            this.sourceId = sourceId;
            this.nodeIndex = nodeIndex;
            this.nodeRef = new WeakReference<T>(node);
        }

        protected override Compound InternalGet() => Get();

        static readonly string assemblyQualifiedName = typeof(T).AssemblyQualifiedName;

        /// <summary>
        /// Returns the live node while the weak reference holds it. Otherwise it reloads the
        /// source, takes the node at nodeIndex and caches it weakly; a missing source or a node of
        /// another type throws.
        /// </summary>
        public T Get()
        {
            if (nodeRef != null && nodeRef.TryGetTarget(out T result))
                return result;

            if (repository.Retrieve(sourceId) is IAstSource source
                && source[nodeIndex] is T resultNode)
            {
                if (nodeRef != null)
                    nodeRef.SetTarget(resultNode);
                else
                    nodeRef = new WeakReference<T>(resultNode);
                return resultNode;
            }

            throw new InvalidOperationException();
        }

        protected override string ReferredType => assemblyQualifiedName;
    }
}
