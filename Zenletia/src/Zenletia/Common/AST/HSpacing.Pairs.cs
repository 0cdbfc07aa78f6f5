/*
 * Immutable HSpacing shapes that each store a run of (indTb, spaces) pairs. HSpacing1 to HSpacing4
 * keep one to four pairs in fields, and HSpacing5 keeps any count in a single array. In each pair,
 * indTb is an indent count or a tab count offset by HSpacingFactory.TAB_BASE, and the spaces
 * follow it. Write emits the pairs in order, and GetColumn folds ComputeColumn over a chosen range
 * of pairs. Equals, Count and both Get overloads let the factory compare and copy an instance's
 * pairs when it searches its cache, and Next links instances whose pairs share a cache key.
 */
using System;
using System.Collections.Concurrent;

namespace Zenletia.Common.AST
{
    /// <summary>
    /// Holds one pair; Create builds it for a one-slot buffer, except the zero-indent cases of 0 or
    /// 1 space, which map to singletons.
    /// </summary>
    class HSpacing1 : HSpacing
    {
        /// <summary>
        /// Indent count, or TAB_BASE plus a tab count; passed to IndentTab unchanged.
        /// </summary>
        private readonly ushort indTb0;
        private readonly ushort spaces0;

        internal HSpacing1(ushort tabs, ushort spaces)
        {
            this.indTb0 = tabs;
            this.spaces0 = spaces;
        }

        /// <summary>
        /// Indents or tabs are emitted before the spaces, the same order every shape here uses for
        /// each pair.
        /// </summary>
        public override void Write(IHSpacingOutput output)
        {
            IndentTab(output, this.indTb0);
            output.Spaces(this.spaces0);
        }

        /// <summary>
        /// Pair 0 is the only pair, so it applies only when the range starts at 0 and is not empty;
        /// any other range returns currentCol unchanged. Columns are 1-based here, so one is taken
        /// off before ComputeColumn and added back after.
        /// </summary>
        internal override int GetColumn(int currentCol, int colsPerIndent, int colsPerTab, int startPos, int len)
        {
            if (startPos == 0 && len > 0)
                currentCol = ComputeColumn(currentCol - 1, indTb0, spaces0, colsPerIndent, colsPerTab) + 1;
            return currentCol;
        }


        /// <summary>
        /// A probe must hold exactly one pair; len is tested first, so the arrays are not indexed
        /// when the count differs.
        /// </summary>
        internal override bool Equals(int len, ushort[] indTbs, ushort[] spaces)
        {
            return len == 1 && indTb0 == indTbs[0] && spaces0 == spaces[0];
        }


        /// <summary>
        /// Next instance in the factory's cache chain for the same key; null ends the chain.
        /// </summary>
        internal override HSpacing Next { get; set; }

        internal override int Count
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Any index but 0 throws IndexOutOfRangeException.
        /// </summary>
        internal override void Get(int index, out ushort indTb, out ushort spaces)
        {
            if (index == 0)
            {
                indTb = indTb0;
                spaces = spaces0;
            }
            else
                throw new IndexOutOfRangeException();
        }

        /// <summary>
        /// Writes into slot 0 of both arrays, which must have room for Count entries.
        /// </summary>
        internal override void Get(ushort[] indTbs, ushort[] spaces)
        {
            indTbs[0] = indTb0;
            spaces[0] = spaces0;
        }
    }

    /// <summary>
    /// Two pairs in fields, written and compared in order 0 then 1.
    /// </summary>
    class HSpacing2 : HSpacing
    {
        private readonly ushort indTb0;
        private readonly ushort spaces0;
        private readonly ushort indTb1;
        private readonly ushort spaces1;

        internal HSpacing2(ushort indTb0, ushort spaces0, ushort indTb1, ushort spaces1)
        {
            this.indTb0 = indTb0;
            this.spaces0 = spaces0;
            this.indTb1 = indTb1;
            this.spaces1 = spaces1;
        }

        public override void Write(IHSpacingOutput output)
        {
            IndentTab(output, this.indTb0);
            output.Spaces(this.spaces0);
            IndentTab(output, this.indTb1);
            output.Spaces(this.spaces1);
        }

