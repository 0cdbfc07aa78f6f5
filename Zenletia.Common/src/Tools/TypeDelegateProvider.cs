using Miberia.Common.Collections;
using Zenletia.Common.AST;
using Zenletia.Common.Tools.Composition;
using Zenletia.Common.Visitor;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Zenletia.Common.Tools
{
	/// <summary>
	/// Looks up delegates by the runtime type of the visited node.
	/// </summary>
	public class TypeDelegateProvider<TVisitable, TDelegate>: TypeDelegateProvider<TDelegate>, IDelegateProvider<TVisitable, TDelegate> where TDelegate: class, IWellKnownDelegate
	{
		/// <summary>
		/// Initializes the <see cref="TypeDelegateProvider"/>.
		/// </summary>
		public TypeDelegateProvider(IEnumerable<TDelegate> delegates): this(null, delegates)
		{ }

		private protected TypeDelegateProvider(IDelegateComposer<TDelegate>? composer, IEnumerable<TDelegate>? delegates): base(composer, delegates)
		{ }

#region IDelegateProvider<TVisitable, TDelegate> implementation
		public virtual TDelegate GetDelegate(TVisitable key) => GetDelegate(key.GetType());
		#endregion
	}


	/// <summary>
	/// Base for type-keyed providers that can write their table to a file when a dump path is set.
	/// </summary>
	public abstract class TypeDelegateProvider: IProviderDumper
	{
		/// <summary>
		/// Internal use only. This value increase readability during debugging when it's placed in a watch window.
		/// </summary>
		[ThreadStatic]
		private static string tagArg;
		/// <summary>
		/// Internal use only. Makes the tag only if the property <see cref="Tag"/> is set first.
		/// </summary>
		private protected string tag;

		/// <summary>
		/// Internal use only. Makes the tag only if tagging is enabled.
		/// </summary>
		/// <remarks>This property is for test purposes only</remarks>
		static internal string Tag { set { if (taggingEnabled) tagArg = value; } }

		static bool taggingEnabled;
		static internal bool TaggingEnabled { set => taggingEnabled = value; }

		static string dumpPath;
		public static string DumpPath { set => dumpPath = value; }

		/// <summary>
		/// The thread-static tag is copied at construction, so Tag must be set on the same thread
		/// before the provider is created.
		/// </summary>
		private protected TypeDelegateProvider() { if (taggingEnabled) this.tag = tagArg; }

		public void Dump(string name)
		{
			if (dumpPath != null)
			{
				string path = Path.Combine(dumpPath, name + ".txt");
				// CreateNew throws when the file already exists, so each dump name can be used
				// only once per path.
				using (var stream = new FileStream(path, FileMode.CreateNew))
				{
					using (var writer = new StreamWriter(stream, Encoding.UTF8, 8192))
					{
						Dump(writer);
					}
				}
			}
		}

		protected abstract void Dump(TextWriter output);
	}

	/// <summary>
	/// Maps types to delegates, resolving base classes, generic type definitions and interfaces,
	/// and caches every resolved lookup.
	/// </summary>
	public class TypeDelegateProvider<TDelegate>: TypeDelegateProvider, IDelegateProvider<Type, TDelegate> where TDelegate: class, IWellKnownDelegate
	{
		readonly Storage<TDelegate> targets;
		readonly IDelegateComposer<TDelegate>? composer;
		private List<Type>? genericInterfaces;
		private bool useGenericTypeDefinitions;
		private bool interfacesAdded;

		/// <summary>
		/// Initializes the <see cref="TypeDelegateProvider"/>.
		/// </summary>
		public TypeDelegateProvider(IEnumerable<TDelegate> delegates): this(null, delegates)
		{ }

		/// <summary>
		/// The high bit of an index value means interface delegates were registered when the entry
		/// was written, so its interfaces still need a search. The low 31 bits are the storage key.
		/// </summary>
		private const uint InterfacesPendingFlag = 0x80000000;
		private const uint KeyMask = 0x7FFFFFFF;
		/// <summary>
		/// This is the full key mask, so a cached "no delegate" entry never has the pending flag.
		/// </summary>
		private const uint NullTargetKey = 0x7FFFFFFF;

		private readonly Dictionary<Type, uint> index = new Dictionary<Type, uint>();
		private readonly ReaderWriterLockSlim cacheLock = new ReaderWriterLockSlim();
		private protected bool saveNullTargets = true;

		private protected TypeDelegateProvider(IDelegateComposer<TDelegate>? composer, IEnumerable<TDelegate>? delegates)
		{
			// With null delegates the composer stays null and targets is never created.
			if (delegates == null)
				return;
			this.composer = composer ?? DefaultComposer.Instance;

			// All delegators are scanned first, so interfacesAdded is final before any entry is
			// written and each entry gets the right pending flag.
			if (delegates is TDelegate[] array)
			{
				int length = array.Length;
				for (int i = 0; i < length; i++)
					SetupFlagsAndGenericInterfaces(array[i].Delegator);

				this.targets = new Storage<TDelegate>(length, false);
				for (int i = 0; i < length; i++)
				{
					var newDelegate = array[i];
					AddDelegate(newDelegate.Delegator, newDelegate, false);
				}
			}
			else
			{
				foreach (var newDelegate in delegates)
					SetupFlagsAndGenericInterfaces(newDelegate.Delegator);

				// This covers the lists (along with the arrays, the most widely used collections)
				// and some other collections with Count property (like dictionaries).
				// Ranges (implemented by list) don't support ICollection.
				if (delegates is ICollection<TDelegate> collection && collection.Count > 0)
					this.targets = new Storage<TDelegate>(collection.Count, false);
				else
					this.targets = new Storage<TDelegate>(false);

				foreach (var newDelegate in delegates)
					AddDelegate(newDelegate.Delegator, newDelegate, false);
			}

			// This tests the constructor argument: class hierarchy composition runs only for an
			// explicit composer, not the default one.
			if (composer != null)
				ComposeClassHierarchy();

			// If no interfaces were added we won't need the composer for obtaining
			// final delegates when there is no exact match for the requested type.
			// Since composers might need more code, and after all they're not essential,
			// here we take advantage of reducing our runtime memory footprint if we can.
			if (!interfacesAdded)
				this.composer = null;
		}

		/// <summary>
		/// Propagates each class's delegate down its derived registered classes through Compose,
		/// memoised so each type is resolved once.
		/// </summary>
		void ComposeClassHierarchy()
		{
			int length = index.Count;
			var array = new Type[length];
			index.Keys.CopyTo(array, 0);

			var completed = new Dictionary<Type, TDelegate>(length, index.Comparer);
			for (int i = 0; i < length; i++)
			{
				var current = array[i];
				if (!current.IsInterface)
					AddBasesRec(current);
			}
			composer.Complete(this);

			TDelegate AddBasesRec(Type current)
			{
				if (completed.TryGetValue(current, out var compose))
					return compose;

				Type baseType = current.BaseType;
				// If a base resolves to a delegate, it is composed into this type's entry only
				// when this type is registered (mustExists); otherwise the inherited delegate is
				// passed on unchanged.
				if (baseType != null && (compose = AddBasesRec(baseType)) != null)
					compose = AddDelegate(current, compose, true) ?? compose;
				else
					compose = index.TryGetValue(current, out var key) ? targets.Get(key & KeyMask) : null;

				completed.Add(current, compose);

				return compose;
			}
		}

		void SetupFlagsAndGenericInterfaces(Type delegator)
		{
			if (delegator.IsInterface)
			{
				interfacesAdded = true;
				if (delegator.IsGenericType)
				{
					(genericInterfaces ??= new List<Type>()).Add(delegator);
				}
			}
			if (delegator.IsGenericTypeDefinition)
				useGenericTypeDefinitions = true;
		}

		/// <summary>
		/// Adding a delegator that is already registered sends it through Compose with the existing
		/// target; the default composer throws on such duplicates.
		/// </summary>
		TDelegate? AddDelegate(Type delegator, TDelegate target, bool mustExists)
		{
			if (index.TryGetValue(delegator, out var targetKey))
			{
				ref TDelegate current = ref targets.GetRef(targetKey & KeyMask);
				return current = composer.Compose(delegator, current, target, true);
			}
			else if (mustExists)
				return null;
			// We optimize this as the search will be quite frequent, but additions
			// won't be so often. We mark the entry if we ad new interfaces,
			// and we unmark it if we make some kind of change to the entry.
			// This way we guarantee only a dictionary search.
			index.Add(delegator, targets.Save(composer.Compose(delegator, null, target, true)) | (interfacesAdded ? InterfacesPendingFlag : 0));

			return target;
		}

		// Used to overwrite an existing targe with a new one.
		// This is used for delegates that after registration get added
		// to other delegate providers.
		internal void UpdateDelegate(Type delegator, TDelegate finalTarget)
		{
			// Replaces the target directly, without composing it with the old one.
			if (index.TryGetValue(delegator, out var targetKey))
				targets.GetRef(targetKey & KeyMask) = finalTarget;
			else
				index.Add(delegator, targets.Save(finalTarget) | (interfacesAdded ? InterfacesPendingFlag : 0));
		}

		/// <summary>
		/// Lookup runs in two phases: a read lock covers the cache and interface scan, then a write
		/// lock stores the result. Another thread may write in between, so each store checks again
		/// first.
		/// </summary>
		public TDelegate GetDelegate(Type requestedType)
		{
			uint head = 0;
			bool exactMatch = false, interfacesPending;
			var target = default(TDelegate);
			// We use one pair for storing interface types. We could do 3 or 4,
			// one pair for each target delegate length, but the expected scenario is
			// that we have less than 2 matching interfaces.
			ArrayList<(Type type, TDelegate target)>? interfaceTargets = null;
			var currentType = requestedType;

			// First step search all the way up in cache.
			cacheLock.EnterReadLock();
			try
			{
				if (useGenericTypeDefinitions)
					while (currentType != null)
					{
						// The closest registered base wins, whether matched exactly or by generic
						// type definition. For example, List<int> can match an entry for List<>.
						if (index.TryGetValue(currentType, out head))
							break;
						if (currentType.IsGenericType && index.TryGetValue(currentType.GetGenericTypeDefinition(), out head))
						{
							// A hit on the definition is never an exact match for the requested type.
							currentType = currentType.GetGenericTypeDefinition();
							break;
						}
						currentType = currentType.BaseType;
					}
				else
					while (currentType != null)
						if (index.TryGetValue(currentType, out head))
							break;
						else
							currentType = currentType.BaseType;

				if (currentType == null)
				{
					if (interfacesAdded)
					{
						interfaceTargets = SearchInterfaces(requestedType);
					}
				}
				else
				{
					// Then, (cache hit) check hits are on generic type definition,
					// if hit key is top type search was an exact match, if cache miss for the head
					// type we know we need to compose it, otherwise we're done.
					if (head != NullTargetKey)
						target = targets.Get(head & KeyMask);

					// The non-short-circuit & ensures interfacesPending is always assigned.
					if ((exactMatch = (currentType == requestedType)) & !(interfacesPending = (head & InterfacesPendingFlag) != 0))
					{
						// If we return directly we can skip a search again under the write lock.
						return target;
					}

					// We stay inside the read lock in case we don't find everything we need.
					// it may worth to call the interface search if interfacesAdded is true and
					// we hadn't looked for it because there was a cache hit for one of the bases.
					if (interfacesPending || interfacesAdded)
					{
						interfaceTargets = SearchInterfaces(requestedType);
					}
				}
			}
			finally
			{
				cacheLock.ExitReadLock();
			}

			// No class or base is registered, so the result comes from interfaces only or is null;
			// null is cached unless saveNullTargets is off.
			if (currentType == null)
			{
				cacheLock.EnterWriteLock();
				try
				{
					if (interfaceTargets != null)
						target = composer.ComposeInterfaceTargets(null, interfaceTargets);
					else if (!saveNullTargets)
						// If it's configured by the user we don't save null targets in cache.
						return null;

					// Save null target if none was found and cache it, so we can do the test faster
					// and skip interface scanning that may be happening every time.
					if (index.TryGetValue(requestedType, out head))
						// Other thread has updated it while we were waiting, return the injected target
						return head == NullTargetKey ? null : targets.Get(head);

					index.Add(requestedType, target == null ? NullTargetKey : targets.Save(target));
					return target;
				}
				finally
				{
					cacheLock.ExitWriteLock();
				}
			}

			// Any hit below is stored under the requested type without the pending flag, so later
			// lookups of this type return at the early exit.
			head &= KeyMask;
			cacheLock.EnterWriteLock();
			try
			{
				// Compose multiple interface targets into one target delegate (first step)
				if (interfaceTargets != null)
					target = composer.ComposeInterfaceTargets(target, interfaceTargets);

				// Save results in cache
				if (interfaceTargets == null) // avoid search if we have it here, update head key pair
					index[requestedType] = head;
				else if (exactMatch)
				{
					// index could have changes while we exited the read lock
					if (index[requestedType] == head)
						return targets.Get(head); // Another thread set the same target
					// The head was a cache hit, but it was missing the interfaces, and we had to compose them.
					index[requestedType] = head;
					targets.GetRef(head) = target;
				}
				else
				{
					// the new target goes in the head position
					if (index.TryGetValue(requestedType, out var existingKey))
						return targets.Get(existingKey); // Ok, we're done, another thread set our target.
					index.Add(requestedType, targets.Save(target));
				}

				return target;
			}
			finally
			{
				cacheLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Returns null when no registered interface matches. Open generic interfaces match when
		/// the type implements one of their closed forms, and they are only added when that type
		/// is itself a key in the index.
		/// </summary>
		private ArrayList<(Type type, TDelegate target)>? SearchInterfaces(Type requestedType)
		{
			Type interfaceType;
			ArrayList<(Type type, TDelegate target)>? result = null;
			uint head;
			var interfaces = requestedType.GetInterfaces();
			for (int i = 0, c = interfaces.Length; i < c; i++)
				if (index.TryGetValue(interfaceType = interfaces[i], out head))
					(result ??= new ArrayList<(Type type, TDelegate target)>()).Add((interfaceType, targets.Get(head & KeyMask)));

			if (genericInterfaces != null)
				for (int i = 0, c = genericInterfaces.Count; i < c; i++)
					if (genericInterfaces[i] is Type genericInterface && genericInterface.IsGenericTypeDefinition &&
						Array.Exists(interfaces, t => t.IsGenericType && t.GetGenericTypeDefinition() == genericInterface) &&
						index.TryGetValue(interfaceType = genericInterface, out head))
						(result ??= new ArrayList<(Type type, TDelegate target)>()).Add((interfaceType, targets.Get(head & KeyMask)));

			return result;
		}

		protected override void Dump(TextWriter output)
		{
			var list = new ArrayList<Type>(index.Count, false);
			list.AddRange(index.Keys);
			list.Sort((a, b) => String.Compare(a.FullName, b.FullName, StringComparison.Ordinal));
			foreach (var key in list)
			{
				output.Write(key.FullName);
				output.Write(" -> [");
				// Null entries use the full key value and have no stored target, so they are skipped.
				if (index[key] != NullTargetKey && targets.Get(index[key] & KeyMask) is IDumpableDelegate dd)
					dd.Dump(output);
				output.WriteLine(']');
			}
		}

#region Default composer
		/// <summary>
		/// Rejects a second delegate for the same key and, for interfaces, prefers the class
		/// delegate, otherwise the first matching interface.
		/// </summary>
		class DefaultComposer : IDelegateComposer<TDelegate>
		{
			TDelegate IDelegateComposer<TDelegate>.Compose(Type key, TDelegate? current, TDelegate newDelegate, bool mayMutate)
			{
				if (current != null && newDelegate != null)
					throw new InvalidOperationException($"Delegatee already defined for {newDelegate.Delegator.FullName}. Current: {current.GetType().FullName}, tried to add: {newDelegate.GetType().FullName}.");
				return newDelegate;
			}

			TDelegate IDelegateComposer<TDelegate>.ComposeInterfaceTargets(TDelegate? current, ArrayList<(Type type, TDelegate target)> targets)
				=> current ?? targets[0].target;

			void IDelegateComposer<TDelegate>.Complete(TypeDelegateProvider<TDelegate> provider)
			{ }

			internal static readonly DefaultComposer Instance = new();
		}
#endregion
	}
}
