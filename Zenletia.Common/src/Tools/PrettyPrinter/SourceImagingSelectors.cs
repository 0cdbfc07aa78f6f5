/*
 * Selector methods that choose template case 1 when the node's start exists and has a copied
 * location, and case 0 otherwise, including when the start is null.
 */
using Zenletia.Common.AST;

namespace Zenletia.Common.Tools.PrettyPrinter
{
    public class SourceImagingSelectors
    {

        public virtual int CaseExpr(ICompound node)
        {
            return SelectTemplate(node);
        }

        public virtual int CaseWhen(ICompound node)
        {
            return SelectTemplate(node);
        }

        static int SelectTemplate(ICompound node)
        {
            var start = node.GetStart();
            if (start != null && start.HasCopiedLocation)
            {
                return 1;
            }
            else return 0;
        }
    }
}
