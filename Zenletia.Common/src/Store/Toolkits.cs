using System.Runtime.CompilerServices;

namespace Zenletia.Common.Store
{
    public static partial class Toolkits
    {
        // Used to "read" a value and force the compiler to take into account all possible errors related to that value.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static T Eval<T>(T value) => value;

        public partial struct Enums
        {
            unsafe void* getResult;
        }
    }
}
