/*
 * Holds immutable formatting settings for the pretty printer, built only through the Tabbed and
 * Spaced factories, which check sizes and clamp the line-length limit before the private
 * constructor derives the indent string. The printer reads IndentStr, NewLineStr and
 * ForcePrettying when it builds its output.
 */
using Zenletia.Common.AST;
using Miberia.Common.Text;

namespace Zenletia.Common.Tools.PrettyPrinter
{
    public class PrettyPrinterOptions
    {
        internal readonly string IndentStr;
        internal readonly string? NewLineStr;
        internal readonly byte ColsPerTab;
        internal readonly byte ColsPerIndent;
        internal readonly bool ForcePrettying;
        internal readonly HSpacing? Margin;
        internal readonly ushort MaxLineLength;
        internal readonly EolFinder? EolFinder;
        internal readonly string MissingNodeText;

        public const string DefaultMissingNodeText = "<MISSING>";

        private PrettyPrinterOptions(bool indentAsTab, byte colsPerTab, byte colsPerIndent,
            string? newLineStr, bool forcePrettying,
            HSpacing? margin, ushort maxLineLength, EolFinder? eolFinder, string? missingNodeText)
        {
            // In tab mode one indent is one tab, so ColsPerIndent takes the tab width and the
            // colsPerIndent argument is ignored.
            if (indentAsTab)
            {
                IndentStr = "\t";
                ColsPerIndent = ColsPerTab = colsPerTab;
            }
            else
            {
                IndentStr = new(' ', colsPerIndent);
                ColsPerTab = colsPerTab;
                ColsPerIndent = colsPerIndent;
            }
            NewLineStr = newLineStr;
            ForcePrettying = forcePrettying;
            Margin = margin;
            MaxLineLength = maxLineLength;
            EolFinder = eolFinder;
            // A null text falls back to "<MISSING>".
            MissingNodeText = missingNodeText ?? DefaultMissingNodeText;
        }

        public static PrettyPrinterOptions Tabbed(byte tabSize,
			string? newLineStr = null, bool forcePrettying = false,
			HSpacing? margin = null, int maxLineLength = -1, EolFinder? eolFinder = null,
			string? missingNodeText = null)
        {
            if (tabSize == 0) throw new ArgumentException("Tab size cannot be 0.");
			// A negative limit, such as the default -1, is stored as 0; Tabbed(4) gives IndentStr
			// "\t" with 4 columns per tab and per indent.
			return new(true, tabSize, 0, newLineStr, forcePrettying, margin,
				maxLineLength < 0 ? (ushort)0 : (ushort)maxLineLength, eolFinder, missingNodeText);
        }

        public static PrettyPrinterOptions Spaced(byte indentSize, byte tabSize,
	        string? newLineStr = null, bool forcePrettying = false,
	        HSpacing? margin = null, int maxLineLength = -1,
	        EolFinder? eolFinder = null, string? missingNodeText = null)
		{
            if (indentSize == 0) throw new ArgumentException("Indent size cannot be 0.");
			// A tab size of 0 falls back to the indent size: Spaced(2, 0) gives two spaces with
			// ColsPerTab 2, while Spaced(2, 8) keeps ColsPerTab 8.
			return new(false, tabSize == 0 ? indentSize : tabSize, indentSize, newLineStr, forcePrettying, margin,
				maxLineLength < 0 ? (ushort)0 : (ushort)maxLineLength, eolFinder, missingNodeText);
        }
    }

    /// <summary>
    /// Extension form of PrettyPrinter.SetTemplate, taking the compound as the receiver and passing
    /// the arguments on in the order that method expects.
    /// </summary>
    public static class PrettyPrinterExt
    {
        /// <param name="decorable">The decorated where the template is stored</param>
        public static void SetTemplate(this ICompound compound, IDecorable decorable, CompoundTemplate template)
        {
            PrettyPrinter.SetTemplate(decorable, compound, template);
        }
    }
}
