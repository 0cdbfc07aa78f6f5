using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace Zenletia.Common.AST
{
	/// <summary>
	/// Unique ID generation
	/// </summary>
	public abstract class IdGenerator
	{
		protected readonly uint setSize;

		protected IdGenerator(uint setSize) => this.setSize = setSize;

		internal uint SetSize => setSize;

		public abstract ulong GetId();

		protected internal virtual ulong GetInitialValue() => 0;
		protected internal virtual void ValidateNextValue(ref ulong nextSeed) { }
	}

    public abstract partial class IdGeneratorFactory
	{
		/// <summary>
		/// Chooses the factory type by operating system. Instance builds it lazily, and
		/// CompareExchange keeps the first one published even when several threads race.
		/// </summary>
		internal static Func<IdGeneratorFactory> factory = 
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ?
                    (() => new SingleMachineIdGeneratorFactory()) : 
                    (() => new SingleMachineUserIdGeneratorFactory());

        private static IdGeneratorFactory instance;
		public static IdGeneratorFactory Instance
		{
			get
			{
				if (instance == null)
					Interlocked.CompareExchange(ref instance, factory(), null);
				return instance;
			}
		}

		internal abstract object CreateGeneratorContext(long key);

		/// <summary>
		/// Reserves the next block of generator.SetSize ids for the context and returns its first id.
		/// </summary>
		internal abstract ulong GetNextSeed(IdGenerator generator, object context);

		public IdGenerator Create(long key, uint setSize, bool refreshable)
		{
			IdGenerator generator; 
			if (!refreshable)
			{
				generator = new SimpleIdGenerator(key, setSize, this);
			}
			else
			{
				generator = new RefreshableIdGenerator(key, setSize, this);
			}
			return generator;
		}
	}

	class SimpleIdGenerator : IdGenerator
	{
		ulong currentId;
		readonly ulong limit;

		internal SimpleIdGenerator(long key, uint setSize, IdGeneratorFactory factory) : base(setSize) 
		{
			// The seed is the starting counter. GetId returns the value before each increment and
			// throws once the incremented value passes seed + SetSize, the end of the block.
			currentId = factory.GetNextSeed(this, factory.CreateGeneratorContext(key));
			limit = currentId + setSize;
		}

		public override ulong GetId()
		{			
			var newValue = (ulong)Interlocked.Increment(ref Unsafe.As<ulong, long>(ref currentId));
			if (newValue > limit)
				throw new InvalidOperationException("No more IDs available");
			return newValue - 1;
		}
	}

	partial class RefreshableIdGenerator : IdGenerator
	{
        readonly IdGeneratorFactory factory;		
		readonly object context;
		int initDone;
		Set setA, setB;
		volatile bool flip;

		internal RefreshableIdGenerator(long key, uint setSize, IdGeneratorFactory factory) : this(setSize, key, factory) 
		{
			// Both sets start at 1, so the first increment yields 2.
			setA.lastId = setB.lastId = 1;
		}

		protected RefreshableIdGenerator(uint setSize, long key, IdGeneratorFactory factory) : base(setSize) 
		{
			this.factory = factory;
			this.context = factory.CreateGeneratorContext(key);
        }

		/// <summary>
		/// Takes an ID from one set only while that set's limit is current. The thread that lands
		/// exactly on limit performs the refresh, and later arrivals fail. When the refresh throws,
		/// lastId is rolled back below limit so another caller can try again.
		/// </summary>
		bool GetId(ref ulong nextId, ulong limit, ref Set set)
		{
			if (limit != set.limit || set.lastId >= limit)
				return false;
			nextId = (ulong)Interlocked.Increment(ref Unsafe.As<ulong, long>(ref set.lastId));
			if (nextId < limit)
				return true;
			if (nextId > limit)
				return false;
			// refresh limit
			try
			{
				nextId = Refresh();
			}
			catch
			{
				Volatile.Write(ref set.lastId, limit - 1);
				throw;
			}
			return true;
        }

		/// <summary>
		/// The first call fetches the first block. Callers that find the current set spent or
		/// being replaced try again with the set that flip points to then.
		/// </summary>
		public override ulong GetId()
		{
			ulong id = 0;
			while (true)
			{
				if (Volatile.Read(ref initDone) == 0 && Interlocked.CompareExchange(ref initDone, 1, 0) == 0)
				{
					try
					{
						return Refresh();
					}
					catch
					{
						Volatile.Write(ref initDone, 0);
						throw;
					}
				}
				bool current = flip;
				ref Set set = ref current ? ref setB : ref setA;
				if (GetId(ref id, Volatile.Read(ref set.limit), ref set))
					return id;
				Thread.Yield();
			}
		}

		/// <summary>
		/// Fills the set not in use with the next block: its first id is returned here and later
		/// callers get seed + 1 up to limit - 1. Then flip makes it the current set.
		/// </summary>
		ulong Refresh()
		{
			var seed = factory.GetNextSeed(this, context);
			ref Set next = ref flip ? ref setA : ref setB;
			next.lastId = seed;
			Volatile.Write(ref next.limit, seed + SetSize);
			flip = !flip;
			return seed;
		}

		protected internal override void ValidateNextValue(ref ulong nextSeed)
		{
			// Wraps to 0 before the seed could overflow within two further sets.
			if (nextSeed > ulong.MaxValue - SetSize * 2)
				nextSeed = 0;
		}

		struct Set
		{
			public ulong lastId, limit;
		}
	}

    class CompositeIdGenerator : RefreshableIdGenerator
	{
        private readonly uint windowSize;
        private Func<ulong> seedGenerator;
		private ulong limit;

        public CompositeIdGenerator(long key, uint setSize, uint compositeSize, IdGeneratorFactory factory, Func<ulong> seedGenerator) 
            : base(setSize, key, factory) 
		{
			if (compositeSize < setSize)
				throw new ArgumentException("Must be greather or equals to setSize.", nameof(compositeSize));
			// Rounded down to a whole number of sets. For example, compositeSize 10 with setSize 4
			// gives 8.
			this.windowSize = compositeSize / setSize * setSize;
			this.seedGenerator = seedGenerator;
        }

		protected internal override ulong GetInitialValue()
		{
			var initialValue = seedGenerator();
			limit = initialValue + windowSize;
			return initialValue;
		}

        protected internal override void ValidateNextValue(ref ulong nextSeed)
        {
			// Past the window limit, a new window is started from seedGenerator, which also resets
			// limit.
			if (nextSeed > limit)
                nextSeed = GetInitialValue();
        }
    }
}
