namespace Zenletia.Common.AST
{
    /// <summary>Output of horizontal spacing</summary>
    public interface IHSpacingOutput
    {
        /// <summary>Writes the desired number of spaces</summary>
        /// <param name="count">Number of spaces to write</param>
        void Spaces(int count);
        /// <summary>Writes the desired number of tabs</summary>
        /// <param name="count">Number of tabs to write</param>
        void Tabs(int count);
        /// <summary>Writes the desired number of indents</summary>
        /// <param name="count">Number of indents to write</param>
        void Indent(int count);
    }
}
