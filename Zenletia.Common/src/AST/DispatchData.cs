/*
 * Packs a language id, a node index and a node count into one 64-bit value, and hands out node
 * indexes and language ids from static counters.
 */
using System.Threading;

namespace Zenletia.Common.AST
{
    static class DispatchData
    {
        private static int nodeIndex;
        private static int languageId;
        private static int nonCompoundCount;

        /// <summary>
        /// dispatchData | --------    language id  --------     ---------   node index  --------  --------   AST count ----------------
        /// ___ Layout: | 0000000 0000 0000 0000 ___________  0000000 0000 0000 0000 ____________  000000 0000 0000__ 0000 0000 0000 |
        /// </summary>
        internal static ulong Encode(int languageId, int nodeIndex, int astNodeCount)
            => (ulong)(uint)languageId << 48 | (ulong)(uint)nodeIndex << 24 | (uint)astNodeCount;

        internal static ulong Encode(int nodeIndex) => Encode(0, nodeIndex, nonCompoundCount);

        /// <summary>
        /// Example: Encode(1, 3, 10) gives 0x0001_0000_0300_000A, and shifting and masking 24 bits
        /// recovers 1, 3 and 10.
        /// </summary>
        internal static void Decode(this ulong dispatchData, out int languageId, out int nodeIndex, out int astNodeCount)
        {
            languageId = (int)(dispatchData >> 48);
            nodeIndex = (int)((dispatchData >> 24) & 0x_00FF_FFFF);
            astNodeCount = (int)(dispatchData & 0x_00FF_FFFF);
        }
        internal static int GetNodeIndex()
        {
            // Increment returns the new value, so callers receive 0, 1, 2 and so on.
            return Interlocked.Increment(ref nodeIndex) - 1;
        }

        internal static int LastLangId => languageId;
        /// <summary>
        /// The first call returns 1, which keeps these ids apart from the 0 used when encoding
        /// non-compound nodes.
        /// </summary>
        internal static int GetLanguageId() => ++languageId;

        internal static void RegisterNonCompoundCount(int count)
            => Interlocked.Add(ref nonCompoundCount, count);
    }
}
