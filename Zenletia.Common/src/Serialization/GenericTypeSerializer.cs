/*
 * Connects the non-generic ISerializerDelegate calls to the generically typed Serialize,
 * CreateObject and Deserialize methods each subclass declares. It does this by emitting small
 * dynamic methods that call those methods closed over the node type's generic arguments. The
 * object-based Write records the runtime type before the data, and Read reads that type back
 * first. WriteGeneric and ReadGeneric rely on the static type T and write no type. Built delegates
 * are cached, per closed type in a shared dictionary for the object path and per T in StaticProxy
 * for the generic path, so reflection and IL emission happen once per type.
 */
using Zenletia.Common.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition;
using System.Reflection.Emit;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Zenletia.Common.Serialization
{
	/// <summary>
	/// A subclass passes its open generic type, such as typeof(List&lt;&gt;), and declares a
	/// Serialize method that takes the node first, plus CreateObject and optionally Deserialize,
	/// all looked up by name among non-public members.
	/// </summary>
	public abstract class GenericTypeSerializer : ISerializerDelegate, IWellKnownDelegate
	{
		private readonly Type genericTypeDefinition;
		private readonly Type serializerType;

		public abstract long Key { get; }

		/// <summary>
		/// Rejects closed or non-generic types: typeof(List&lt;int&gt;) throws while
		/// typeof(List&lt;&gt;) passes. serializerType defaults to the runtime subclass, whose
		/// methods are reflected and which owns the emitted code.
		/// </summary>
		protected GenericTypeSerializer(Type genericTypeDefinition, Type serializerType = null)
		{
			if(!genericTypeDefinition.IsGenericTypeDefinition)
				throw new ArgumentException(genericTypeDefinition.FullName + " must be a Generic Type definition.", nameof(genericTypeDefinition));

			this.genericTypeDefinition = genericTypeDefinition;
			this.serializerType = serializerType ?? GetType();
		}

		Type IWellKnownDelegate.Delegator => genericTypeDefinition;

		bool ISerializerDelegate.IsGeneric => true;
		bool ISerializerDelegate.IsValueType => genericTypeDefinition.IsValueType;

		public delegate void SerializeProxy1<T>(object owner, in T node, Type[] typeArgs, SerializerContext ctx);
		public delegate void SerializeProxy2(object owner, object node, Type[] typeArgs, SerializerContext ctx);
		public delegate void DeserializeProxy<T>(object instance, ref T node, Type[] typeArgs, SerializerContext ctx);
		public delegate object DeserializeProxy(object instance, Type[] typeArgs, int nodeIndex, SerializerContext ctx);

		/// <summary>
		/// The closed type is written before the data so Read can rebuild it; for example, a
		/// List&lt;int&gt; writes its type, then ListSerializer.Serialize&lt;int&gt; writes the
		/// items.
		/// </summary>
		void ISerializerDelegate.Write(object obj, SerializerContext ctx)
		{
			Type type = obj.GetType();
			ctx.Write(type);
			var method = GetMethodProxy(type);

			method.GetSerialize(serializerType).Invoke(this, obj, method.TypeArguments, ctx);
		}

		object ISerializerDelegate.Read(int nodeIndex, SerializerContext ctx)
		{
			var type = (Type)ctx.Read();
			var method = GetMethodProxy(type);

			// nodeIndex is forwarded so a reference-type result can be registered with the context
			// before its contents are read.
			return method.GetDeserialize(serializerType).Invoke(this, method.TypeArguments, nodeIndex, ctx);
		}

		/// <summary>
		/// Static, so one map from closed node type to Proxy is shared by all subclasses; it is
		/// created lazily and guarded by a lock on itself.
		/// </summary>
		private static Dictionary<Type, Proxy> cache;

		private static Proxy GetMethodProxy(Type nodeType)
		{
			// CompareExchange publishes only one dictionary when threads race, so every caller
			// locks the same instance.
			if(cache == null)
				Interlocked.CompareExchange(ref cache, [], null);

			Proxy method;
			lock(cache)
			{
				if(!cache.TryGetValue(nodeType, out method))
					cache.Add(nodeType, method = new Proxy(nodeType));
			}
			return method;
		}

		/// <summary>
		/// Per-T cache for the generic path: the static fields exist once per closed T, so lookups
		/// need no dictionary or lock. The first delegate stored for a T is returned for every
		/// later serializerType argument.
		/// </summary>
		struct StaticProxy<T>
		{
			static readonly Type nodeType = typeof(T);
			static SerializeProxy1<T> serialize;
			static DeserializeProxy<T> deserialize;
			static Type[] typeArgs;

			/// <summary>
			/// Lazily computed generic arguments, for example [string, int] for
			/// ImmutableDictionary&lt;string, int&gt;, which the subclass methods index as
			/// typeArgs[0] and typeArgs[1].
			/// </summary>
			public static Type[] TypeArguments => typeArgs ?? (typeArgs = nodeType.GetGenericArguments());

			/// <summary>
			/// A race may build more than one delegate, but CompareExchange keeps the first one
			/// stored and every caller returns that one.
			/// </summary>
			public static SerializeProxy1<T> GetSerialize(Type serializerType)
			{
				if(serialize == null)
					Interlocked.CompareExchange(ref serialize, BuildSerializeProxy<SerializeProxy1<T>>(serializerType, nodeType.MakeByRefType(), TypeArguments), null);

				return serialize;
			}

			/// <summary>
			/// Built with a void return type, which selects the branch of BuildDeserialize that
			/// passes the ref node straight to CreateObject.
			/// </summary>
			public static DeserializeProxy<T> GetDeserialize(Type serializerType)
			{
				if(deserialize == null)
					Interlocked.CompareExchange(ref deserialize, BuildDeserialize<DeserializeProxy<T>>(serializerType, VoidType, TypeArguments), null);

				return deserialize;
			}
		}

		/// <summary>
		/// Per closed type cache for the object path, where nodes arrive as object and leave as
		/// object; its getters follow the same first-stored-wins rule as StaticProxy.
		/// </summary>
		private class Proxy
		{
			private readonly Type nodeType;
			private SerializeProxy2 serialize;
			private DeserializeProxy deserialize;
			private Type[] typeArgs;

			public Proxy(Type nodeType)
			{
				this.nodeType = nodeType;
			}

			public Type[] TypeArguments => typeArgs ?? (typeArgs = nodeType.GetGenericArguments());

			public SerializeProxy2 GetSerialize(Type serializerType)
			{
				if(serialize == null)
					Interlocked.CompareExchange(ref serialize, BuildSerializeProxy<SerializeProxy2>(serializerType, ObjectType, TypeArguments), null);

				return serialize;
			}

			public DeserializeProxy GetDeserialize(Type ownerType)
			{
				if(deserialize == null)
					Interlocked.CompareExchange(ref deserialize, BuildDeserialize<DeserializeProxy>(ownerType, ObjectType, TypeArguments), null);

				return deserialize;
			}
		}

		/// <summary>
		/// The node arrives by in reference, so the emitted proxy takes T&amp;. A subclass
		/// Serialize that takes ref, as ImmutableArraySerializer's does, receives it without
		/// boxing.
		/// </summary>
		void ISerializerDelegate.WriteGeneric<T>(in T node, SerializerContext ctx) => StaticProxy<T>.GetSerialize(serializerType).Invoke(this, node, StaticProxy<T>.TypeArguments, ctx);
		void ISerializerDelegate.ReadGeneric<T>(ref T node, int nodeIndex, SerializerContext ctx) => StaticProxy<T>.GetDeserialize(serializerType).Invoke(this, ref node, StaticProxy<T>.TypeArguments, ctx);

		private static readonly Type SerializerContextType = typeof(SerializerContext);
		private static readonly Type ObjectType = typeof(object);
		private static readonly Type VoidType = typeof(void);
		private static readonly Type VoidPointerType = VoidType.MakePointerType();
		private static readonly Type TypeArrayType = typeof(Type[]);
		private static readonly Type Int32Type = typeof(int);

		/// <summary>
		/// Emits a method with parameters (target, owner, node, typeArgs, ctx). The delegate is
		/// created with a null target, so its own four parameters map to the last four, and the
		/// emitted call is owner.Serialize(node, typeArgs, ctx).
		/// </summary>
		private static TAction BuildSerializeProxy<TAction>(Type serializerType, Type argType, Type[] typeArgs)
			where TAction : Delegate
		{
			// Found by name among non-public instance or static methods, so a subclass must
			// declare exactly one method named Serialize; otherwise GetMethod throws
			// AmbiguousMatchException.
			var serializeMethod = serializerType.GetMethod("Serialize", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
			if(serializeMethod == null)
				throw new InvalidOperationException("Missing method Serialize in class " + serializerType.FullName + ".");

			serializeMethod = serializeMethod.MakeGenericMethod(typeArgs);

			// The parameter type the subclass expects, for example List<int> or
			// ImmutableArray<int>&, decides the conversion emitted below.
			var nodeType = serializeMethod.GetParameters()[0].ParameterType;

			// Making serializerType the owner of the dynamic method and skipping visibility checks
			// lets it call the protected subclass methods.
			var executor = new DynamicMethod("SerializeFunc", VoidType,
				[ObjectType, ObjectType, argType, TypeArrayType, SerializerContextType],
				serializerType,
				true);

			var writer = executor.GetILGenerator();

			// Node instance
			writer.Emit(OpCodes.Ldarg_1);

			// Generate this[0]
			writer.Emit(OpCodes.Ldarg_2);

			// Cast
			if(!ReferenceEquals(argType, nodeType))
			{
				Type elType;

				// Three conversions are emitted. An object argument passed to a by-ref value-type
				// parameter is unboxed to a pointer into the box. A by-ref argument passed to a
				// value parameter is loaded by value. When neither type is a value type, a
				// castclass is emitted. Any other pairing throws while the proxy is being built.
				if(nodeType.IsByRef && (elType = nodeType.GetElementType()).IsValueType && ReferenceEquals(argType, ObjectType))
					writer.Emit(OpCodes.Unbox, elType);

				else if(nodeType.IsValueType && argType.IsByRef && argType.GetElementType() == nodeType)
					writer.Emit(OpCodes.Ldobj, nodeType);

				else if(!nodeType.IsValueType && !argType.IsValueType)
					writer.Emit(OpCodes.Castclass, nodeType);
				else
					throw new InvalidOperationException($"Cannot convert from {argType.FullName} to {nodeType.FullName}.");
			}

			// Generate this[1]
			writer.Emit(OpCodes.Ldarg_3);
			// Generate this[2]
			writer.Emit(OpCodes.Ldarg_S, (byte)4);

			// Generate this[*].Serialize(node)
			writer.Emit(OpCodes.Callvirt, serializeMethod);

			// return
			writer.Emit(OpCodes.Ret);

			return (TAction)executor.CreateDelegate(typeof(TAction), null);
		}

		/// <summary>
		/// Picks one of three shapes. A non-void CreateObject builds the object, which Deserialize
		/// may then fill. A void CreateObject with a void return fills the caller's ref node. A
		/// void CreateObject with an object return fills a zeroed local and boxes it.
		/// </summary>
		private static TFunc BuildDeserialize<TFunc>(Type serializerType, Type returnType, Type[] typeArgs)
			where TFunc : Delegate
		{
			SearchDeserializationMethods(serializerType, typeArgs, out var createObjectMethod, out var deserializeMethod, out var extraParamType);

			DynamicMethod executor;
			var nodeType = createObjectMethod.ReturnType;

			if(!ReferenceEquals(nodeType, VoidType))
			{
				executor = new DynamicMethod("DeserializeObjectFunc",
					returnType,
					[ObjectType, ObjectType, TypeArrayType, Int32Type, SerializerContextType],
					serializerType,
					true);

				var reader = executor.GetILGenerator();

				// Local 0 holds the created object. Local 1 carries the extra by-ref value, such
				// as ListSerializer's count, from CreateObject to Deserialize.
				if(nodeType.IsClass || nodeType.IsInterface)
				{
					reader.DeclareLocal(nodeType);
					if(extraParamType != null)
						reader.DeclareLocal(extraParamType.GetElementType());
				}

				// Generate this[1]
				reader.Emit(OpCodes.Ldarg_1);
				// Generate this[2]
				reader.Emit(OpCodes.Ldarg_2);
				// Generate this[4]
				reader.Emit(OpCodes.Ldarg_S, (byte)4);

				// When an extra parameter exists, its address is CreateObject's third argument, so
				// the value it writes there stays in local 1.
				if(extraParamType != null)
					reader.Emit(OpCodes.Ldloca_S, 1);

				// Generate CreateObject(this[*], this[*], this[*])
				reader.Emit(OpCodes.Callvirt, createObjectMethod);

				// A reference result is registered under nodeIndex through UpdateReadNodes before
				// Deserialize fills it, so the index already maps to this instance while its
				// contents are read; value-type results skip registration.
				if(!nodeType.IsValueType)
				{
					// Generate local[1] = CreateObject(this[*], this[*], this[*])
					reader.Emit(OpCodes.Stloc_0);

					// Generate this[4]
					reader.Emit(OpCodes.Ldarg_S, (byte)4);
					// Generate this[3]
					reader.Emit(OpCodes.Ldarg_3);
					// Generate local[1]
					reader.Emit(OpCodes.Ldloc_0);
					// Generate ctx.UpdateReadNodes(local[1], index)
					reader.Emit(OpCodes.Call, SerializerContext.UpdateReadNodesMethod);

					if(deserializeMethod != null)
					{
						// Generate this[1]
						reader.Emit(OpCodes.Ldarg_1);
						// Generate local[1]
						reader.Emit(OpCodes.Ldloc_0);
						// Generate this[2]
						reader.Emit(OpCodes.Ldarg_2);
						// Generate this[4]
						reader.Emit(OpCodes.Ldarg_S, (byte)4);

						if(extraParamType != null)
							reader.Emit(OpCodes.Ldloca_S, 1);

						// Generate Deserialize(this[*], local[1], this[*], this[*], ...)
						reader.Emit(OpCodes.Callvirt, deserializeMethod);
					}

					// return local[1]
					reader.Emit(OpCodes.Ldloc_0);
				}
				else if(returnType != nodeType)
				{
					// A value-type result is boxed when the delegate's return type differs from
					// it, as with object.
					reader.Emit(OpCodes.Box, nodeType);
				}

				// return ret
				reader.Emit(OpCodes.Ret);
			}
			else if(ReferenceEquals(returnType, VoidType))
			{
				// The ReadGeneric shape: the delegate's ref node goes straight to CreateObject(ref
				// node, typeArgs, ctx), which fills it in place.
				executor = new DynamicMethod("DeserializeValue1Func",
					VoidType,
					[ObjectType, ObjectType, createObjectMethod.GetParameters()[0].ParameterType, TypeArrayType, SerializerContextType],
					serializerType,
					true);

				var reader = executor.GetILGenerator();

				// Generate this[1]
				reader.Emit(OpCodes.Ldarg_1);
				// Generate this[2]
				reader.Emit(OpCodes.Ldarg_2);
				// Generate this[3]
				reader.Emit(OpCodes.Ldarg_3);
				// Generate this[4]
				reader.Emit(OpCodes.Ldarg_S, (byte)4);

				// Generate CreateObject(this[*], this[*], this[*])
				reader.Emit(OpCodes.Callvirt, createObjectMethod);

				// return
				reader.Emit(OpCodes.Ret);
			}
			else
			{
				// The object-path shape for void CreateObject methods such as
				// ImmutableArraySerializer's: a zero-initialized local of the element type is
				// filled by reference and returned boxed.
				executor = new DynamicMethod("DeserializeValue2Func",
					returnType,
					[ObjectType, ObjectType, TypeArrayType, Int32Type, SerializerContextType],
					serializerType,
					true);

				var reader = executor.GetILGenerator();

				var elType = createObjectMethod.GetParameters()[0].ParameterType.GetElementType();
				reader.DeclareLocal(elType);

				// Generate local[0]
				reader.Emit(OpCodes.Ldloca_S, 0);
				// Generate local[0]
				reader.Emit(OpCodes.Initobj, elType);

				// Generate this[1]
				reader.Emit(OpCodes.Ldarg_1);
				// Generate local[0]
				reader.Emit(OpCodes.Ldloca_S, 0);
				// Generate this[2]
				reader.Emit(OpCodes.Ldarg_2);
				// Generate this[4]
				reader.Emit(OpCodes.Ldarg_S, (byte)4);

				// Generate CreateObject(this[1], local[0], this[2], this[4])
				reader.Emit(OpCodes.Callvirt, createObjectMethod);

				// return local[0]
				reader.Emit(OpCodes.Ldloc_S, 0);

				// Generate box(local[0])
				reader.Emit(OpCodes.Box, elType);

				reader.Emit(OpCodes.Ret);
			}

			return (TFunc)executor.CreateDelegate(typeof(TFunc), null);
		}

		/// <summary>
		/// Resolves CreateObject closed over typeArgs. Only when it returns a class or interface
		/// does it also resolve an instance Deserialize. extraParamType ends up as Deserialize's
		/// fourth, by-ref parameter type, for example int&amp; for ListSerializer.
		/// </summary>
		private static void SearchDeserializationMethods(Type serializerType, Type[] typeArgs, out MethodInfo createObjectMethod, out MethodInfo deserializeMethod, out Type extraParamType)
		{
			createObjectMethod = serializerType.GetMethod("CreateObject", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
			if(createObjectMethod == null)
				throw new InvalidOperationException("Missing method CreateObject in class " + serializerType.FullName + ".");

			createObjectMethod = createObjectMethod.MakeGenericMethod(typeArgs);
			deserializeMethod = null;
			extraParamType = null;

			var nodeType = createObjectMethod.ReturnType;
			if(nodeType.IsClass || nodeType.IsInterface)
			{
				deserializeMethod = serializerType.GetMethod("Deserialize", BindingFlags.Instance | BindingFlags.NonPublic);
				if(deserializeMethod != null)
				{
					deserializeMethod = deserializeMethod.MakeGenericMethod(typeArgs);
					var createParams = createObjectMethod.GetParameters();
					// A three-parameter CreateObject must end with a by-ref parameter, and
					// Deserialize must then take four parameters ending in a by-ref one; otherwise
					// building the proxy throws.
					if(createParams.Length == 3)
					{
						if((extraParamType = createParams[2].ParameterType).IsByRef == false)
							throw new InvalidOperationException("Invalid signature for method CreateObject. The 3rd parameter must be a reference.");

						var deserParams = deserializeMethod.GetParameters();
						if(deserParams.Length != 4 || (extraParamType = deserParams[3].ParameterType).GetElementType() == null)
							throw new InvalidOperationException("Signature mismatch between CreateObject and Deserialize method. Extra parameter is of type " + extraParamType.FullName + " instead of reference.");
					}
				}
			}
		}
	}
}
