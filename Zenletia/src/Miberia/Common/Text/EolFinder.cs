/*
 * Finds line breaks in strings, char arrays or raw char pointers, forward or backward, and reports
 * the index and width of each break. EolFinder turns a list of break chars plus two pairing flags
 * into a char set, adding CR or LF when a pair needs it. IndexOfAny.Create then picks a class
 * holding one to nine chars. Each search asks IndexOfAny for the next raw hit, and GetMatchIndex
 * or GetMatchIndexBackwards decides whether it is a one-char break, part of a two-char pair, or a
 * lone pairing char to step past. No state changes after construction.
 */
namespace Miberia.Common.Text
{
    /// <summary>
    /// An instance holds the searcher and four flags, all fixed by the constructor. A lone CR or LF
    /// counts as a break only when the matching flag, matchCr or matchLf, is set.
    /// </summary>
    public class EolFinder
    {
        /// <summary>
        /// Holds the caller's chars plus any CR or LF added for pairing. Calling it directly
        /// returns raw hits, including lone pairing chars that this class's Search methods would
        /// skip.
        /// </summary>
        public readonly IndexOfAny Searcher;
        private readonly bool matchCrLf, matchLfCr;
        /// <summary>
        /// True when the caller's list contains '\r' or '\n'. When false but the char sits in
        /// Searcher only for pairing, a lone hit of it is skipped, not reported.
        /// </summary>
        private readonly bool matchCr, matchLf;

        public EolFinder(bool matchCrLf, bool matchLfCr, params char[] chars)
        {
            this.matchCrLf = matchCrLf;
            this.matchLfCr = matchLfCr;
            // resize starts with one extra slot reserved for each enabled pair. The loop gives a
            // slot back when that pair's first char is already in the list. Example: chars {'\r'},
            // matchCrLf true, matchLfCr false gives resize 2, the CR lowers it to 1, and no growth
            // happens.
            int copy_len = chars.Length, resize = copy_len + (matchCrLf ? 1 : 0) + (matchLfCr ? 1 : 0);

            for (int i = 0; i < copy_len; i++)
                if (chars[i] == '\r')
                {
                    if (matchCrLf)
                    {
                        // Only the first '\r' lowers resize, so a list holding '\r' twice reserves
                        // no slot and never drops below its own length. The '\n' branch below
                        // works the same way for matchLfCr.
                        if (!matchCr)
                        {
                            matchCr = true;
                            resize--;
                        }
                    }
                    else matchCr = true;
                }
                else if (chars[i] == '\n')
                {
                    if (matchLfCr)
                    {
                        if (!matchLf)
                        {
                            matchLf = true;
                            resize--;
                        }
                    }
                    else matchLf = true;
                }

            // Growth is needed only when a pair's first char is missing. Array.Resize allocates a
            // new array, so the caller's params array is left as it was. The overlapping
            // Array.Copy then moves the caller's chars to the end, leaving room at the front for
            // the added chars.
            if (resize > copy_len)
            {
                System.Array.Resize(ref chars, resize);
                System.Array.Copy(chars, 0, chars, resize - copy_len, copy_len);
                // CR goes first and LF after it, filling exactly the reserved slots. Example:
                // chars {';'} with both flags set gives resize 3 and the list {'\r', '\n', ';'}.
                int index = 0;
                if (matchCrLf && !matchCr) chars[index++] = '\r';
                if (matchLfCr && !matchLf) chars[index] = '\n';
            }
            // Create throws ArgumentException when the final list is empty or longer than nine. At
            // most nine chars may be searched in all, counting any added CR and LF.
            Searcher = IndexOfAny.Create(chars);
        }

        /// <summary>
        /// Pins the string so GetMatchIndex can look one char past a hit. end is the last index, so
        /// a CR on the final char cannot pair.
        /// </summary>
        public unsafe int Search(string target, out int width)
        {
            fixed (char* p_target = target)
                return GetMatchIndex(p_target, Searcher.Search(target), target.Length - 1, out width);
        }

        /// <summary>
        /// end stays at the last index of the whole target, so a CR just before the end can still
        /// pair with the LF after it.
        /// </summary>
        public unsafe int Search(string target, int start, out int width)
        {
            fixed (char* p_target = target)
                return GetMatchIndex(p_target, Searcher.Search(target, start), target.Length - 1, out width);
        }

