using Miberia.Common;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Zenletia.Common.Serialization
{
    /// <summary>
    /// Base class for classes that store lambdas created specificly for given
    /// generic type parameters.
    /// </summary>
    /// <typeparam name="TKey">The key type used for caching</typeparam>
    /// <typeparam name="TDelegate">The delegate type to create</typeparam>
    public abstract class GenericDelegate<TKey, TDelegate> where TDelegate : class
    {
        /// <summary>
        /// Checked once per closed type, since generic constraints cannot require a delegate type
        /// in a useful way.
        /// </summary>
        static readonly Type lambdaType = InitLambdaType();

        readonly MethodInfo method;
        readonly Type[] typeArgs;

        protected abstract void FillTypeArgs(TKey key, Type[] typeArgs);


        private static Type InitLambdaType()
        {
            var result = typeof(TDelegate);
            if (!typeof(Delegate).IsAssignableFrom(result))
                throw new InvalidOperationException($"{nameof(TDelegate)} must be a {nameof(Delegate)} type");
            return result;
        }

        /// <summary>
        /// Create a generic definition of a method that handles generic types.
        /// </summary>
        /// <param name="method">The method which has to be converted into a lambda</param>
        /// <param name="keyArity">The amount of type parameters of the <paramref name="method"/></param>
        protected GenericDelegate(MethodInfo method, int keyArity)
        {
            if (!method.IsGenericMethodDefinition)
                throw new ArgumentException("Method must be a generic definition");
            if (!method.IsStatic)
                throw new ArgumentException("Method must be static");
            if (keyArity != method.GetGenericArguments().Length)
                throw new ArgumentException($"Method type parameter arity didn't match, must be {keyArity}");
            this.method = method;
            // A single type-argument buffer is reused across calls; it is only touched inside the
            // lock in Get.
            this.typeArgs = new Type[keyArity];
        }

        private readonly Dictionary<TKey, TDelegate> store = new Dictionary<TKey, TDelegate>();

        /// <summary>
        /// Gets the lambda for the given type parameters passed in as <paramref name="key"/>.
        /// </summary>
        /// <remarks>
        /// When needed, the method is created on the spot and stored in case <i>Get</i> is called
        /// again with the same parameter.
        /// </remarks>
        /// <param name="key">The key to specify type parameters. Depends on the lambda generic type parameter arity.</param>
        /// <returns>The lambda delegate specific for the given type parameters.</returns>
        public TDelegate Get(TKey key)
        {
            TDelegate result;
            // The lock guards both the cache and the shared typeArgs buffer.
            lock (store)
            {
                if (!store.TryGetValue(key, out result))
                {
                    FillTypeArgs(key, typeArgs);
                    // CreateDelegate throws if the closed method's signature does not match
                    // TDelegate.
                    store.Add(key, result = (TDelegate)(object)Delegate.CreateDelegate(lambdaType, method.MakeGenericMethod(typeArgs)));
                }
            }
            return result;
        }
    }

    public class GenericDelegateByTypeName<TDelegate> : GenericDelegate<string, TDelegate> where TDelegate : class
    {
        public GenericDelegateByTypeName(MethodInfo method)
            : base(method, 1)
        {  }

        protected override void FillTypeArgs(string key, Type[] typeArgs)
        {
            // Type.GetType returns null for a name it cannot resolve, and MakeGenericMethod then
            // throws.
            typeArgs[0] = Type.GetType(key);
        }
    }


    public class GenericDelegateOfOne<TDelegate> : GenericDelegate<Type, TDelegate> where TDelegate : class
    {
        public GenericDelegateOfOne(MethodInfo method)
            : base(method, 1)
        { }

        protected override void FillTypeArgs(Type key, Type[] typeArgs)
        {
            typeArgs[0] = key;
        }
    }


    public class GenericDelegateOfPair<TDelegate> : GenericDelegate<TypePairKey, TDelegate> where TDelegate : class
    {
        public GenericDelegateOfPair(MethodInfo method)
            : base(method, 2)
        { }

        protected override void FillTypeArgs(TypePairKey key, Type[] typeArgs)
        {
            typeArgs[0] = key.Type1;
            typeArgs[1] = key.Type2;
        }
    }

    /// <summary>
    /// Types are compared by reference, which is valid because each runtime type has one Type
    /// instance.
    /// </summary>
    public struct TypePairKey : IEquatable<TypePairKey>
    {
        readonly internal Type Type1, Type2;

        public TypePairKey(Type type1, Type type2)
        {
            Type1 = type1;
            Type2 = type2;
        }

        /// <summary>
        /// Equals is implemented explicitly, so Dictionary uses it through the default equality
        /// comparer for the key type.
        /// </summary>
        bool IEquatable<TypePairKey>.Equals(TypePairKey other)
        {
            return ReferenceEquals(Type1, other.Type1) && ReferenceEquals(Type2, other.Type2);
        }

        public override int GetHashCode()
        {
            return Miberia.Common.Hash.Hasher.SimpleCombine(Type1.GetHashCode(), Type2.GetHashCode());
        }
    }

}