        /// <summary>
        /// Each later pair is applied only while startPos reaches its index and the len budget is
        /// not used up. len is decremented after each pair is counted. For example, startPos 1 and
        /// len 1 applies pair 1 only.
        /// </summary>
        internal override int GetColumn(int currentCol, int colsPerIndent, int colsPerTab, int startPos, int len)
        {
            // Pairs are folded in 0-based columns; the +1 on return restores 1-based.
            currentCol--;
            // len is decremented only when startPos admits pair 0, so a range starting at 1 keeps
            // its full len for pair 1. Example: startPos 0, len 1 applies pair 0, drops len to 0
            // and skips pair 1.
            if (startPos <= 0 && len-- > 0)
                currentCol = ComputeColumn(currentCol, indTb0, spaces0, colsPerIndent, colsPerTab);
            if (startPos <= 1 && len > 0)
                currentCol = ComputeColumn(currentCol, indTb1, spaces1, colsPerIndent, colsPerTab);
            return currentCol + 1;
        }


        /// <summary>
        /// Count is checked first, then each pair in order.
        /// </summary>
        internal override bool Equals(int len, ushort[] tabs, ushort[] spaces)
        {
            return len == 2 && indTb0 == tabs[0] && spaces0 == spaces[0] && indTb1 == tabs[1] && spaces1 == spaces[1];
        }


        internal override HSpacing Next { get; set; }

        internal override int Count
        {
            get
            {
                return 2;
            }
        }

        internal override void Get(int index, out ushort indTb, out ushort spaces)
        {
            switch (index)
            {
                case 0: indTb = indTb0; spaces = spaces0; break;
                case 1: indTb = indTb1; spaces = spaces1; break;

                default: throw new IndexOutOfRangeException();
            }
        }

        internal override void Get(ushort[] tabs, ushort[] spaces)
        {
            tabs[0] = indTb0; spaces[0] = spaces0;
            tabs[1] = indTb1; spaces[1] = spaces1;
        }
    }

    /// <summary>
    /// Three pairs, with the same layout and rules as HSpacing2.
    /// </summary>
    class HSpacing3 : HSpacing
    {
        private readonly ushort indTb0;
        private readonly ushort spaces0;
        private readonly ushort indTb1;
        private readonly ushort spaces1;
        private readonly ushort indTb2;
        private readonly ushort spaces2;

        internal HSpacing3(ushort indTb0, ushort spaces0, ushort indTb1, ushort spaces1, ushort indTb2, ushort spaces2)
        {
            this.indTb0 = indTb0;
            this.spaces0 = spaces0;
            this.indTb1 = indTb1;
            this.spaces1 = spaces1;
            this.indTb2 = indTb2;
            this.spaces2 = spaces2;
        }

        public override void Write(IHSpacingOutput output)
        {
            IndentTab(output, this.indTb0);
            output.Spaces(this.spaces0);
            IndentTab(output, this.indTb1);
            output.Spaces(this.spaces1);
            IndentTab(output, this.indTb2);
            output.Spaces(this.spaces2);
        }

        /// <summary>
        /// Pair k applies when startPos &lt;= k and len is still positive; each earlier pair that
        /// applies takes one from len. Example: startPos 1, len 2 skips pair 0, applies pair 1 (len
        /// 2 → 1), then pair 2.
        /// </summary>
        internal override int GetColumn(int currentCol, int colsPerIndent, int colsPerTab, int startPos, int len)
        {
            currentCol--;
            if (startPos <= 0 && len-- > 0)
                currentCol = ComputeColumn(currentCol, indTb0, spaces0, colsPerIndent, colsPerTab);
            if (startPos <= 1 && len-- > 0)
                currentCol = ComputeColumn(currentCol, indTb1, spaces1, colsPerIndent, colsPerTab);
            if (startPos <= 2 && len > 0)
                currentCol = ComputeColumn(currentCol, indTb2, spaces2, colsPerIndent, colsPerTab);
            return currentCol + 1;
        }


