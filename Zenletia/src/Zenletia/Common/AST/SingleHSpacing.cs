namespace Zenletia.Common.AST
{
    /// <summary>Single space</summary>
    public class SingleHSpacing : HSpacing
    {
        /// <summary>Pre-initialized single instance</summary>
        internal static readonly SingleHSpacing Singleton = new SingleHSpacing();
        /// <summary>Hides default constructor</summary>
        private SingleHSpacing() { }

        /// <summary>Writes one space</summary>
        /// <param name="output">Write channel</param>
        public override void Write(IHSpacingOutput output)
        {
            // Must stay consistent with GetColumn, Count and Get, which all describe exactly one
            // space.
            output.Spaces(1);
        }

        internal override bool Equals(int len, ushort[] indTbs, ushort[] spaces)
        {
            return len == 1 && indTbs[0] == 0 && spaces[0] == 1;
        }

        /// <summary>Never chained: Create returns the singleton before looking in the cache</summary>
        internal override HSpacing Next
        {
            get
            {
                throw new System.NotSupportedException();
            }

            set
            {
                throw new System.NotSupportedException();
            }
        }

        /// <summary>Gets resultant column</summary>
        /// <param name="currentCol">Column where spacing starts from</param>
        /// <param name="colsPerIndent">Columns per indent; ie: 2, 3 or 4 cols/indent</param>
        /// <param name="colsPerTab">Columns per tab; ie: 4 or 8 cols/tab</param>
        /// <param name="startPos">Start position where spacing starts</param>
        /// <param name="len">Length of available space</param>
        /// <returns>Resultant column after spacing</returns>
        internal override int GetColumn(int currentCol, int colsPerIndent, int colsPerTab, int startPos, int len)
        {
            // A single space always advances one column, regardless of tabs, indents and available
            // space.
            return currentCol + 1;
        }

        /// <summary>Count of spacing element in this collection; always 1</summary>
        internal override int Count
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Get the i-th element of unrolled version of this;
        /// since for this case the only valid index is 0 (there is only a single element),
        /// we'll throw an index out of range exception for any other value
        /// </summary>
        /// <param name="index">Anything besides 0 throws an index out of range exception</param>
        /// <param name="indTb">Output indent</param>
        /// <param name="spaces">Output spaces</param>
        internal override void Get(int index, out ushort indTb, out ushort spaces)
        {
            // Index 0 maps to no indents or tabs and one space, matching Count being 1.
            if (index == 0)
            {
                indTb = 0;
                spaces = 1;
            }
            else
                throw new System.IndexOutOfRangeException();
        }

        /// <summary>
        /// Get's the whole unrolled version of this.
        /// Arguments are presumed to be preinitalized, thus not null
        /// </summary>
        /// <param name="indTbs">Output indent-tabs structure of at least 1 elemnt length</param>
        /// <param name="spaces">Output spaces structure of at least 1 elemnt length</param>
        internal override void Get(ushort[] indTbs, ushort[] spaces)
        {
            // Fills only element 0; callers must pass arrays of at least Count elements.
            indTbs[0] = 0;
            spaces[0] = 1;
        }

    }

}
