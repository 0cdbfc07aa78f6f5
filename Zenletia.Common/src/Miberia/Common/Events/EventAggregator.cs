/*
 * Routes delegate-typed events between publishers and subscribers through one shared registry.
 * Each entry is keyed by event name, delegate type, optional target instance and contract name.
 * Publish and Subscribe each find or create an EventPublisher entry under a primary key, then add
 * further contract names as extra keys that point to the same entry. The keys multimap records
 * every key of an entry, so Unpublish and Unsubscribe can drop them all together. Every change to
 * registry and keys happens inside lock(registry). EventDefinitionAttribute on the delegate type
 * supplies the event name and the allowed publisher types.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using Miberia.Common.Collections;

namespace Miberia.Common.Events;

/// <summary>
/// Central coordination for events (sometimes called Event Distribution Hub.)  
/// Publishers publish events through the aggregator.  Subscribers subscribe through the aggregator.
/// </summary>
public class EventAggregator {
	/// <summary>
	/// Event definitions are unique and don't have any reference to their publisher.  A polymorphic hierarchy is impossible to associate with.
	/// </summary>
	private struct EventKey: IEquatable<EventKey> {
		internal string EventName;
		internal Type EventType;
		internal object? EventTarget;
		internal string? ContractName;

#region IEquatable<EventKey> Members

		public bool Equals(EventKey other) {
			// EventTarget is compared with object ==, which is reference equality, so two distinct
			// but equal target instances give different keys and subscribers must pass the very
			// same instance the publisher used.
			return EventName == other.EventName && EventType.Equals(other.EventType) && EventTarget == other.EventTarget && ContractName == other.ContractName;
		}

		public override bool Equals(object? obj) {
			return obj is EventKey && Equals((EventKey)obj);
		}

		public override int GetHashCode() {
			// A null target or contract adds 0 to the XOR, and equal references always hash alike,
			// so the hash stays consistent with Equals.
			return EventName.GetHashCode() ^ EventType.GetHashCode() ^ (EventTarget != null ? EventTarget.GetHashCode() : 0) ^ (ContractName != null ? ContractName.GetHashCode() : 0);
		}
#endregion
	}

	public abstract class EventData {
		/// <summary>
		/// Combined multicast delegate of every subscriber of the entry, or null when none is
		/// attached.
		/// </summary>
		internal Delegate Handler;

		/// <summary>
		/// Set once a publisher has obtained this entry, so its keys stay registered while that
		/// publisher may still raise through it.
		/// </summary>
		internal bool Published;

		internal EventData() { }
	}
	/// <summary>
	/// Registry of events.
	/// </summary>
	private readonly Dictionary<EventKey, EventData> registry;

	/// <summary>
	/// Reverse index from an entry to every key it was registered under, so all of its keys can be
	/// removed at once.
	/// </summary>
	private readonly Miberia.Common.Collections.MultiMap<EventData, EventKey> keys;

	public EventAggregator() {
		registry = new();
		keys = new Miberia.Common.Collections.MultiMap<EventData, EventKey>();
	}

	/// <summary>
	/// Counts registered keys, so this is also true for entries that were only published and have
	/// no handler.
	/// </summary>
	public bool HasListeners => registry.Count > 0;

	public EventPublisher<TEvent> Publish<TEvent>(Type targetType, string? contractName = null) where TEvent : Delegate => Publish<TEvent>(targetType, null, contractName);
	/// <summary>
	/// The instance's runtime type is used for validation and for reading export attributes, and
	/// the instance itself becomes part of the key.
	/// </summary>
	public EventPublisher<TEvent> Publish<TEvent>(object targetInstance, string? contractName = null) where TEvent : Delegate => Publish<TEvent>(targetInstance.GetType(), targetInstance, contractName);
	public void Publish<TEvent>(out EventPublisher<TEvent> publisher, Type targetType, string? contractName = null) where TEvent : Delegate {
		publisher = Publish<TEvent>(targetType, null, contractName);
	}
	public void Publish<TEvent>(out EventPublisher<TEvent> publisher, object targetInstance, string? contractName = null) where TEvent : Delegate {
		publisher = Publish<TEvent>(targetInstance.GetType(), targetInstance, contractName);
	}
	private EventPublisher<TEvent> Publish<TEvent>(Type targetType, object? targetInstance, string? contractName) where TEvent : Delegate {
		var attribute = EventDefinitionAttribute.Get<TEvent>();
		EventKey entryKey = default;

		if(!attribute.IsValidTarget(targetType))
			throw new InvalidOperationException($"The event {attribute.Name} cannot be published by {targetType.FullName}.");

		entryKey.EventName = attribute.Name;
		entryKey.EventType = attribute.EventType;
		entryKey.EventTarget = targetInstance;
		// The primary contract is the last Export attribute, else the last InheritedExport
		// attribute, else the caller's contractName. In that last case contractName is nulled so
		// it is not registered twice below. Example: two Export attributes give a primary key from
		// exports[1] and an alias from exports[0] in the loop below.
		Attribute[] exports = Attribute.GetCustomAttributes(targetType, typeof(ExportAttribute), false);
		Attribute[] inherits = Attribute.GetCustomAttributes(targetType, typeof(InheritedExportAttribute), true);
		int exportsCount = exports.Length;
		int inheritsCount = inherits.Length;
		if(exportsCount > 0)
			entryKey.ContractName = ((ExportAttribute)exports[--exportsCount]).ContractName;
		else if(inheritsCount > 0)
			entryKey.ContractName = ((InheritedExportAttribute)inherits[--inheritsCount]).ContractName;
		else if(contractName != null) {
			entryKey.ContractName = contractName;
			contractName = null;
		}

		EventPublisher<TEvent> publisher;

		lock(registry) {
			if(registry.TryGetValue(entryKey, out EventData? entry)) {
				// The key contains attribute.EventType, which the attribute cache sets to
				// typeof(TEvent), so an entry found here was created for the same TEvent and the
				// cast holds.
				publisher = (EventPublisher<TEvent>)entry;
			}
			else {
				registry.Add(entryKey, entry = publisher = new EventPublisher<TEvent>());
				keys.Add(entry, entryKey);
			}
			// Set even on an existing entry, so Unsubscribe keeps this entry's keys after its last
			// handler leaves.
			entry.Published = true;

			// Remaining contracts become aliases of the same entry. A key already present keeps
			// whatever entry it points to, even a different one.
			while(exportsCount-- > 0) {
				entryKey.ContractName = ((ExportAttribute)exports[exportsCount]).ContractName;

				if(!registry.ContainsKey(entryKey)) {
					registry.Add(entryKey, entry);
					keys.Add(entry, entryKey);
				}
			}
			while(inheritsCount-- > 0) {
				entryKey.ContractName = ((InheritedExportAttribute)inherits[inheritsCount]).ContractName;

				if(!registry.ContainsKey(entryKey)) {
					registry.Add(entryKey, entry);
					keys.Add(entry, entryKey);
				}
			}
			if(contractName != null) {
				entryKey.ContractName = contractName;

				if(!registry.ContainsKey(entryKey)) {
					registry.Add(entryKey, entry);
					keys.Add(entry, entryKey);
				}
			}
		}

		return publisher;
	}

	/// <summary>
	/// The lookup key has no contract name, so only an entry registered under the contract-less key
	/// for this target is found. All keys recorded for it are then removed.
	/// </summary>
	public void Unpublish<TEvent>(object? targetInstance = null) {
		var attribute = EventDefinitionAttribute.Get<TEvent>();
		EventKey entryKey = default;

		entryKey.EventName = attribute.Name;
		entryKey.EventType = attribute.EventType;
		entryKey.EventTarget = targetInstance;

		lock(registry) {
			if(!registry.TryGetValue(entryKey, out EventData entry))
				throw new InvalidOperationException("The event " + attribute.Name + " has not been registered.");
			foreach(EventKey key in keys.TryGetValue(entry, out bool _))
				registry.Remove(key);

			keys.Remove(entry);
		}
	}

	/// <summary>
	/// The last contract in contracts names the primary key. Example: ["X","Y"] looks up or creates
	/// the entry under "Y", then adds "X" as an alias if that key is free.
	/// </summary>
	public HandlerToken Subscribe<TEvent>(TEvent handler, object? targetInstance = null, string[]? contracts = null) where TEvent : Delegate {
		var attribute = EventDefinitionAttribute.Get<TEvent>();
		EventKey entryKey = default;

		entryKey.EventName = attribute.Name;
		entryKey.EventType = attribute.EventType;
		entryKey.EventTarget = targetInstance;
		int count = contracts == null ? 0 : contracts.Length;
		if(count > 0)
			entryKey.ContractName = contracts[--count];

		EventData entry;
		lock(registry) {
			// Delegate.Combine appends, so handlers run in subscription order.
			if(registry.TryGetValue(entryKey, out entry!))
				entry.Handler = entry.Handler == null ? handler : Delegate.Combine(entry.Handler, handler);
			else {
				// An entry created here has Published false, so Unsubscribe removes it once its
				// last handler is gone.
				entry = new EventPublisher<TEvent>();
				entry.Handler = handler;
				registry.Add(entryKey, entry);
				keys.Add(entry, entryKey);
			}

			while(count-- > 0) {
				entryKey.ContractName = contracts![count];

				if(!registry.ContainsKey(entryKey)) {
					registry.Add(entryKey, entry);
					keys.Add(entry, entryKey);
				}
			}
		}

		// The token keeps the exact delegate instance, which Delegate.Remove needs to match the
		// handler later.
		return new HandlerToken(entry, handler);
	}

	public void Unsubscribe(HandlerToken handleToken) {
		// A default token has no entry and is ignored.
		if(handleToken.Entry == null)
			return;

		lock(registry) {
			EventData entry = handleToken.Entry;
			// Delegate.Remove drops the last matching occurrence; once no handler is left and no
			// publisher holds the entry, every key of the entry is removed so a later publish or
			// subscribe starts a fresh entry.
			if((entry.Handler = Delegate.Remove(entry.Handler, handleToken.Handler)) == null && !entry.Published) {
				foreach(EventKey key in keys.TryGetValue(handleToken.Entry, out bool _))
					registry.Remove(key);

				keys.Remove(handleToken.Entry);
			}
		}
	}

	/// <summary> Adds an instance of <see cref="EventAggregator"/> to the specified <paramref name="container"/>
	/// and returns the instance. </summary>
	/// <param name="container">The <see cref="CompositionContainer"/>.</param>
	/// <returns>The instance of the agregator.</returns>
	public static EventAggregator Export(CompositionContainer container) {
		// The export uses the aggregator's full type name as its contract and its type identity,
		// so imports of EventAggregator resolve to this instance. The returned part is kept for
		// RemoveFrom.
		var batch = new CompositionBatch();
		var contractName = typeof(EventAggregator).FullName!;
		var aggregator = new EventAggregator();

		aggregator.part = batch.AddExport(
			new Export(new ExportDefinition(contractName,
				System.Collections.Immutable.ImmutableDictionary<string, object>.Empty.Add("ExportTypeIdentity", contractName)),
				() => aggregator));

		container.Compose(batch);
		return aggregator;
    }

	private ComposablePart? part;
	/// <summary> Removes the instance export included by this aggregator instance from a <paramref name="container"/>. </summary>
	/// <remarks> The aggregator will no longer be valid if it managed to include an export. To correct this, use the static
	/// <see cref="Export(CompositionContainer)"/> before <paramref name="container"/> composition. </remarks>
	public void RemoveFrom(CompositionContainer container) {
		var batch = new CompositionBatch();
		// Composes a batch that removes the part saved by Export from the given container.
		batch.RemovePart(part!);
		container.Compose(batch);
	}
}

/// <summary>
/// Exposes the entry's handler cast to TEvent, with the cast result cached.
/// </summary>
public class EventPublisher<TEvent> : EventAggregator.EventData where TEvent: Delegate {
	private TEvent? typedHandler;
	public new TEvent? Handler {
		get {
			Delegate? ptr = base.Handler;
			// Combine and Remove produce new delegate objects, so a reference change is enough to
			// trigger a fresh cast. Otherwise the cached typed handler is returned.
			return ptr == typedHandler ? typedHandler : (typedHandler = (TEvent?)ptr);
		}
	}
}

public struct HandlerToken {
	internal readonly EventAggregator.EventData Entry;
	internal readonly Delegate Handler;

	internal HandlerToken(EventAggregator.EventData entry, Delegate handler) {
		Entry = entry;
		Handler = handler;
	}
}

[AttributeUsage(AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
public class EventDefinitionAttribute: Attribute {
	private static readonly Type Type = typeof(EventDefinitionAttribute);
	/// <summary>
	/// The static constructor runs once per delegate type. It reads the non-inherited attribute,
	/// records the delegate type and fills in a default Name. Attribute stays null when the
	/// delegate has no attribute.
	/// </summary>
	private struct Cache<TEvent> {
		internal static EventDefinitionAttribute? Attribute;

		static Cache() {
			Type eventType = typeof(TEvent);
			if((Attribute = System.Attribute.GetCustomAttribute(eventType, Type, false) as EventDefinitionAttribute) != null) {
				Attribute.eventType = eventType;

				// The default name is Namespace.Name, or for a constructed generic something like
				// Ns.Handler<Ns.Arg>.
				if(Attribute.Name == null)
					Attribute.Name = GetTypeName(eventType);
			}
		}

		private static string GetTypeName(Type type) {
			if(!type.IsConstructedGenericType)
				return type.Namespace + "." + type.Name;

			return FormatGenericType(new System.Text.StringBuilder(), type).ToString();
		}
		internal static System.Text.StringBuilder FormatGenericType(System.Text.StringBuilder sb, Type type) {
			var name = type.Name;
			// Cuts the arity suffix, so "Handler`1" becomes "Handler". Constructed generic
			// arguments are formatted recursively.
			sb.Append(type.Namespace).Append('.').Append(name, 0, name.LastIndexOf('`')).Append('<');
			
			Type[] generics = type.GetGenericArguments();
			for(int i = 0, l = generics.Length; i < l; i++) {
				Type generic = generics[i];
				if(generic.IsConstructedGenericType)
					FormatGenericType(sb, generic);
				else
					sb.Append(generic.Namespace).Append('.').Append(generic.Name);
				sb.Append(',');
			}

			// Drops the comma left after the last argument before closing the bracket.
			sb.Length -= 1;
			return sb.Append('>');
		}
	}

	/// <summary>
	/// At least one target type is required. Otherwise IsValidTarget could never return true.
	/// </summary>
	public EventDefinitionAttribute(params Type[] targetTypes) {
		if(targetTypes.Length == 0)
			throw new ArgumentException("targetTypes cannot be empty.", nameof(targetTypes));

		this.targetTypes = targetTypes;
	}

	private readonly Type[] targetTypes;
	private System.Collections.Generic.Dictionary<Type, bool>? validTypes;
	public string? Name { get; set; }

	private Type? eventType;
	public Type EventType => eventType!;

	internal bool IsValidTarget(Type actualType) {
		// CompareExchange makes concurrent first callers share a single dictionary, which then
		// serves as the lock and the per-type result cache.
		if(validTypes == null)
			System.Threading.Interlocked.CompareExchange(ref validTypes, new(), null);

		lock(validTypes) {
			if(validTypes.TryGetValue(actualType, out bool result))
				return result;

			for(int i = 0, l = targetTypes.Length; i < l; i++) {
				Type target = targetTypes[i];
				// Matches directly assignable types. For an open generic target, the loop below
				// walks the base class chain instead. Example: target List<> and actual class Foo
				// : List<int> reaches List<int>, whose definition is List<>, so it matches.
				// Implemented generic interfaces are not checked by this walk.
				if(target.IsAssignableFrom(actualType))
					return validTypes[actualType] = true;
				else if(target.IsGenericTypeDefinition) {
					Type type = actualType;
					do {
						if(type.IsConstructedGenericType && type.GetGenericTypeDefinition() == target)
							return validTypes[actualType] = true;
						type = type.BaseType!;
					}
					while(type != null);
				}
			}
			return validTypes[actualType] = false;
		}
	}

	public static EventDefinitionAttribute Get<TEvent>() {
		// Throws when the delegate type has no EventDefinitionAttribute.
		return Cache<TEvent>.Attribute ?? throw new ArgumentException(typeof(TEvent).FullName + " is not an EventDefinition");
	}
}