        internal override bool Equals(int len, ushort[] tabs, ushort[] spaces)
        {
            return len == 3 && indTb0 == tabs[0] && spaces0 == spaces[0] && indTb1 == tabs[1] && spaces1 == spaces[1] && indTb2 == tabs[2] && spaces2 == spaces[2];
        }


        internal override HSpacing Next { get; set; }

        internal override int Count
        {
            get
            {
                return 3;
            }
        }

        internal override void Get(int index, out ushort indTb, out ushort spaces)
        {
            switch (index)
            {
                case 0: indTb = indTb0; spaces = spaces0; break;
                case 1: indTb = indTb1; spaces = spaces1; break;
                case 2: indTb = indTb2; spaces = spaces2; break;

                default: throw new IndexOutOfRangeException();
            }
        }

        internal override void Get(ushort[] tabs, ushort[] spaces)
        {
            tabs[0] = indTb0; spaces[0] = spaces0;
            tabs[1] = indTb1; spaces[1] = spaces1;
            tabs[2] = indTb2; spaces[2] = spaces2;
        }
    }

    /// <summary>
    /// Largest fixed shape; buffers of five or more slots go to HSpacing5.
    /// </summary>
    class HSpacing4 : HSpacing
    {
        private readonly ushort indTb0;
        private readonly ushort spaces0;
        private readonly ushort indTb1;
        private readonly ushort spaces1;
        private readonly ushort indTb2;
        private readonly ushort spaces2;
        private readonly ushort indTb3;
        private readonly ushort spaces3;

        internal HSpacing4(ushort indTb0, ushort spaces0, ushort indTb1, ushort spaces1, ushort indTb2, ushort spaces2, ushort indTb3, ushort spaces3)
        {
            this.indTb0 = indTb0;
            this.spaces0 = spaces0;
            this.indTb1 = indTb1;
            this.spaces1 = spaces1;
            this.indTb2 = indTb2;
            this.spaces2 = spaces2;
            this.indTb3 = indTb3;
            this.spaces3 = spaces3;
        }

        public override void Write(IHSpacingOutput output)
        {
            IndentTab(output, this.indTb0);
            output.Spaces(this.spaces0);
            IndentTab(output, this.indTb1);
            output.Spaces(this.spaces1);
            IndentTab(output, this.indTb2);
            output.Spaces(this.spaces2);
            IndentTab(output, this.indTb3);
            output.Spaces(this.spaces3);
        }

        /// <summary>
        /// Example: startPos 0, len 2 applies pairs 0 and 1 (len 2 → 1 → 0); pairs 2 and 3 then
        /// fail the len test.
        /// </summary>
        internal override int GetColumn(int currentCol, int colsPerIndent, int colsPerTab, int startPos, int len)
        {
            currentCol--;
            if (startPos <= 0 && len-- > 0)
                currentCol = ComputeColumn(currentCol, indTb0, spaces0, colsPerIndent, colsPerTab);
            if (startPos <= 1 && len-- > 0)
                currentCol = ComputeColumn(currentCol, indTb1, spaces1, colsPerIndent, colsPerTab);
            if (startPos <= 2 && len-- > 0)
                currentCol = ComputeColumn(currentCol, indTb2, spaces2, colsPerIndent, colsPerTab);
            if (startPos <= 3 && len > 0)
                currentCol = ComputeColumn(currentCol, indTb3, spaces3, colsPerIndent, colsPerTab);
            return currentCol + 1;
        }


        internal override bool Equals(int len, ushort[] tabs, ushort[] spaces)
        {
            return len == 4 && indTb0 == tabs[0] && spaces0 == spaces[0] && indTb1 == tabs[1] && spaces1 == spaces[1] && indTb2 == tabs[2] && spaces2 == spaces[2] && indTb3 == tabs[3] && spaces3 == spaces[3];
        }


        internal override HSpacing Next { get; set; }

        internal override int Count
        {
            get
            {
                return 4;
            }
        }