        /// <summary>
        /// end is start + count - 1, the last index in range. A pair whose second char lies past
        /// the range counts as a lone char. Example: start 2 and count 4 give end 5.
        /// </summary>
        public unsafe int Search(string target, int start, int count, out int width)
        {
            fixed (char* p_target = target)
                return GetMatchIndex(p_target, Searcher.Search(target, start, count), count + start - 1, out width);
        }

        public unsafe int Search(char[] target, out int width)
        {
            fixed (char* p_target = target)
                return GetMatchIndex(p_target, Searcher.Search(target), target.Length - 1, out width);
        }

        public unsafe int Search(char[] target, int start, out int width)
        {
            fixed (char* p_target = target)
                return GetMatchIndex(p_target, Searcher.Search(target, start), target.Length - 1, out width);
        }

        /// <summary>
        /// Indices here are relative to target, because IndexOfAny's pointer overload starts
        /// counting at 0.
        /// </summary>
        public unsafe int Search(char* target, int count, out int width)
            => GetMatchIndex(target, Searcher.Search(target, count), count - 1, out width);

        public unsafe int Search(char[] target, int start, int count, out int width)
        {
            fixed (char* p_target = target)
                return GetMatchIndex(p_target, Searcher.Search(target, start, count), count + start - 1, out width);
        }

        /// <summary>
        /// Scans from the last char down. 0 is the lowest index at which a pair's first char may be
        /// found.
        /// </summary>
        public unsafe int SearchBackwards(string target, out int width)
        {
            fixed (char* p_target = target)
                return GetMatchIndexBackwards(p_target, Searcher.SearchBackwards(target, target.Length - 1, target.Length), 0, out width);
        }

        public unsafe int SearchBackwards(string target, int start, out int width)
        {
            fixed (char* p_target = target)
                return GetMatchIndexBackwards(p_target, Searcher.SearchBackwards(target, start, start + 1), 0, out width);
        }

        /// <summary>
        /// start - count + 1 is the lowest index at which GetMatchIndexBackwards may look one char
        /// back for a pair partner.
        /// </summary>
        public unsafe int SearchBackwards(string target, int start, int count, out int width)
        {
            fixed (char* p_target = target)
                return GetMatchIndexBackwards(p_target, Searcher.SearchBackwards(target, start, count), start - count + 1, out width);
        }

        public unsafe int SearchBackwards(char[] target, out int width)
        {
            fixed (char* p_target = target)
                return GetMatchIndexBackwards(p_target, Searcher.SearchBackwards(target, target.Length - 1, target.Length), 0, out width);
        }

        public unsafe int SearchBackwards(char[] target, int start, out int width)
        {
            fixed (char* p_target = target)
                return GetMatchIndexBackwards(p_target, Searcher.SearchBackwards(target, start, start + 1), 0, out width);
        }

        public unsafe int SearchBackwards(char[] target, int start, int count, out int width)
        {
            fixed (char* p_target = target)
                return GetMatchIndexBackwards(p_target, Searcher.SearchBackwards(target, start, count), start - count + 1, out width);
        }

        /// <summary>
        /// Turns a raw hit into a line break. A CR or LF followed by its pair partner inside the
        /// range has width 2. A lone CR or LF that is searched only for pairing is skipped, and the
        /// search goes on after it. Other chars always have width 1.
        /// </summary>
        private unsafe int GetMatchIndex(char* target, int idx, int end, out int width)
        {
        // Written as a loop with labels: each skipped hit jumps to Next, which finds the following
        // hit and returns to Match.
        Match:
            if (idx < 0) return width = -1;
            width = 1;
            if (target[idx] == '\r')
            {
                // end - idx >= 1 keeps the look-ahead inside the range. Example: "a\r\nb" with end
                // 3 and a hit at 1 returns 1 with width 2.
                if (matchCrLf && end - idx >= 1 && target[idx + 1] == '\n')
                    width = 2;
                else if (!matchCr) goto Next;
            }
            else if (target[idx] == '\n')
            {
                if (matchLfCr && end - idx >= 1 && target[idx + 1] == '\r')
                    width = 2;
                else if (!matchLf) goto Next;
            }

            return idx;
        Next:
            var next = Searcher.Search(target + idx + 1, end - idx);
            idx = next < 0 ? next : idx + 1 + next;
            goto Match;
        }

