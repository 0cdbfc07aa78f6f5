using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;

namespace Zenletia.Common.Tools
{
    /// <summary>
    /// Helper to implement initializers for non abstract class types that have
    /// a parameterless constructor.
    /// 
    /// It uses dynamic Reflection.Emit to create the methods
    /// </summary>
    public class InitializerSupport
    {
        // Caching the constructors
        private static Dictionary<Type, Func<object>> cache;

        /// <summary>
        /// Gets or builds a cached constructor
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        internal static Func<object> GetConstructor(Type type)
        {
            // Value types, interfaces and abstract classes get null instead of a factory.
            if( type.IsClass && !type.IsAbstract )
            {
                Func<object>        func;

                // The dictionary is created lazily and published with CompareExchange so that all
                // threads lock on the same instance.
                if( cache == null )
                    Interlocked.CompareExchange(ref cache, new Dictionary<Type, Func<object>>(), null);

                lock( cache )
                {
                    if( cache.TryGetValue(type, out func) )
                        return func;
                }

                // Built outside the lock so the IL emit does not block other lookups; two threads
                // may build one type at once.
                if( (func = BuildInitializer(type)) != null )
                {
                    lock( cache )
                    {
                        // When another thread stored a factory first, that one is returned so
                        // every caller shares a single delegate per type.
                        if( cache.TryGetValue(type, out var value) )
                            func = value;
                        else
                            cache.Add(type, func);
                    }
                    return func;
                }
            }

            return null;
        }

        private static Func<object> BuildInitializer(Type type)
        {
            // Only a public parameterless constructor is found; otherwise the result is null and
            // nothing is cached, so later calls retry.
            ConstructorInfo                 ctor = type.GetConstructor(Type.EmptyTypes);

            if( ctor != null )
            {
                var                         dynMethod =
                    new DynamicMethod("InitFunc", type, new Type[] { typeof(object) }, true);
                var                         gen = dynMethod.GetILGenerator();

                // Create a return value
                gen.DeclareLocal(type);

                // Call the constructor
                gen.Emit(OpCodes.Newobj, ctor);
                // The new instance is left on the stack and returned; the declared local is never
                // read.
                gen.Emit(OpCodes.Ret);

                // return the method as a function
                return dynMethod.CreateDelegate<Func<object>>(null);
            }

            // Not found
            return null;
        }
    }
}
