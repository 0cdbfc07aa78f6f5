using Zenletia.Common.Visitor;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;

namespace Zenletia.Common.Tools
{
    /// <summary>
    /// Base class that provides device to derived classes for creating
    /// <see cref="IAstDelegate{TContext}"/> instances by attribute annotation
    /// of methods in the class
    /// </summary>
    public abstract class DelegateProviderBase
    {
        /// <summary>
        /// Specifies methods in the derived class that can act as <see cref="IAstDelegate{TContext}"/>
        /// </summary>
        [AttributeUsage( AttributeTargets.Method, Inherited=true, AllowMultiple=false)]
        protected class DelegateRequestAttribute : Attribute
        {
            /// <summary>
            /// Index into the per-extent arrays built by the provider root attribute, so it must be
            /// below the number of root attributes on the provider class.
            /// </summary>
            internal readonly byte                          LanguageExtent;
            /// <summary>
            /// Kind constant whose compound descendants all receive this request, not only the kind
            /// itself.
            /// </summary>
            internal readonly int                           AstConstant;
            internal readonly VisitorRequest                VisitorRequest;

            /// <summary>
            /// The request is OR-ed into every descendant kind's slot, so several annotated methods
            /// may add flags to the same kind.
            /// </summary>
            public DelegateRequestAttribute(byte languageExtent, int astConstant, VisitorRequest visitorRequest)
            {
                LanguageExtent         = languageExtent;
                AstConstant         = astConstant;
                VisitorRequest = visitorRequest;
            }
        }

        /// <summary>
        /// Indicates size of arrays used to cache delegates
        /// </summary>
        [AttributeUsage( AttributeTargets.Class, Inherited=true, AllowMultiple=true)]
        protected class DelegateProviderRootAttribute : Attribute
        {
            internal readonly byte                          LanguageExtent;
            internal readonly int                           AstPartsCount;

            /// <summary>
            /// One such attribute per language extent; the extent values must run from zero up to
            /// the count of these attributes minus one, because they index an array of that length.
            /// </summary>
            public DelegateProviderRootAttribute(byte languageExtent,
                int astPartsCount)
            {
                this.LanguageExtent        = languageExtent;
                this.AstPartsCount  = astPartsCount;
            }
        }
        // Defines the request mask and the languages extents affected by delegates

        internal static readonly Type RequestAttributeType           =
            typeof(DelegateRequestAttribute);
        /// <summary>
        /// Resolved once so the reflection lookups below do not rebuild the type token on each
        /// call.
        /// </summary>
        internal static readonly Type DelegateProviderRootAttributeType =
            typeof(DelegateProviderRootAttribute);
        /// <summary>
        /// Keyed by the concrete provider type; every access goes through a lock on this dictionary
        /// because it is shared by all providers.
        /// </summary>
        internal static readonly Dictionary<Type, VisitorRequest[][]>
                                RequestCache                     =
            new Dictionary<Type, VisitorRequest[][]>();
    };

    /// <summary>
    /// Specialization of <see cref="DelegateProviderBase"/> parameterized to
    /// a search context to augment its services with caching delegates in members
    /// and create a dispose the wrapper <see cref="AstDelegateProvider{TContext}"/>
    /// after each visit
    /// </summary>
    /// <typeparam name="TContext">The visit context type</typeparam>
    public abstract class DelegateProviderBase<TContext> : DelegateProviderBase
    {
        /// <summary>
        /// Gets the wrapper for the delegates provided.
        /// Actually, this class is a device to avoid accessattion to extremely
        /// big dictionaries when a big tree is visited -i.e ~450,000 nodes tree.
        /// </summary>
        public AstDelegateProvider<TContext>       Provider
        {
            get
            {
                // Several threads may build a provider at once; only the first CompareExchange
                // wins and the others' instances are discarded, so construction must have no side
                // effects.
                if( provider == null )
                    Interlocked.CompareExchange(ref provider,
                        new AstDelegateProvider<TContext>(GetDelegates()), null);
                return provider;
            }
        }
        private AstDelegateProvider<TContext>       provider;
        private List<IAstDelegate<TContext>>        delegates;
        private readonly Zenletia.Common.AST.LanguageServices language;

        /// <summary>
        /// Template method to produce request delegates
        /// </summary>
        /// <param name="extent">The kind of language evaluated</param>
        /// <param name="astKind">Which is the specific node kind</param>
        /// <param name="request">What kind of request was accepted</param>
        /// <returns></returns>
        protected abstract IAstDelegate<TContext>   CreateDelegate(int extent,
                                                                   int astKind,
                                                                   VisitorRequest request);

        /// <summary>
        /// Defauld constructor
        /// </summary>
        /// <param name="language">The language services for the AST kind lookup</param>
        protected DelegateProviderBase(Zenletia.Common.AST.LanguageServices language)
        {
            this.language = language;
        }