        /// <summary>
        /// Scanning backwards lands on the second char of a pair. When the char before it is the
        /// partner and lies at or after start, the result moves back by one so it points at the
        /// first char of the pair. A lone CR or LF that is searched only for pairing is skipped, and
        /// the search goes on before it.
        /// </summary>
        private unsafe int GetMatchIndexBackwards(char* target, int idx, int start, out int width)
        {
        Match:
            if (idx < 0) return width = -1;

            width = 1;
            if (target[idx] == '\r')
            {
                // idx - 1 >= start keeps the look-back inside the range. Example: with CR in the
                // set, "a\n\rb" hits the CR at 2, finds the LF at 1 and returns 1 with width 2.
                if (matchLfCr && idx - 1 >= start && target[idx - 1] == '\n')
                {
                    idx--;
                    width = 2;
                }
                else if (!matchCr) goto Next;
            }
            else if (target[idx] == '\n')
            {
                if (matchCrLf && idx - 1 >= start && target[idx - 1] == '\r')
                {
                    idx--;
                    width = 2;
                }
                else if (!matchLf) goto Next;
            }
            return idx;
        Next:
            idx = Searcher.SearchBackwards(target + idx - 1, idx - 1);
            goto Match;
        }
    }

    /// <summary>
    /// Base for fixed-size char sets. Each subclass stores its chars in readonly fields and tests
    /// every one in an unrolled comparison. Add returns a new, larger instance and leaves the
    /// receiver unchanged. The public overloads check ranges, pin the target and call the two
    /// abstract pointer scans.
    /// </summary>
    public abstract class IndexOfAny
    {
        private sealed class AnyOf1 : IndexOfAny
        {
            private readonly char ch0;

            internal AnyOf1(char ch0) => this.ch0 = ch0;

            /// <summary>
            /// The receiver keeps its single char, so callers must use the returned instance.
            /// </summary>
            public override IndexOfAny Add(char ch) => new AnyOf2(this.ch0, ch);

            public override IndexOfAny Add(char ch1, char ch2) => new AnyOf3(this.ch0, ch1, ch2);

            public override IndexOfAny Add(char ch1, char ch2, char ch3) => new AnyOf4(this.ch0, ch1, ch2, ch3);

            /// <summary>
            /// ptr points at index i and both advance together, so the returned value is an index
            /// in the caller's terms. count is an exclusive end index.
            /// </summary>
            private protected override unsafe int Search(char* ptr, int i, int count)
            {
                for (; i < count; ++i, ptr++) if (*ptr == ch0) return i;
                return -1;
            }

            /// <summary>
            /// ptr points at the char whose index is count. The loop reads it, then steps both
            /// down, so it checks count + 1 chars and returns the highest matching index, or -1.
            /// </summary>
            internal override unsafe int SearchBackwards(char* ptr, int count)
            {
                while (count >= 0)
                {
                    if (*ptr == ch0) return count;
                    ptr--;
                    count--;
                }
                return -1;
            }
        }

        /// <summary>
        /// Same scans as AnyOf1 over two chars. Which char matches does not matter; the first
        /// matching index in scan order is returned.
        /// </summary>
        private sealed class AnyOf2 : IndexOfAny
        {
            private readonly char ch0, ch1;

            internal AnyOf2(char ch0, char ch1)
            {
                this.ch0 = ch0;
                this.ch1 = ch1;
            }

            public override IndexOfAny Add(char ch) => new AnyOf3(this.ch0, this.ch1, ch);

            public override IndexOfAny Add(char ch1, char ch2) => new AnyOf4(this.ch0, this.ch1, ch1, ch2);

            public override IndexOfAny Add(char ch1, char ch2, char ch3) => new AnyOf5(this.ch0, this.ch1, ch1, ch2, ch3);

            private protected override unsafe int Search(char* ptr, int i, int count)
            {
                for (; i < count; ++i, ptr++) { char c = *ptr; if (c == ch0 || c == ch1) return i; }
                return -1;
            }

