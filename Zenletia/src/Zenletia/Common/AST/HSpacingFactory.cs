/*
 * Builds HSpacing values step by step in two parallel buffers and interns the results in a shared
 * cache. Instance state is the indTbs and spaces buffers plus curr, the last slot in use. Each
 * slot holds indents or tabs (stored as TAB_BASE plus the count) followed by spaces, and AddTabs,
 * Indent and AddSpaces open a new slot only when the kind changes or spaces already end the slot.
 * Append, Adjust and Unindent edit the buffer, and Create turns it into an HSpacing, returning the
 * same cached instance for equal pair lists, so results can be compared by reference. The cache is
 * static, keyed by a hash of the pairs, chained through HSpacing.Next and guarded by a
 * reader/writer lock.
 */
using Miberia.Common.Text;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Zenletia.Common.AST
{
    public class HSpacingFactory
    {
        /// <summary>
        /// indTb values above this mark hold tabs, with the count being indTb - TAB_BASE; values at
        /// or below it are plain indent counts.
        /// </summary>
        internal const ushort TAB_BASE = unchecked((ushort)0x7FFF);

        /// <summary>
        /// Slots 0..curr are in use; entries past curr can hold stale values and are cleared when
        /// curr advances onto them.
        /// </summary>
        private ushort[] indTbs = new ushort[2];
        private ushort[] spaces = new ushort[2];
        private int curr = 0;

        public HSpacingFactory()
        { }

        /// <summary>
        /// Only slot 0 is cleared; the other slots are cleared when they are reached again.
        /// </summary>
        public void Reset()
        {
            this.curr = 0;
            this.indTbs[0] = this.spaces[0] = 0;
        }

        /// <summary>
        /// True only when the buffer is a single zero slot, as after Reset.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return this.curr == 0 && indTbs[0] == 0 && spaces[0] == 0;
            }
        }

        /// <summary>
        /// Loads an existing spacing into the buffer, growing both arrays to exactly its Count when
        /// needed; a Count of 0 resets instead.
        /// </summary>
        public void Set(HSpacing hspacing)
        {
            int len = hspacing.Count;
            if (len == 0)
                Reset();
            else
            {
                if (len > indTbs.Length)
                {
                    Array.Resize(ref indTbs, len);
                    Array.Resize(ref spaces, len);
                }
                Set(hspacing, len);
            }
        }

        private void Set(HSpacing hspacing, int count)
        {
            hspacing.Get(indTbs, spaces);
            // curr points at the last copied slot; Math.Max keeps it at 0 for a zero count.
            curr = Math.Max(0, count - 1);
        }

        /// <summary>
        /// When either side is Empty, the other argument itself is returned. Otherwise the
        /// factory's buffer is overwritten with value1, extended by value2 and interned.
        /// </summary>
        public static HSpacing Append(HSpacing value1, HSpacing value2, HSpacingFactory factory)
        {
            if (object.ReferenceEquals(value1, Empty))
                return value2;
            if (object.ReferenceEquals(value2, Empty))
                return value1;
            factory.Set(value1);
            factory.Append(value2);
            return factory.Create();
        }

        /// <summary>
        /// Pairs are replayed through AddTabs, Indent and AddSpaces, so they merge with the
        /// buffer's last slot where the kinds allow. Example: a buffer of (2 indents, 0 spaces)
        /// plus a pair of (1 indent, 3 spaces) gives one slot of (3 indents, 3 spaces), not two.
        /// </summary>
        public void Append(HSpacing hspacing)
        {
            if (IsEmpty)
                Set(hspacing);
            else
            {
                for (int i = 0, c = hspacing.Count; i < c; i++)
                {
                    ushort indTb, spaces1;
                    hspacing.Get(i, out indTb, out spaces1);
                    if (indTb > TAB_BASE)
                        AddTabs((ushort)(indTb - TAB_BASE));
                    else
                        Indent(indTb);
                    AddSpaces(spaces1);
                }
            }
        }

        public void Append(string value, EolFinder eolFinder = null)
        {
            var idx = 0;
            if (eolFinder != null)
            {
                // When an end of line is found, only text after it counts, and the builder
                // restarts from empty. An EOL that is not found leaves idx at 0.
                var eolIdx = eolFinder.SearchBackwards(value, out var eolLength);
                if (eolIdx >= 0)
                {
                    Reset();
                    idx = eolIdx + eolLength;
                }
            }

            for (var e = value.Length; idx < e; idx++)
            {
                var c = value[idx];
                // Every character other than a tab counts as one column of spaces.
                if (c != '\t')
                    AddSpaces(1);
                else
                    AddTabs(1);
            }
        }

        public static HSpacing Adjust(HSpacing value1, HSpacing value2, HSpacing margin, HSpacingFactory factory, int colsPerIndent, int colsPerTab)
        {
            return factory.Adjust(value1, value2, margin, colsPerIndent, colsPerTab);
        }

        /// <summary>
        /// Re-bases value2, measured relative to value1, onto margin: the part of value2 within
        /// value1's width is dropped and the rest is placed after margin. The same instance for
        /// value1 and value2 gives margin alone, and a margin that is value1 gives value2
        /// unchanged.
        /// </summary>
        private HSpacing Adjust(HSpacing value1, HSpacing value2, HSpacing margin, int colsPerIndent, int colsPerTab)
        {
            if (object.ReferenceEquals(value1, value2))
                return margin;
            if (object.ReferenceEquals(margin, value1))
                return value2;

            // value1's width is its end column from column 1, less one. After Subtract, usedCount
            // is the first pair of value2 left untouched, the remaining pair is what is left of
            // the last one touched, and a negative diff means value2 ends before that width.
            Subtract(value2, value1.GetColumn(1, colsPerIndent, colsPerTab) - 1, colsPerIndent, colsPerTab, out int usedCount, out ushort remainingIndTb, out ushort remainingSpaces, out int diff);
            // value2 is narrower than value1, so the shortfall is taken off margin instead.
            if (diff < 0)
                return AdjustBackwards(margin, diff, colsPerIndent, colsPerTab);
            Set(margin);
            Add(remainingIndTb, remainingSpaces);
            // The untouched pairs of value2 are copied as they are.
            for (int i = usedCount, c = value2.Count; i < c; i++)
            {
                value2.Get(i, out remainingIndTb, out remainingSpaces);
                Add(remainingIndTb, remainingSpaces);
            }
            return Create();
        }

        /// <summary>
        /// Walks spacingA from column 0 until spacingB columns are covered, taking indents and
        /// spaces exactly and tabs by tab stops. Indents become colsPerIndent spaces each, are
        /// consumed, and the rest are turned back into indents. Example: colsPerIndent 4, pair (2
        /// indents, 1 space), spacingB 5 gives 8 spaces, 5 consumed, leaving 0 indents and 1 + 3 =
        /// 4 spaces.
        /// </summary>
        private static void Subtract(HSpacing spacingA, int spacingB, int colsPerIndent, int colsPerTab, out int usedCount, out ushort remainingIndTb, out ushort remainingSpaces, out int diff)
        {
            int col = 0;
            int spacingBInTabs = spacingB / colsPerTab;
            int i = 0;
            ushort indTb = 0, spaces = 0;
            for (int c = spacingA.Count; i < c; i++)
            {
                if (col >= spacingB)
                    break;

                spacingA.Get(i, out indTb, out spaces);
                if (indTb > TAB_BASE)
                {
                    indTb -= TAB_BASE;
                    var crtCol = col / colsPerTab;
                    // Whole tabs are taken up to the last tab stop at or below spacingB.
                    var br = Math.Min((ushort)(spacingBInTabs - crtCol), indTb);
                    indTb -= br;
                    col = (crtCol + br) * colsPerTab;
                    var inc = spacingB - col;
                    // A target short of the next tab stop, with tabs left, counts as reached; one
                    // more tab is also consumed when the gap is at least half a tab. Example:
                    // colsPerTab 4, spacingB 6, 3 tabs from column 0: one tab reaches column 4,
                    // the gap of 2 is half a tab, so a second tab is consumed and one remains.
                    if (inc < colsPerTab && indTb > 0)
                    {
                        if (inc >= colsPerTab / 2.0)
                            indTb--;
                        col = spacingB;
                    }
                    // Remaining tabs keep their TAB_BASE offset; a count of zero stays 0, which
                    // reads as no indent.
                    if (indTb > 0)
                        indTb += TAB_BASE;
                }
                else if (indTb > 0)
                {
                    var maxSpaces = (ushort)(indTb * colsPerIndent);
                    AddSpaces(spacingB, ref col, ref maxSpaces);
                    indTb = (ushort)(maxSpaces / colsPerIndent);
                    spaces += (ushort)(maxSpaces % colsPerIndent);
                }

                AddSpaces(spacingB, ref col, ref spaces);
            }
            usedCount = i;
            remainingIndTb = indTb;
            remainingSpaces = spaces;
            diff = col - spacingB;
        }

        /// <summary>
        /// Moves col toward requestedCol by at most the given spaces, taking what it moves out of
        /// spaces.
        /// </summary>
        private static void AddSpaces(int requestedCol, ref int col, ref ushort spaces)
        {
            ushort br = Math.Min((ushort)(requestedCol - col), spaces);
            col += br;
            spaces -= br;
        }

        /// <summary>
        /// Builds margin shortened by -diff columns; a margin no wider than the shortfall yields
        /// Empty through the reset buffer.
        /// </summary>
        private HSpacing AdjustBackwards(HSpacing margin, int diff, int colsPerIndent, int colsPerTab)
        {
            Reset();
            diff = margin.GetColumn(1, colsPerIndent, colsPerTab) - 1 + diff;
            if (diff > 0)
            {
                Subtract(margin, diff, colsPerIndent, colsPerTab, out int lastIdx, out ushort lastIndTb, out ushort lastSpaces, out diff);
                // Subtract reports the slot after the last pair it touched, so this steps back to
                // that pair; the pairs before it are kept whole.
                lastIdx--;
                ushort indTb, spaces;
                for (int i = 0; i < lastIdx; i++)
                {
                    margin.Get(i, out indTb, out spaces);
                    Add(indTb, spaces);
                }
                margin.Get(lastIdx, out indTb, out spaces);
                // The kept part of the last pair is its original value less what Subtract left
                // over.
                indTb -= lastIndTb > TAB_BASE && indTb > lastIndTb ? (ushort)(lastIndTb - TAB_BASE) : lastIndTb;
                // More spaces are left over than the pair had, as when Subtract turned indents
                // into spaces, so the units are re-split. Example: colsPerIndent 4, with pair (2
                // indents, 0 spaces) cut to 5 columns, leaves 3 spaces; 2 * 4 - 3 = 5 gives 1
                // indent and 1 space.
                if (spaces < lastSpaces)
                {
                    int convert = colsPerIndent;
                    if (indTb >= TAB_BASE)
                    {
                        indTb -= TAB_BASE;
                        convert = colsPerTab;
                    }
                    spaces += (ushort)(indTb * convert - lastSpaces);
                    indTb = (ushort)(spaces / convert);
                    spaces = (ushort)(spaces % convert);
                }
                else
                    spaces -= lastSpaces;
                Add(indTb, spaces);
            }
            return Create();
        }

        /// <summary>
        /// Adds a stored pair, sending indTb to AddTabs or Indent according to its TAB_BASE offset.
        /// </summary>
        private void Add(ushort indTb, ushort spaces1)
        {
            if (indTb > TAB_BASE)
                AddTabs((ushort)(indTb - TAB_BASE));
            else
                Indent(indTb);
            AddSpaces(spaces1);
        }

        /// <summary>
        /// Spaces always go to the current slot, after its indents or tabs.
        /// </summary>
        public void AddSpaces(ushort count)
        {
            spaces[curr] += count;
        }

        /// <summary>
        /// A count of 0 returns early so that no slot holds TAB_BASE itself, which the &gt;
        /// TAB_BASE test would read as indents.
        /// </summary>
        public void AddTabs(ushort count)
        {
            if (count == 0)
                return;
            var indTb = indTbs[curr];
            // Tabs join the current slot only if it has no spaces yet and holds tabs or nothing;
            // otherwise the next slot is started, and both arrays grow by two when full.
            if (NewSlotRequired(indTb, spaces[curr], true))
            {
                curr++;
                if (curr == spaces.Length)
                {
                    Array.Resize(ref spaces, curr + 2);
                    Array.Resize(ref indTbs, curr + 2);
                }
                else
                    spaces[curr] = 0;
                indTbs[curr] = (ushort)(TAB_BASE + count);
            }
            else
            {
                // An empty slot takes the TAB_BASE offset; a slot already holding tabs just adds
                // to the count.
                if (indTb == 0)
                    indTbs[curr] = (ushort)(TAB_BASE + count);
                else
                    indTbs[curr] += count;
            }
        }

        public void Indent(ushort count)
        {
            // Follows the same slot rule as AddTabs, applied to indents; a zero count never opens
            // a slot.
            if (count > 0 && NewSlotRequired(indTbs[curr], spaces[curr], false))
            {
                curr++;
                if (curr == spaces.Length)
                {
                    Array.Resize(ref spaces, curr + 2);
                    Array.Resize(ref indTbs, curr + 2);
                }
                else
                {
                    spaces[curr] = 0;
                    indTbs[curr] = 0;
                }
            }
            indTbs[curr] += count;
        }

        /// <summary>
        /// Removes count indent units from the end of the buffer, walking back over slots. Trailing
        /// spaces go first, in whole groups of colsPerIndent; then each indent or tab in the slot
        /// counts as one unit. Example: colsPerIndent 4, one slot of (2 indents, 8 spaces), count
        /// 3: the 8 spaces cover 2 units, then one indent goes, leaving (1 indent, 0 spaces).
        /// </summary>
        internal void Unindent(ushort count, byte colsPerIndent)
        {
            for (; ; )
            {
                ref var s = ref this.spaces[this.curr];
                if (s > 0)
                {
                    var inTab = (ushort)(s / colsPerIndent);
                    if (count <= inTab)
                    {
                        s -= (ushort)(count * colsPerIndent);
                        // A slot emptied here leaves curr on the previous slot, unless it is slot
                        // 0.
                        if (s == 0 && indTbs[this.curr] == 0 && this.curr > 0)
                            this.curr--;
                        break; // it updates, return or starts new line
                    }
                    // discard it
                    s -= (ushort)(inTab * colsPerIndent);
                    // Spaces short of a whole indent remain, so the rest of count is not applied.
                    // Example: 6 spaces with colsPerIndent 4 lose 4 and stop at 2.
                    if (s > 0) // partially done
                        break;
                    count -= inTab;
                }

                ref var t = ref this.indTbs[this.curr];
                // A slot with no indent or tab left steps back to the previous slot, or ends the
                // walk at slot 0.
                if (t == 0)
                {
                    if (this.curr == 0)
                        return; // discard it
                    this.curr--;
                    continue;
                }

                // update tabs
                var isTab = t > TAB_BASE;
                // The TAB_BASE offset is removed to count the tabs and put back if any remain.
                if (isTab)
                    t -= TAB_BASE;
                if (t >= count)
                {
                    t -= count;
                    if (isTab && t > 0)
                        t += TAB_BASE;
                    break; // updated, return or starts new line.
                }

                // discard it
                count -= t;
                t = 0; // indentation with zero tabs still indents
                if (this.curr == 0)
                    return;
                this.curr--; // start new in previous entry
            }
        }

        /// <summary>
        /// A new slot is needed when the current one already ends in spaces or holds the other
        /// kind: indents when adding tabs, or tabs when adding indents. An empty slot can take
        /// either kind.
        /// </summary>
        private static bool NewSlotRequired(ushort indTb, ushort spaces, bool isTab)
        {
            return spaces != 0 || indTb != 0 && isTab == (indTb <= TAB_BASE);
        }

        /// <summary>
        /// Interns slots 0..curr; the buffer is left as it is and can keep growing.
        /// </summary>
        public HSpacing Create()
        {
            return Create(this.curr + 1, this.indTbs, this.spaces);
        }

        internal static HSpacing Create(int len, ushort[] indTbs, ushort[] spaces)
        {
            // Zero-indent single slots of 0 or 1 space map to the Empty and Single singletons and
            // never enter the cache.
            if (len == 0)
                return Empty;
            if (len == 1 && indTbs[0] == 0)
                switch (spaces[0])
                {
                    case 0: return Empty;
                    case 1: return Single;
                    default: break;
                }

            var key = ComputeKey(indTbs, spaces, len);

            HSpacing spacing;
            HSpacing last = null;

            // The read-locked lookup either finds an equal instance or leaves last at the tail of
            // the key's chain.
            lck.EnterReadLock();
            try
            {
                if (cache.TryGetValue(key, out spacing))
                {
                    if (FindSpacing(len, indTbs, spaces, ref spacing, ref last))
                        return spacing;
                }
            }
            finally
            {
                lck.ExitReadLock();
            }

            // The read lock is released before the write lock is taken, so another thread may have
            // added the same spacing in between. Without a chain the key is looked up again; with
            // one, only instances linked after last are checked, because chains grow only at their
            // end.
            lck.EnterWriteLock();
            try
            {
                if (last == null)
                {
                    if (cache.TryGetValue(key, out spacing))
                    {
                        if (FindSpacing(len, indTbs, spaces, ref spacing, ref last))
                            return spacing;
                    }
                }
                else
                {
                    spacing = last.Next;
                    if (spacing != null && FindSpacing(len, indTbs, spaces, ref spacing, ref last))
                        return spacing;
                }

                // The pairs are copied into the new instance, so the factory's buffers can be
                // reused afterwards.
                switch (len)
                {
                    case 1:
                        spacing = new HSpacing1(indTbs[0], spaces[0]);
                        break;
                    case 2:
                        spacing = new HSpacing2(indTbs[0], spaces[0], indTbs[1], spaces[1]);
                        break;
                    case 3:
                        spacing = new HSpacing3(indTbs[0], spaces[0], indTbs[1], spaces[1], indTbs[2], spaces[2]);
                        break;
                    case 4:
                        spacing = new HSpacing4(indTbs[0], spaces[0], indTbs[1], spaces[1], indTbs[2], spaces[2], indTbs[3], spaces[3]);
                        break;
                    default:
                        spacing = new HSpacing5(len, indTbs, spaces);
                        break;
                }

                // A new key starts a chain in the dictionary; a key already present gets the
                // instance appended to its chain.
                if (last == null)
                    cache.Add(key, spacing);
                else
                    last.Next = spacing;
                return spacing;
            }
            finally { lck.ExitWriteLock(); }
        }

        /// <summary>
        /// On success, spacing is the match; otherwise it ends as null, and last holds the final
        /// instance checked, if any.
        /// </summary>
        private static bool FindSpacing(int len, ushort[] indTbs, ushort[] spaces, ref HSpacing spacing, ref HSpacing last)
        {
            while (spacing != null && !spacing.Equals(len, indTbs, spaces))
            {
                last = spacing;
                spacing = spacing.Next;
            }
            return spacing != null;
        }

        /// <summary>
        /// Folds each pair, as (spaces &lt;&lt; 16) + indTb, into a running hash multiplied by 31.
        /// Example: a single pair of 2 indents and 3 spaces gives 3 * 65536 + 2 = 196610.
        /// </summary>
        private static uint ComputeKey(ushort[] indTbs, ushort[] spaces, int len)
        {
            uint hc = 0;
            for (int i = 0; i < len; i++)
                hc = hc * 31 + (((uint)spaces[i]) << sizeof(ushort) * 8) + indTbs[i];
            return hc;
        }


        /// <summary>
        /// Shared instances that Create returns for zero-indent spacings of zero or one space.
        /// </summary>
        public static readonly HSpacing Empty = EmptyHSpacing.Singleton;
        public static readonly HSpacing Single = SingleHSpacing.Singleton;
        /// <summary>
        /// Shared by all factories and read or changed only while holding lck.
        /// </summary>
        private static readonly Dictionary<uint, HSpacing> cache = new();
        private static readonly ReaderWriterLockSlim lck = new();
    }
}
