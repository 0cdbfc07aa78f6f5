/*
 * Drives binary serialization for one pass in one direction: the writing constructor pairs a
 * BinaryWriter with a delegate provider, the reading constructor pairs a BinaryReader with a
 * key-to-delegate map, and whether readNodes is null tells the two modes apart. Each value starts
 * with a one-byte tag that marks null, a back reference to an object already seen, or a delegate
 * reference. After that tag the chosen delegate writes or reads the body and calls back into
 * Write, Read and the packed-count helpers for nested data. Delegates and reference-type objects
 * get sequential indexes in first-seen order, so reader and writer must visit the same values in
 * the same order for the indexes to line up.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Zenletia.Common.Tools;
using Zenletia.Common.Visitor;
using Miberia.Common;
using Miberia.Common.Collections;

// ReSharper disable once CheckNamespace
namespace Zenletia.Common.Serialization;

public class SerializerContext
{
	/// <summary>
	/// Tag byte layout: 0–126 is a delegate index, 127 is a packed delegate index, 128–251 is an
	/// object back reference holding index plus 128, 252 is a packed object index, 253 marks an
	/// ISerializable start, 254 is a new delegate followed by its 8-byte key, and 255 is null.
	/// </summary>
	private const byte NullObjectId = 255;
	private const byte DelegateKeyId = 254;
	private const byte SerializableObjId = 253;
	private const byte ObjectRefIdStart = 128;
	private const byte ObjectRefIdEnd = 251;
	private const byte ObjectRefIdApart = 252;
	private const byte DelegateIndexIdStart = 0;
	private const byte DelegateIndexIdEnd = 126;
	private const byte DelegateIndexIdApart = 127;

	/// <summary>
	/// Nesting depth at which Write and Read continue on a new long-running task; 1000 is the
	/// default passed in.
	/// </summary>
	private static readonly int MaxRecursionDepth = Config.GetValue<SerializerContext>("MaxRecursionDepth", 1000);

	// 0000 0000 -> 00 (1 byte int) [value     0 -  63]
	// 0100 0000 -> 40 (2 byte int) [value    64 -  16383]
	// 1000 0000 -> 80 (3 byte int) [value                   16384 - 4194303]
	// 1100 0000 -> c0 (4 byte int) [value                                               4194304 - 1073741823]
	private const uint TwoByteMark = 0b0100_0000U;
	private const uint ThreeByteMark = 0b1000_0000U;
	private const uint FourByteMark = 0b1100_0000U;
	/// <summary>
	/// Selects the two top bits of a packed value's first byte, which give its total length of one
	/// to four bytes; the remaining six bits hold the value's highest bits.
	/// </summary>
	private const uint ByteMarkMask = FourByteMark;

	/// <summary>
	/// Result of ReadHeader: obj is set for null and back references, while serializer and the
	/// reserved nodeIndex are set for a fresh node whose body still has to be read.
	/// </summary>
	private struct Header
	{
		public object obj;
		public ISerializerDelegate serializer;
		public int nodeIndex;
	}

	private readonly IDelegateProvider<Type, ISerializerDelegate> provider;
	private readonly Dictionary<long, ISerializerDelegate> delegates;
	/// <summary>
	/// Maps a delegate key to the index it got when first written; the reading side fills readers
	/// in the same order.
	/// </summary>
	private readonly Dictionary<long, int> writers;
	private readonly List<ISerializerDelegate> readers;
	public readonly BinaryReader Reader;
	public readonly BinaryWriter Writer;

	private Dictionary<object, object> globalData;
	internal Dictionary<object, object> localData;
	/// <summary>
	/// Reference-type objects already written, mapped to their position in the node table; the
	/// dictionary's default comparer is used, so objects that are Equal share one entry.
	/// </summary>
	private readonly Dictionary<object, int> writtenNodes;
	/// <summary>
	/// Node table on the reading side; a slot holds null while its object is still being read.
	/// </summary>
	private readonly ArrayList<object> readNodes;
	/// <summary>
	/// Slots reserved by ReadHeader and not yet filled, keyed by slot index, with the delegate's
	/// type kept for error messages.
	/// </summary>
	private readonly Dictionary<int, Type> pendingNodes;
	/// <summary>
	/// int.MaxValue means Init has not run yet; SetSerializationIndex reads it as a started flag.
	/// </summary>
	private int nodeIndex = int.MaxValue;
	public readonly CancellationToken CancellationToken;

	public event Action<object> NodeWritten;
	public event Action<object> NodeRead;

	private int recursionDepth;

	internal Delegate Initializer;
	/// <summary>
	/// SerializerDelegate resets this to 0 before each object is created.
	/// </summary>
	public uint DeserializeFlags;

	/// <summary>
	/// Reading-side context: provider, Writer, writtenNodes and writers stay null, so only the read
	/// methods can be used.
	/// </summary>
	internal SerializerContext(
		Dictionary<long, ISerializerDelegate> delegates,
		BinaryReader reader, CancellationToken cancellationToken)
	{
		this.delegates = delegates;
		Reader = reader;
		readNodes = new ArrayList<object>();
		pendingNodes = new Dictionary<int, Type>();
		readers = new List<ISerializerDelegate>();
		CancellationToken = cancellationToken;
	}

	/// <summary>
	/// Writing-side context: delegates, Reader, readNodes, pendingNodes and readers stay null, so
	/// only the write methods can be used.
	/// </summary>
	internal SerializerContext(
		IDelegateProvider<Type, ISerializerDelegate> provider,
		BinaryWriter writer, CancellationToken cancellationToken)
	{
		this.provider = provider;
		Writer = writer;
		writtenNodes = new Dictionary<object, int>();
		CancellationToken = cancellationToken;
		writers = new Dictionary<long, int>();
	}

	/// <summary>
	/// Runs the caller's setup first so it can still seed the node table through
	/// SetSerializationIndex, then records the table size; any seeding after this point throws.
	/// </summary>
	internal void Init(Action<SerializerContext> init)
	{
		init?.Invoke(this);

		nodeIndex = readNodes != null ? readNodes.Count : writtenNodes.Count;
	}

	internal void Done(Action<SerializerContext> done)
	{
		done?.Invoke(this);
	}

	public void SetSerializationIndex(params object[] index)
		=> SetSerializationIndex((IEnumerable<object>)index);

	/// <summary>
	/// Pre-seeds the node table with shared objects, so later references to them are written as
	/// back references instead of full bodies; both sides must seed the same objects in the same
	/// order. Example: seeding [a, b] on write gives b index 1, so a later write of b emits byte
	/// 129. A duplicate object on the writing side makes Dictionary.Add throw.
	/// </summary>
	public void SetSerializationIndex(IEnumerable<object> index)
	{
		if (nodeIndex != int.MaxValue)
			throw new InvalidOperationException("Serialization/Deserialization already started");

		if (readNodes != null)
			foreach (var item in index)
				readNodes.Add(item);
		else
		{
			int i = writtenNodes.Count;
			foreach (object obj in index)
				writtenNodes.Add(obj, i++);
		}
	}

	/// <summary>
	/// Returns every node in index order: a copy of readNodes when reading, or writtenNodes
	/// inverted by its index values when writing.
	/// </summary>
	public object[] GetSerializationTable()
	{

		object[] table;

		if (readNodes != null)
			// Deserialization
			table = readNodes.ToArray();
		else
		{
			// Serialization
			table = new object[writtenNodes.Count];
			foreach (var item in writtenNodes)
				table[item.Value] = item.Key;
		}
		return table;
	}

	/// <summary>
	/// Context-wide values live for the whole pass, unlike localData, which each delegate call
	/// clears.
	/// </summary>
	public void SetValue<T>(object key, T value) where T : class
	{
		globalData ??= new Dictionary<object, object>();
		globalData[key] = value;
	}

	public void SetValue<T>(T value) where T : class
		=> SetValue(typeof(T), value);

	public T GetValue<T>() where T : class
		=> GetValue<T>(typeof(T), null);

	public T GetValue<T>(object key) where T : class
		=> GetValue<T>(key, null);

	public T GetValue<T>(Func<T> creator) where T : class
		=> GetValue(typeof(T), creator);

	/// <summary>
	/// A missing key runs creator and stores its result, or throws when creator is null; a stored
	/// null is returned as null; a stored value of another type throws.
	/// </summary>
	public T GetValue<T>(object key, Func<T> creator) where T : class
	{
		T value;

		if (globalData == null)
		{
			if (creator == null)
				throw new InvalidOperationException("Value not found");

			globalData = new Dictionary<object, object>();
			globalData[key] = value = creator();
		}
		else
		{
			if (!globalData.TryGetValue(key, out object data))
			{
				if (creator == null)
					throw new InvalidOperationException("Value not found");

				globalData[key] = value = creator();
			}
			else if (data is null)
			{
				value = null;
			}
			else if ((value = data as T) == null)
				throw new InvalidOperationException("Value is not of the requested type");
		}

		return value;
	}

	/// <summary>
	/// Local values are scoped to the current delegate call: delegates set localData to null before
	/// handling a node and restore it afterwards, so nested nodes start empty and cannot see values
	/// set by their parent.
	/// </summary>
	public void SetLocalValue(object key, object value)
	{
		localData ??= new Dictionary<object, object>();
		localData[key] = value;
	}

	public object GetLocalValue(object key)
	{
		return localData != null && localData.TryGetValue(key, out object value) ? value : null;
	}

	/// <summary>
	/// Works only on a writing context, because only that constructor sets provider.
	/// </summary>
	public bool CanSerialize<T>()
		=> provider.GetDelegate(typeof(T)) != null;

	public void Write<T>(T node)
		=> WriteObject(node, null);

	/// <summary>
	/// Writes a tag and, for a new object, its body. Value types always get a delegate tag and a
	/// full body, while a reference type seen before becomes a back reference. Example: the object
	/// with index 5, written again, becomes byte 133.
	/// </summary>
	private void WriteObject<T>(T node, Type nodeType)
	{
		CancellationToken.ThrowIfCancellationRequested();
		// Every MaxRecursionDepth-th nesting level continues on a new long-running task so the
		// deep chain gets a fresh stack; the caller blocks until the task finishes, so two threads
		// never use the context at the same time.
		if (++recursionDepth % MaxRecursionDepth == 0)
		{
			var task = Task.Factory.StartNew(() => Write(node), this.CancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
			task.GetAwaiter().GetResult();
			// Undoes this level's increment; the task's own call balances its own increment.
			recursionDepth--;
			return;
		}

		if (node == null)
			WriteNullRef();
		else
		{
			// Write passes null here, so the runtime type picks the delegate; WriteAny passes the
			// static type instead.
			nodeType ??= node.GetType();
			bool isValueType = nodeType.IsValueType;
			// WriteRef registers a new object before its body is written, so a cycle that leads
			// back to it becomes a back reference rather than endless recursion.
			if (isValueType || !WriteRef(node))
			{
				ISerializerDelegate serializer = provider.GetDelegate(nodeType);
				if (serializer == null)
					throw new InvalidOperationException($"Missing serializer for {nodeType.FullName}.");

				WriteDelegateRef(serializer);
				serializer.Write(node, this);

				if (!isValueType)
					NodeWritten?.Invoke(node);
			}
		}
		recursionDepth--;
	}

	internal void WriteNullRef()
		=> Writer.Write(NullObjectId);

	internal void WriteSerializableObjId()
		=> Writer.Write(SerializableObjId);

	/// <summary>
	/// Prepares bulk writes of T values. For a value type it writes one delegate tag up front and
	/// caches the delegate and its typed writer in data, so the returned proxy writes each value
	/// with no tag. For a reference type nothing is written here and the proxy tags each element.
	/// ReadSerializerRef must be called at the matching point on the reading side.
	/// </summary>
	public ISerializerProxy<T> WriteSerializerRef<T>(Type nodeType, ref WriteData<T> data)
	{
		if (!nodeType.IsValueType)
			return SerializerProxy.Get<T>(nodeType);

		if ((data.serializer = provider.GetDelegate(nodeType)) == null)
			throw new InvalidOperationException($"Missing serializer for {nodeType.FullName}.");

		WriteDelegateRef(data.serializer);
		data.writer = data.serializer as IValueWriter<T>;
		return SerializerProxy.Get<T>(nodeType);
	}

	/// <summary>
	/// The first use of a delegate writes 254 plus its 8-byte key and assigns the next index. Later
	/// uses write only the index: one byte up to 126, or 127 followed by the packed index. Example:
	/// the delegate with index 2, used again, is written as byte 2.
	/// </summary>
	private void WriteDelegateRef(ISerializerDelegate serializer)
	{
		long key = serializer.Key;
		if (writers.TryGetValue(key, out int index))
		{
			if (index <= DelegateIndexIdEnd)
				Writer.Write((byte)index);
			else
			{
				Writer.Write(DelegateIndexIdApart);
				WritePacked((uint)index);
			}
		}
		else
		{
			Writer.Write(DelegateKeyId);
			Writer.Write(key);
			writers.Add(key, writers.Count);
		}
	}

	/// <summary>
	/// Returns true for the ISerializable start marker and false for null; any other tag throws.
	/// </summary>
	internal bool ReadSerializableObjId()
	{
		byte id = Reader.ReadByte();
		if (id == SerializableObjId)
			return true;
		if (id == NullObjectId)
			return false;

		throw new InvalidOperationException("ISerializable start is missing");
	}

	/// <summary>
	/// Returns null or an already-read node straight from the header. Otherwise it hands the
	/// reserved slot to the delegate, which must fill it through UpdateReadNodes; if the slot is
	/// still pending afterwards, this throws.
	/// </summary>
	public object Read()
	{
		if (++recursionDepth % MaxRecursionDepth == 0)
		{
			var task = Task.Factory.StartNew(() => Read(), this.CancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
			object value = task.GetAwaiter().GetResult();
			recursionDepth--;
			return value;
		}

		object obj;
		Header header = default;

		if (ReadHeader(ref header))
			obj = header.obj;
		else
		{
			obj = header.serializer.Read(header.nodeIndex, this);
			if (pendingNodes.ContainsKey(header.nodeIndex))
				throw new InvalidOperationException("Pending object tracking is out of sync.");

			// NodeRead fires only for non-null results read from a body, not for back references.
			if (obj != null) NodeRead?.Invoke(obj);
		}
		recursionDepth--;
		return obj;
	}

	public void WriteValue<T>(in T node)
	{
		var type = typeof(T);
		if (!type.IsValueType)
			throw new InvalidOperationException($"Type {type.FullName} is not a value type.");
		WriteValue(node, type);
	}

	/// <summary>
	/// Value types are not tracked in the node table, so every call writes a delegate tag and the
	/// full value.
	/// </summary>
	private void WriteValue<T>(in T node, Type nodeType)
	{
		CancellationToken.ThrowIfCancellationRequested();

		var serializer = provider.GetDelegate(nodeType);
		if (serializer is null)
			throw new InvalidOperationException($"Missing serializer for {node.GetType().FullName}.");

		WriteDelegateRef(serializer);
		// Non-generic delegates must implement IValueWriter<T>, or the cast throws.
		if (serializer.IsGeneric)
			serializer.WriteGeneric(node, this);
		else
			((IValueWriter<T>)serializer).Write(node, this);
	}

	/// <summary>
	/// The null tag also makes ReadHeader return true, so a null found where a value type is
	/// expected throws here.
	/// </summary>
	public ref T ReadValue<T>(ref T node)
	{
		Header header = default;
		if (ReadHeader(ref header))
			throw new InvalidOperationException($"ValueType expected, but an object ({header.obj?.GetType().FullName}) was found.");

		var serializer = header.serializer;
		if (serializer.IsGeneric)
			serializer.ReadGeneric(ref node, -1, this);
		else
			((IValueReader<T>)serializer).Read(ref node, this);

		return ref node;
	}

	/// <summary>
	/// Chooses the path by the static type T: value types go through WriteValue with no node
	/// tracking, and all other types go through WriteObject.
	/// </summary>
	public void WriteAny<T>(in T node)
	{
		var type = typeof(T);
		if (type.IsValueType)
			WriteValue(in node, type);
		else
			WriteObject(node, type);
	}

	public void ReadAny<T>(ref T node)
	{
		if (typeof(T).IsValueType)
			ReadValue(ref node);
		else
			node = (T)Read();
	}

	/// <summary>
	/// Decodes an index tag: next means a packed index follows, a tag within start..end carries the
	/// index as its offset from start, and any other tag returns false with -1. Example: in the
	/// object range, tag 130 gives index 2.
	/// </summary>
	private bool GetSavedIndex(byte id, byte start, byte end, byte next, out int index)
	{
		if (id == next)
		{
			index = (int)ReadPacked();
			return true;
		}

		if (id >= start && id <= end)
		{
			index = id - start;
			return true;
		}

		index = -1;
		return false;
	}

	private static System.Reflection.MethodInfo updateReadNodes;
	/// <summary>
	/// Looks up UpdateReadNodes by reflection on first use and caches the MethodInfo in a static
	/// field shared by all contexts.
	/// </summary>
	internal static System.Reflection.MethodInfo UpdateReadNodesMethod
	{
		get
		{
			if (updateReadNodes != null)
				return updateReadNodes;

			return updateReadNodes = typeof(SerializerContext).GetMethod(
				"UpdateReadNodes", System.Reflection.BindingFlags.NonPublic |
				System.Reflection.BindingFlags.Instance);
		}
	}

	/// <summary>
	/// Fills a reserved slot and clears its pending mark; a negative index means no slot was
	/// reserved, so the call does nothing.
	/// </summary>
	internal void UpdateReadNodes(int nodeNumber, object value)
	{
		if (nodeNumber < 0) return;

		readNodes[nodeNumber] = value;
		pendingNodes.Remove(nodeNumber);
	}

	/// <summary>
	/// Returns true after writing a back reference for an object already in the table. Otherwise it
	/// adds the object at the next index and returns false so the caller writes its body. Indexes
	/// 0–123 fit in one byte as index plus 128; larger indexes take 252 followed by the packed
	/// index.
	/// </summary>
	private bool WriteRef(object node)
	{
		if (writtenNodes.TryGetValue(node, out int num))
		{
			if (num <= ObjectRefIdEnd - ObjectRefIdStart)
				Writer.Write((byte)(num + ObjectRefIdStart));
			else
			{
				Writer.Write(ObjectRefIdApart);
				WritePacked((uint)num);
			}
			return true;
		}

		writtenNodes.Add(node, writtenNodes.Count);
		return false;
	}

	/// <summary>
	/// Returns true when the tag resolves to a finished value (null or a back reference) in
	/// header.obj, and false when a delegate must read a body. A back reference to a slot that is
	/// still null throws, and names the delegate when that slot is still pending.
	/// </summary>
	private bool ReadHeader(ref Header header)
	{
		CancellationToken.ThrowIfCancellationRequested();

		byte id = Reader.ReadByte();

		if (id == SerializableObjId)
			throw new InvalidOperationException(
				"ISerializable objects mut be read from its static Read method");

		if (id == NullObjectId)
		{
			header.obj = null;

			return true;
		}

		if (GetSavedIndex(id, ObjectRefIdStart, ObjectRefIdEnd, ObjectRefIdApart, out header.nodeIndex))
		{
			if ((header.obj = readNodes[header.nodeIndex]) == null)
			{
				if (pendingNodes.TryGetValue(header.nodeIndex, out Type type))
					throw new InvalidOperationException($"Delegate '{type.FullName}' has not read an object with index '{header.nodeIndex}'.");

				throw new InvalidOperationException($"Node with index '{header.nodeIndex}' does not exist.");
			}

			return true;
		}

		header.serializer = DecodeDelegateRef(id);

		// Only reference-type delegates reserve a slot, which matches the writer, where only
		// reference types enter writtenNodes.
		if (!header.serializer.IsValueType)
		{
			pendingNodes.Add(header.nodeIndex = readNodes.Count, header.serializer.GetType());
			readNodes.Add(null);
		}

		return false;
	}

	/// <summary>
	/// Mirrors WriteSerializerRef: for a value type it reads the one delegate tag and caches the
	/// delegate and its typed reader in data; for a reference type it reads nothing.
	/// </summary>
	public ISerializerProxy<T> ReadSerializerRef<T>(Type nodeType, ref ReadData<T> data)
	{
		if (!nodeType.IsValueType)
			return SerializerProxy.Get<T>(nodeType);

		data.reader = (data.serializer = DecodeDelegateRef(Reader.ReadByte())) as IValueReader<T>;
		return SerializerProxy.Get<T>(nodeType);
	}

	/// <summary>
	/// Mirrors WriteDelegateRef: an index tag looks the delegate up in readers, and 254 reads the
	/// key, resolves it through delegates and appends the result so later index tags find it. A key
	/// missing from delegates makes the dictionary throw.
	/// </summary>
	private ISerializerDelegate DecodeDelegateRef(byte id)
	{
		if (GetSavedIndex(id, DelegateIndexIdStart, DelegateIndexIdEnd, DelegateIndexIdApart, out int num))
			return readers[num];

		if (id == DelegateKeyId)
		{
			var serializer = delegates[Reader.ReadInt64()];
			readers.Add(serializer);
			return serializer;
		}

		throw new InvalidOperationException($"Unknown byte mark: {id}.");
	}

	/// <summary>
	/// Counts are stored as length plus one, so 0 means null and 1 means empty; a 3-element array
	/// writes 4, then each element through writer.
	/// </summary>
	public void Write<T>(T[] array, Action<T, SerializerContext> writer)
	{
		if (array == null)
		{
			WritePacked(0);
			return;
		}

		int length = array.Length;
		WritePacked((uint)length + 1);

		for (int i = 0; i < length; i++)
			writer(array[i], this);
	}

	/// <summary>
	/// The loop runs from 1 to length - 1, so it reads exactly the stored value minus one items.
	/// </summary>
	public T[] ReadArray<T>(Func<SerializerContext, T> reader)
	{
		uint length = ReadPacked();
		if (length == 0)
			return null;
		if (length == 1)
			return Array.Empty<T>();

		var items = new List<T>();

		for (uint i = 1; i < length; i++)
			items.Add(reader(this));

		return items.ToArray();
	}

	public void Write<T>(ICollection<T> collection, Action<T, SerializerContext> write)
	{
		if (!WriteCount(collection))
			return;

		foreach (T item in collection)
			write(item, this);
	}

	/// <summary>
	/// init receives the element count and read is called with each position; a null marker returns
	/// default without calling init.
	/// </summary>
	public TCollection ReadCollection<TCollection>(Func<int, TCollection> init, Action<int, TCollection, SerializerContext> read)
    {
        if (ReadCount(out int count))
        {
            var collection = init(count);
            for (int i = 0; i < count; i++)
                read(i, collection, this);

            return collection;
        }

        return default;
    }

	/// <summary>
	/// Uses the same count-plus-one scheme as arrays, which ReadCount decodes.
	/// </summary>
	internal bool WriteCount(System.Collections.ICollection collection)
	{
		if (collection == null)
		{
			WritePacked(0);
			return false;
		}

		WritePacked((uint)collection.Count + 1);
		return true;
	}

	internal bool WriteCount<T>(ICollection<T> collection)
	{
		if (collection == null)
		{
			WritePacked(0);
			return false;
		}

		WritePacked((uint)collection.Count + 1);
		return true;
	}

	/// <summary>
	/// A stored 0 gives count -1 and returns false, meaning a null collection.
	/// </summary>
	internal bool ReadCount(out int count)
	{
		count = (int)ReadPacked() - 1;
		return count >= 0;
	}

	public void Write<T>(ImmutableArray<T> array, Action<T, SerializerContext> write)
	{
		// A default array is written as length 0, stored as 1, so it reads back as Empty rather
		// than default.
		uint length = array.IsDefault ? 0 : (uint)array.Length;

		WritePacked(length + 1);
		for (int i = 0; i < length; i++)
			write(array[i], this);
	}

	public ImmutableArray<T> ReadImmutableArray<T>(Func<SerializerContext, T> read)
	{
		var length = (int)ReadPacked();
		if (length == 0)
			return default;
		if (--length == 0)
			return ImmutableArray<T>.Empty;

		var builder = ImmutableArray.CreateBuilder<T>();
		while (length-- > 0)
			builder.Add(read(this));

		return builder.ToImmutable();
	}

	/// <summary>
	/// With keysIndexes, each key gets a flag byte: 0 plus a packed index for a key already in the
	/// shared table, or 1 plus the full key, which then takes the next index; the table can be
	/// reused across maps. Example: if k is the first key added, it is written as 1,k the first
	/// time and as 0,0 in a later map.
	/// </summary>
	public void Write<TKey, TValue>(
		IDictionary<TKey, TValue> map,
		Action<TKey, SerializerContext> writeKey,
		Action<TValue, SerializerContext> writeValue,
		Dictionary<TKey, uint> keysIndexes = null)
	{
		if (map == null)
		{
			WritePacked(0);
			return;
		}

		int length = map.Count;
		WritePacked((uint)length + 1);
		if (length == 0) return;

		if (keysIndexes == null)
			foreach (var pair in map)
			{
				writeKey(pair.Key, this);
				writeValue(pair.Value, this);
			}
		else
			foreach (var pair in map)
			{
				if (keysIndexes.TryGetValue(pair.Key, out uint index))
				{
					Writer.Write((byte)0);
					WritePacked(index);
				}
				else
				{
					Writer.Write((byte)1);
					writeKey(pair.Key, this);
					keysIndexes.Add(pair.Key, (uint)keysIndexes.Count);
				}

				writeValue(pair.Value, this);
			}
	}

	/// <summary>
	/// When keysIndexes is given, it must start with the same keys as the writer's table, and it is
	/// appended to in the same order.
	/// </summary>
	public TCollection ReadCollection<TCollection, TKey, TValue>(
		Func<int, TCollection> init,
		Func<SerializerContext, TKey> readKey,
		Func<SerializerContext, TValue> readValue,
		List<TKey> keysIndexes = null)
		where TCollection : IDictionary<TKey, TValue>
	{
		int length = (int)ReadPacked() - 1;
		if (length < 0)
			return default;

		var collection = init(length);

		if (keysIndexes == null)
			while (length-- > 0)
				collection.Add(readKey(this), readValue(this));
		else
			while (length-- > 0)
			{
				TKey key;
				if (Reader.ReadByte() == 0)
					key = keysIndexes[(int)ReadPacked()];
				else
					keysIndexes.Add(key = readKey(this));

				collection.Add(key, readValue(this));
			}

		return collection;
	}

	/// <summary>
	/// Picks the shortest of the four forms that fits, puts the length mark in the top two bits of
	/// the first byte, and writes the value big-endian in the remaining bits. Example: 300 (0x12C)
	/// becomes 0x41 0x2C. Values above 1073741823 throw.
	/// </summary>
	public void WritePacked(uint value)
	{
		if (value <= 0b0011_1111)
			Writer.Write((byte)value);
		else if (value <= 0b0011_1111_1111_1111)
		{
			byte b1 = (byte)((value >> 8) | TwoByteMark);
			byte b2 = (byte)(value & 0xFF);
			Writer.Write(b1);
			Writer.Write(b2);
		}
		else if (value <= 0b0011_1111_1111_1111_1111_1111)
		{
			byte b1 = (byte)((value >> 16) | ThreeByteMark);
			byte b2 = (byte)(value >> 8);
			byte b3 = (byte)(value & 0xFF);
			Writer.Write(b1);
			Writer.Write(b2);
			Writer.Write(b3);
		}
		else if (value <= 0b0011_1111_1111_1111_1111_1111_1111_1111)
		{
			byte b1 = (byte)((value >> 24) | FourByteMark);
			byte b2 = (byte)(value >> 16);
			byte b3 = (byte)(value >> 8);
			byte b4 = (byte)(value & 0xFF);
			Writer.Write(b1);
			Writer.Write(b2);
			Writer.Write(b3);
			Writer.Write(b4);
		}
		else
			throw new ArgumentException("Value too large to be packed.");
	}

	/// <summary>
	/// The top two bits of the first byte say how many bytes follow, and its other six bits are the
	/// value's high bits. Example: 0x41 0x2C gives (0x01 &lt;&lt; 8) | 0x2C = 300.
	/// </summary>
	public uint ReadPacked()
	{
		byte b1 = Reader.ReadByte();
		switch (b1 & ByteMarkMask)
		{
			case TwoByteMark:
			{
				return ((b1 & ~ByteMarkMask) << 8)
					| Reader.ReadByte();
			}
			case ThreeByteMark:
			{
				return ((b1 & ~ByteMarkMask) << 16)
					| ((uint)Reader.ReadByte() << 8)
					| Reader.ReadByte();
			}
			case FourByteMark:
			{
				return ((b1 & ~ByteMarkMask) << 24)
					| ((uint)Reader.ReadByte() << 16)
					| ((uint)Reader.ReadByte() << 8)
					| Reader.ReadByte();
			}
			default:
				return b1;
		}
	}

	/// <summary>
	/// Writes the 16 bytes from ToByteArray, the same layout that ReadGuid passes back to the Guid
	/// constructor.
	/// </summary>
	public void Write(Guid id)
	{
		var bytes = id.ToByteArray();
		Writer.Write(bytes);
	}

	public Guid ReadGuid()
	{
		byte[] bytes = Reader.ReadBytes(16);
		// Reaching the end of the stream before 16 bytes returns Guid.Empty instead of throwing.
		return bytes.Length == 16 ? new Guid(bytes) : Guid.Empty;
	}

	/// <summary>
	/// Swaps in a new initializer and returns the previous one so the caller can restore it.
	/// </summary>
	internal Delegate SetInitializer(Delegate initializer)
	{
		var old = Initializer;
		Initializer = initializer;
		return old;
	}
}