            internal override unsafe int SearchBackwards(char* ptr, int count)
            {
                while (count >= 0)
                {
                    char c = *ptr;
                    if (c == ch0 || c == ch1) return count;
                    ptr--;
                    count--;
                }
                return -1;
            }
        }

        private sealed class AnyOf3 : IndexOfAny
        {
            private readonly char ch0, ch1, ch2;

            internal AnyOf3(char ch0, char ch1, char ch2)
            {
                this.ch0 = ch0;
                this.ch1 = ch1;
                this.ch2 = ch2;
            }

            public override IndexOfAny Add(char ch) => new AnyOf4(this.ch0, this.ch1, this.ch2, ch);

            public override IndexOfAny Add(char ch1, char ch2) => new AnyOf5(this.ch0, this.ch1, this.ch2, ch1, ch2);

            public override IndexOfAny Add(char ch1, char ch2, char ch3) => new AnyOf6(this.ch0, this.ch1, this.ch2, ch1, ch2, ch3);

            private protected override unsafe int Search(char* ptr, int i, int count)
            {
                for (; i < count; ++i, ptr++) { char c = *ptr; if (c == ch0 || c == ch1 || c == ch2) return i; }
                return -1;
            }

            internal override unsafe int SearchBackwards(char* ptr, int count)
            {
                while (count >= 0)
                {
                    char c = *ptr;
                    if (c == ch0 || c == ch1 || c == ch2) return count;
                    ptr--;
                    count--;
                }
                return -1;
            }
        }

        private sealed class AnyOf4 : IndexOfAny
        {
            private readonly char ch0, ch1, ch2, ch3;

            internal AnyOf4(char ch0, char ch1, char ch2, char ch3)
            {
                this.ch0 = ch0;
                this.ch1 = ch1;
                this.ch2 = ch2;
                this.ch3 = ch3;
            }

            public override IndexOfAny Add(char ch) => new AnyOf5(this.ch0, this.ch1, this.ch2, this.ch3, ch);

            public override IndexOfAny Add(char ch1, char ch2) => new AnyOf6(this.ch0, this.ch1, this.ch2, this.ch3, ch1, ch2);

            public override IndexOfAny Add(char ch1, char ch2, char ch3) => new AnyOf7(this.ch0, this.ch1, this.ch2, this.ch3, ch1, ch2, ch3);

            private protected override unsafe int Search(char* ptr, int i, int count)
            {
                for (; i < count; ++i, ptr++) { char c = *ptr; if (c == ch0 || c == ch1 || c == ch2 || c == ch3) return i; }
                return -1;
            }

            internal override unsafe int SearchBackwards(char* ptr, int count)
            {
                while (count >= 0)
                {
                    char c = *ptr;
                    if (c == ch0 || c == ch1 || c == ch2 || c == ch3) return count;
                    ptr--;
                    count--;
                }
                return -1;
            }
        }

        private sealed class AnyOf5 : IndexOfAny
        {
            private readonly char ch0, ch1, ch2, ch3, ch4;

            internal AnyOf5(char ch0, char ch1, char ch2, char ch3, char ch4)
            {
                this.ch0 = ch0;
                this.ch1 = ch1;
                this.ch2 = ch2;
                this.ch3 = ch3;
                this.ch4 = ch4;
            }

            public override IndexOfAny Add(char ch) => new AnyOf6(ch0, ch1, ch2, ch3, ch4, ch);

            public override IndexOfAny Add(char ch1, char ch2) => new AnyOf7(this.ch0, this.ch1, this.ch2, this.ch3, this.ch4, ch1, ch2);

            public override IndexOfAny Add(char ch1, char ch2, char ch3) => new AnyOf8(this.ch0, this.ch1, this.ch2, this.ch3, this.ch4, ch1, ch2, ch3);

            private protected override unsafe int Search(char* ptr, int i, int count)
            {
                for (; i < count; ++i, ptr++) { char c = *ptr; if (c == ch0 || c == ch1 || c == ch2 || c == ch3 || c == ch4) return i; }
                return -1;
            }

