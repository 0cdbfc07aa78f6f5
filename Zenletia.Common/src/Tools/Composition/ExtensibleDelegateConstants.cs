/*
 * Shared constants for the composition tools. The selector short index uses 4 bits, so it allows
 * 16 entries. Arrays start with 6 slots. The two operation flags sit in bits 31 and 30, and the
 * method and key codes run from 0x01 to 0x0B.
 */
namespace Zenletia.Common.Tools.Composition {
	class ExtensibleDelegateConstants {
		internal const int SelectorShortIndexBitCount = 4;
		/// <summary>
		/// 1 &lt;&lt; 4 gives 16.
		/// </summary>
		internal const int SelectorShortIndexMaxCount = 1 << SelectorShortIndexBitCount;
		internal const int ArrayInitialSize = 3 * 2;
		internal const uint ExecuteOperation = unchecked((uint) 0x80000000);
		internal const uint ReplaceOperation = 0x40000000;

		internal const uint EnterMethod = 0x01;
		internal const uint VisitMethod = 0x02;
		internal const uint BeforeChildrenMethod = 0x03;
		internal const uint AfterChildrenMethod = 0x04;
		internal const uint ExitMethod = 0x05;
		internal const uint SingleReplaceMethod = 0x06;
		internal const uint MultiReplaceMethod = 0x07;
		internal const uint SelectionKey = 0x08;
		internal const uint MultiSelectionKeys = 0x09;
		internal const uint SingleTransformMethod = 0x0A;
		internal const uint MultipleTransformMethod = 0x0B;

		/// <summary>
		/// A fresh object equals no other value by reference, so it can stand for "any key" without
		/// colliding with a real key.
		/// </summary>
		internal static readonly object KeyedDelegateAnyKeyValue = new object ();
	}
}