        internal override void Get(int index, out ushort indTb, out ushort spaces)
        {
            switch (index)
            {
                case 0: indTb = indTb0; spaces = spaces0; break;
                case 1: indTb = indTb1; spaces = spaces1; break;
                case 2: indTb = indTb2; spaces = spaces2; break;
                case 3: indTb = indTb3; spaces = spaces3; break;

                default: throw new IndexOutOfRangeException();
            }
        }

        internal override void Get(ushort[] tabs, ushort[] spaces)
        {
            tabs[0] = indTb0; spaces[0] = spaces0;
            tabs[1] = indTb1; spaces[1] = spaces1;
            tabs[2] = indTb2; spaces[2] = spaces2;
            tabs[3] = indTb3; spaces[3] = spaces3;
        }
    }

    /// <summary>
    /// Holds any number of pairs in one array. The indTb values fill the first half and the
    /// matching spaces fill the second half, so pair k is spacing[k] and spacing[k + Count].
    /// </summary>
    class HSpacing5 : HSpacing
    {
        private readonly ushort[] spacing;
        /// <summary>
        /// Copies the first len entries of each array, so later changes to the factory's buffers do
        /// not reach this instance.
        /// </summary>
        internal HSpacing5(int len, ushort[] indTbs, ushort[] spaces)
        {
            this.spacing = new ushort[len * 2];
            Array.Copy(indTbs, 0, spacing, 0, len);
            Array.Copy(spaces, 0, spacing, len, len);
        }

        /// <summary>
        /// Keeps the given array itself, which must already use the halved layout.
        /// </summary>
        internal HSpacing5(ushort[] spacing)
        {
            this.spacing = spacing;
        }

        /// <summary>
        /// Applies pairs startPos to startPos + len - 1, which must lie within Count. Example: with
        /// Count 6, startPos 2 and len 3 use pairs 2, 3 and 4, reading spacing[2..4] and
        /// spacing[8..10].
        /// </summary>
        internal override int GetColumn(int currentCol, int colsPerIndent, int colsPerTab, int startPos, int len)
        {
            currentCol--;
            ushort[] spacing = this.spacing;
            // Applies len pairs from startPos; j walks the space half, which begins at
            // spacing.Length / 2.
            for (int i = startPos, j = spacing.Length / 2 + startPos, end = startPos + len; i < end; i++, j++)
                currentCol = ComputeColumn(currentCol, spacing[i], spacing[j], colsPerIndent, colsPerTab);
            return currentCol + 1;
        }

        /// <summary>
        /// i walks the indTb half and j walks the spaces half in step.
        /// </summary>
        public override void Write(IHSpacingOutput output)
        {
            ushort[] spacing = this.spacing;
            int i = 0;
            int len = spacing.Length / 2;
            int j = len;
            for (; i < len; i++, j++)
            {
                IndentTab(output, spacing[i]);
                output.Spaces(spacing[j]);
            }
        }

        /// <summary>
        /// The probe arrays are indexed only when they hold the same number of pairs as this
        /// instance.
        /// </summary>
        internal override bool Equals(int len, ushort[] indTbs, ushort[] spaces)
        {
            ushort[] spacing = this.spacing;
            if (len != spacing.Length / 2)
                return false;
            for (int i = 0, j = len; i < len; i++, j++)
                if (indTbs[i] != spacing[i] || spaces[i] != spacing[j])
                    return false;
            return true;
        }


        internal override HSpacing Next { get; set; }

        internal override int Count
        {
            get { return spacing.Length / 2; }
        }

        /// <summary>
        /// The index must be in [0, Count); it maps to spacing[index] and spacing[index + Count].
        /// </summary>
        internal override void Get(int index, out ushort indTb, out ushort spaces)
        {
            ushort[] spacing = this.spacing;
            indTb = spacing[index];
            spaces = spacing[index + spacing.Length / 2];
        }

        /// <summary>
        /// The first Array.Copy takes the indTb half from the start; the second places the spaces
        /// half at slot 0 onward.
        /// </summary>
        internal override void Get(ushort[] indTbs, ushort[] spaces)
        {
            ushort[] spacing = this.spacing;
            int len = spacing.Length / 2;
            Array.Copy(spacing, indTbs, len);
            Array.Copy(spacing, len, spaces, 0, len);
        }
    }

}