            internal override unsafe int SearchBackwards(char* ptr, int count)
            {
                while (count >= 0)
                {
                    char c = *ptr;
                    if (c == ch0 || c == ch1 || c == ch2 || c == ch3 || c == ch4) return count;
                    ptr--;
                    count--;
                }
                return -1;
            }
        }

        private sealed class AnyOf6 : IndexOfAny
        {
            private readonly char ch0, ch1, ch2, ch3, ch4, ch5;

            internal AnyOf6(char ch0, char ch1, char ch2, char ch3, char ch4, char ch5)
            {
                this.ch0 = ch0;
                this.ch1 = ch1;
                this.ch2 = ch2;
                this.ch3 = ch3;
                this.ch4 = ch4;
                this.ch5 = ch5;
            }

            public override IndexOfAny Add(char ch) => new AnyOf7(this.ch0, this.ch1, this.ch2, this.ch3, this.ch4, this.ch5, ch);

            public override IndexOfAny Add(char ch1, char ch2) => new AnyOf8(this.ch0, this.ch1, this.ch2, this.ch3, this.ch4, this.ch5, ch1, ch2);

            public override IndexOfAny Add(char ch1, char ch2, char ch3) => new AnyOf9(this.ch0, this.ch1, this.ch2, this.ch3, this.ch4, this.ch5, ch1, ch2, ch3);

            private protected override unsafe int Search(char* ptr, int i, int count)
            {
                for (; i < count; ++i, ptr++) { char c = *ptr; if (c == ch0 || c == ch1 || c == ch2 || c == ch3 || c == ch4 || c == ch5) return i; }
                return -1;
            }

            internal override unsafe int SearchBackwards(char* ptr, int count)
            {
                while (count >= 0)
                {
                    char c = *ptr;
                    if (c == ch0 || c == ch1 || c == ch2 || c == ch3 || c == ch4 || c == ch5) return count;
                    ptr--;
                    count--;
                }
                return -1;
            }
        }

        private sealed class AnyOf7 : IndexOfAny
        {
            private readonly char ch0, ch1, ch2, ch3, ch4, ch5, ch6;

            internal AnyOf7(char ch0, char ch1, char ch2, char ch3, char ch4, char ch5, char ch6)
            {
                this.ch0 = ch0;
                this.ch1 = ch1;
                this.ch2 = ch2;
                this.ch3 = ch3;
                this.ch4 = ch4;
                this.ch5 = ch5;
                this.ch6 = ch6;
            }

            public override IndexOfAny Add(char ch) => new AnyOf8(this.ch0, this.ch1, this.ch2, this.ch3, this.ch4, this.ch5, this.ch6, ch);

            public override IndexOfAny Add(char ch1, char ch2) => new AnyOf9(this.ch0, this.ch1, this.ch2, this.ch3, this.ch4, this.ch5, this.ch6, ch1, ch2);

            /// <summary>
            /// Seven plus three chars would pass the nine-char limit, so this throws
            /// NotSupportedException. AnyOf8 and AnyOf9 throw the same way for any Add that would
            /// pass nine.
            /// </summary>
            public override IndexOfAny Add(char ch1, char ch2, char ch3) => throw new System.NotSupportedException();

            private protected override unsafe int Search(char* ptr, int i, int count)
            {
                for (; i < count; ++i, ptr++) { char c = *ptr; if (c == ch0 || c == ch1 || c == ch2 || c == ch3 || c == ch4 || c == ch5 || c == ch6) return i; }
                return -1;
            }

            internal override unsafe int SearchBackwards(char* ptr, int count)
            {
                while (count >= 0)
                {
                    char c = *ptr;
                    if (c == ch0 || c == ch1 || c == ch2 || c == ch3 || c == ch4 || c == ch5 || c == ch6) return count;
                    ptr--;
                    count--;
                }
                return -1;
            }
        }

        private sealed class AnyOf8 : IndexOfAny
        {
            private readonly char ch0, ch1, ch2, ch3, ch4, ch5, ch6, ch7;

            internal AnyOf8(char ch0, char ch1, char ch2, char ch3, char ch4, char ch5, char ch6, char ch7)
            {
                this.ch0 = ch0;
                this.ch1 = ch1;
                this.ch2 = ch2;
                this.ch3 = ch3;
                this.ch4 = ch4;
                this.ch5 = ch5;
                this.ch6 = ch6;
                this.ch7 = ch7;
            }