        /// <summary>
        /// Obtain the delegates or create the provider
        /// </summary>
        private List<IAstDelegate<TContext>>        GetDelegates()
        {
            // Same publish-once pattern as Provider: a losing thread's list is dropped and every
            // caller sees the first one stored.
            if( delegates == null )
                Interlocked.CompareExchange(ref delegates,
                    CreateDelegates(this.GetType(), language), null);
            return delegates;
        }

        /// <summary>
        /// Create the delegates for the
        /// </summary>
        /// <param name="type">Defines the provider instance</param>
        /// <param name="language">The language services for the AST kind lookup</param>
        /// <returns></returns>
        private List<IAstDelegate<TContext>> CreateDelegates(Type type, Zenletia.Common.AST.LanguageServices language)
        {
            List<IAstDelegate<TContext>>                    list =
                new List<IAstDelegate<TContext>>();
            VisitorRequest[][]                              languages =
                GetRequests(type, language);

            // The outer index is the language extent and the inner index is the kind within that
            // extent, matching the split of packed kinds in GetRequests.
            for( int le = 0, le_max = languages.Length; le < le_max; le++)
            {
                VisitorRequest[]                            rq_array = languages[le];

                for( int rq = 0, rq_max = rq_array.Length; rq < rq_max; rq++ )
                {
                    // Kinds no annotated method touched stay None and get no delegate, so the list
                    // holds only requested kinds.
                    if( rq_array[rq] != 0 )
                        list.Add(CreateDelegate(le, rq, rq_array[rq]));
                }
            }

            return list;
        }

        /// <summary>
        /// Find classes that have attribute <see cref="DelegateProviderRootAttribute"/>
        /// (which is inheritable by default) starting from the provider type, that could
        /// be any descendant of the provider classification (which at the end has
        /// at more the generic argument <typeparamref name="TContext"/>).
        /// 
        /// Scans its methods for those with attributes of type <see cref="DelegateRequestAttribute"/>
        /// computing the language extent specific unique keys for the <see cref="AstKind"/> /
        /// <see cref="VisitorRequest"/> combination.
        /// 
        /// For max performance, the quest for combine this utility is not done directly in
        /// the <see cref="DelegateRequestAttribute"/> who knows the <see cref="AstKind"/> on
        /// the element annotated with
        /// </summary>
        /// <param name="type">Type of the provider</param>
        /// <param name="language">The language services of this language family for computing AST kind decendants</param>
        /// <returns></returns>
        private static VisitorRequest[][] GetRequests(Type type, Zenletia.Common.AST.LanguageServices language)
        {
            // The whole compute-and-store runs under the lock, so two providers of the same type
            // never both run reflection or both call Add.
            lock( RequestCache )
            {
                VisitorRequest[][]      languages;

                // Work with the cache: this way we do not detect requests (reflection) past the
                // first time a provider class is deployed
                if( RequestCache.TryGetValue(type, out languages) )
                    return languages;

                // Must compute requests: will be cached at the end
                DelegateProviderRootAttribute[]                 attributes =
                    ((DelegateProviderRootAttribute[])type.GetCustomAttributes(DelegateProviderRootAttributeType, true));

                // Create slot specific
                RequestCache.Add(type,
                    languages = new VisitorRequest[attributes.Length][]);

                // An extent value at or above the attribute count throws IndexOutOfRangeException,
                // and two attributes with the same extent leave a lower slot null.
                foreach( DelegateProviderRootAttribute attr in attributes )
                    languages[attr.LanguageExtent]
                                = new VisitorRequest[attr.AstPartsCount];


                // Walk the member tree up to the root; the provider's own class is scanned even
                // when it declares the root attribute itself
                Type                                            providerType = type;
                while( type != null && (type == providerType || !Attribute.IsDefined(type, DelegateProviderRootAttributeType, false)) )
                {
                    // DeclaredOnly visits each class in the chain once; inherited methods are met
                    // again when the loop reaches their declaring type.
                    foreach( MethodInfo method in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Instance ) )
                    {
                        // When the method has request specification, the visitor
                        // must accept it
                        var request =
                            (DelegateRequestAttribute)
                                Attribute.GetCustomAttribute(method, RequestAttributeType, true);

                        if( request != null )
                        {
                            VisitorRequest                      rq = request.VisitorRequest;
                            // The descendant kinds come back packed, with the extent in the high
                            // 16 bits and the kind index in the low 16 bits.
                            int[]                               children =
                                language.GetCompoundDescendants(request.LanguageExtent, request.AstConstant);

                            // Update the descendant kinds in the cache for this specific
                            // language extent
                            for( int nd = 0, nd_max = children.Length; nd < nd_max; nd++ )
                            {
                                int                             child = children[nd];

                                // For example child 0x00020005 sets extent 2, index 5; the index
                                // must be below that extent's AstPartsCount.
                                languages
                                    [child >> 16]
                                    [child & 0xFFFF]
                                        |= rq;
                            }
                        }
                    }

                    // Continue upwards searching for DelegateProviderRootAttribute
                    type                = type.BaseType;
                }

                // The result was added to the cache before it was filled, but every reader takes
                // the same lock, so none sees it half built.
                return languages;
            }
        }
    }
}
