using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Zenletia.Common.Tools
{
	internal struct Caster
	{
		static uint counter;

		ushort latestTypeCode;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public T Cast<T>(object obj) where T : class
		{
			// When T matches the last type cast by this struct, the checked cast is skipped and
			// the previous successful cast is trusted to hold. Callers must therefore pass objects
			// of the same type for consecutive requests with the same T.
			ushort tc = Codes<T>.TypeCode;
			if (tc == latestTypeCode)
				return Unsafe.As<T>(obj);

			// The type code is recorded only after the checked cast succeeds, so a cast that
			// throws leaves the next call on the checked path.
			var result = (T)obj;
			latestTypeCode = tc;
			return result;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public T SafeCast<T>(object obj)
		{
			// This always performs a checked cast, and once it succeeds it primes the struct so
			// that the next Cast<T> call for this T takes the unchecked path.
			var result = (T)obj;
			latestTypeCode = Codes<T>.TypeCode;
			return result;
		}

		static class Codes<T>
		{
			static uint value;

			internal static ushort TypeCode
			{
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get
				{
					if (value == 0)
					{
						// Only the first thread's increment is stored, although racing threads can
						// still consume counter values. Codes begin at 1, so 0 stays reserved to
						// mean "not yet assigned".
						Interlocked.CompareExchange(ref value, Interlocked.Increment(ref counter), 0);
						// Beyond 65535 types, the truncation to ushort would let codes collide.
						if (value > ushort.MaxValue)
							DebuggerExt.BreakOrWaitAttach("CasterOverflow");
					}
					return (ushort)value;
				}
			}
		}
	}
}