            public override IndexOfAny Add(char ch) => new AnyOf9(this.ch0, this.ch1, this.ch2, this.ch3, this.ch4, this.ch5, this.ch6, this.ch7, ch);

            public override IndexOfAny Add(char ch1, char ch2) => throw new System.NotSupportedException();

            public override IndexOfAny Add(char ch1, char ch2, char ch3) => throw new System.NotSupportedException();

            private protected override unsafe int Search(char* ptr, int i, int count)
            {
                for (; i < count; ++i, ptr++) { char c = *ptr; if (c == ch0 || c == ch1 || c == ch2 || c == ch3 || c == ch4 || c == ch5 || c == ch6 || c == ch7) return i; }
                return -1;
            }

            internal override unsafe int SearchBackwards(char* ptr, int count)
            {
                while (count >= 0)
                {
                    char c = *ptr;
                    if (c == ch0 || c == ch1 || c == ch2 || c == ch3 || c == ch4 || c == ch5 || c == ch6 || c == ch7) return count;
                    ptr--;
                    count--;
                }
                return -1;
            }
        }

        private sealed class AnyOf9 : IndexOfAny
        {
            private readonly char ch0, ch1, ch2, ch3, ch4, ch5, ch6, ch7, ch8;

            internal AnyOf9(char ch0, char ch1, char ch2, char ch3, char ch4, char ch5, char ch6, char ch7, char ch8)
            {
                this.ch0 = ch0;
                this.ch1 = ch1;
                this.ch2 = ch2;
                this.ch3 = ch3;
                this.ch4 = ch4;
                this.ch5 = ch5;
                this.ch6 = ch6;
                this.ch7 = ch7;
                this.ch8 = ch8;
            }

            public override IndexOfAny Add(char ch) => throw new System.NotSupportedException();

            public override IndexOfAny Add(char ch1, char ch2) => throw new System.NotSupportedException();

            public override IndexOfAny Add(char ch1, char ch2, char ch3) => throw new System.NotSupportedException();

            private protected override unsafe int Search(char* ptr, int i, int count)
            {
                for (; i < count; ++i, ptr++) { char c = *ptr; if (c == ch0 || c == ch1 || c == ch2 || c == ch3 || c == ch4 || c == ch5 || c == ch6 || c == ch7 || c == ch8) return i; }
                return -1;
            }

            internal override unsafe int SearchBackwards(char* ptr, int count)
            {
                while (count >= 0)
                {
                    char c = *ptr;
                    if (c == ch0 || c == ch1 || c == ch2 || c == ch3 || c == ch4 || c == ch5 || c == ch6 || c == ch7 || c == ch8) return count;
                    ptr--;
                    count--;
                }
                return -1;
            }
        }

        /// <summary>
        /// i is the index of the char ptarget points at, and count is the exclusive end index.
        /// Every public caller passes a pointer and an index for the same position.
        /// </summary>
        private protected abstract unsafe int Search(char* ptarget, int i, int count);
        /// <summary>
        /// ptarget points at the char whose index is count, and the scan goes down to index 0.
        /// </summary>
        internal abstract unsafe int SearchBackwards(char* ptarget, int count);

        public abstract IndexOfAny Add(char ch);

        public abstract IndexOfAny Add(char ch1, char ch2);

        public abstract IndexOfAny Add(char ch1, char ch2, char ch3);

        public int Search(string target) => Search(target, 0, target.Length);

        public int Search(string target, int start) => Search(target, start, target.Length - start);

        /// <summary>
        /// count becomes the exclusive end index start + count before the bound check. The returned
        /// index counts from the start of the string. Example: start 3 and count 4 scan indices 3
        /// to 6 and check 7 against the length.
        /// </summary>
        public unsafe int Search(string target, int start, int count)
        {
            count += start;
            if (count > target.Length) throw new System.IndexOutOfRangeException();

            fixed (char* ptarget = target)
                return Search(ptarget + start, start, count);
        }

        public int Search(char[] target) => Search(target, 0, target.Length);

        public int Search(char[] target, int start) => Search(target, start, target.Length - start);

        public unsafe int Search(char[] target, int start, int count)
        {
            count += start;
            if (count > target.Length) throw new System.IndexOutOfRangeException();

            fixed (char* ptarget = target)
                return Search(ptarget + start, start, count);
        }

        /// <summary>
        /// The span's own length serves as count, so no bound check is needed here.
        /// </summary>
        public unsafe int Search(System.Span<char> target)
        {
            fixed (char* pTarget = &target.GetPinnableReference())
                return Search(pTarget, 0, target.Length);
        }
        public unsafe int Search(System.ReadOnlySpan<char> target)
        {
            fixed (char* pTarget = &target.GetPinnableReference())
                return Search(pTarget, 0, target.Length);
        }
        /// <summary>
        /// Starts at index 0, so the result is an offset from target.
        /// </summary>
        public unsafe int Search(char* target, int count) => Search(target, 0, count);
        /// <summary>
        /// Starts at the last index. An empty string gives start -1, which the range check rejects
        /// with IndexOutOfRangeException.
        /// </summary>
        public int SearchBackwards(string target) => SearchBackwards(target, target.Length - 1, target.Length);

        /// <summary>
        /// Passes count as start + 1, the chars from start down to index 0. The range check below
        /// only requires that start - count + 1 is not negative.
        /// </summary>
        public int SearchBackwards(string target, int start) => SearchBackwards(target, start, start + 1);

        /// <summary>
        /// count enters only the range check. The scan itself runs from start down to index 0, so a
        /// hit below start - count + 1 can still be returned.
        /// </summary>
        public unsafe int SearchBackwards(string target, int start, int count)
        {
            if (start < 0 || start - count + 1 < 0) throw new System.IndexOutOfRangeException();

            fixed (char* ptarget = target)
                return SearchBackwards(ptarget + start, start);
        }

        public int SearchBackwards(char[] target) => SearchBackwards(target, target.Length - 1, target.Length);

        public int SearchBackwards(char[] target, int start) => SearchBackwards(target, start, start + 1);

        public unsafe int SearchBackwards(char[] target, int start, int count)
        {
            if (start < 0 || start - count + 1 < 0) throw new System.IndexOutOfRangeException();

            fixed (char* ptarget = target)
                return SearchBackwards(ptarget + start, start);
        }

        /// <summary>
        /// An empty span gives start -1, so the pointer scan reads nothing and returns -1.
        /// </summary>
        public unsafe int SearchBackwards(System.Span<char> target)
        {
            int start = target.Length - 1;
            fixed (char* pTarget = &target.GetPinnableReference())
                return SearchBackwards(pTarget + start, start);
        }

        public unsafe int SearchBackwards(System.ReadOnlySpan<char> target)
        {
            int start = target.Length - 1;
            fixed (char* pTarget = &target.GetPinnableReference())
                return SearchBackwards(pTarget + start, start);
        }
        /// <summary>
        /// Picks the class by exact length. Chars keep their order, and duplicates are stored as
        /// given. An empty array or one with more than nine chars throws ArgumentException.
        /// </summary>
        public static IndexOfAny Create(params char[] chars)
        {
            return chars.Length switch
            {
                1 => new AnyOf1(chars[0]),
                2 => new AnyOf2(chars[0], chars[1]),
                3 => new AnyOf3(chars[0], chars[1], chars[2]),
                4 => new AnyOf4(chars[0], chars[1], chars[2], chars[3]),
                5 => new AnyOf5(chars[0], chars[1], chars[2], chars[3], chars[4]),
                6 => new AnyOf6(chars[0], chars[1], chars[2], chars[3], chars[4], chars[5]),
                7 => new AnyOf7(chars[0], chars[1], chars[2], chars[3], chars[4], chars[5], chars[6]),
                8 => new AnyOf8(chars[0], chars[1], chars[2], chars[3], chars[4], chars[5], chars[6], chars[7]),
                9 => new AnyOf9(chars[0], chars[1], chars[2], chars[3], chars[4], chars[5], chars[6], chars[7], chars[8]),
                _ => throw new System.ArgumentException("Max array size is 9.", nameof(chars))
            };
        }
    }
}
