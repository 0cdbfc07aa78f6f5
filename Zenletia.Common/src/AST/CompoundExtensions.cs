namespace Zenletia.Common.AST
{
    static class CompoundExtensions
    {
        public static bool GetFullEnd(this IAst node, AstLocatorToken locator, out FullLocation loc)
        {
            // This descends through GetEnd until it reaches a leaf. A trailing block comment stops
            // the descent, and its last line with a non-zero serial supplies the end.
            while (node is not null)
            {
                IAst end = node.GetEnd();
                if (ReferenceEquals(end, node) || end is null)
                    break;

                if (end.TypeId == AstTypes.BlockComment)
                {
                    var bc = (BlockComment)end;
                    // try find the last valid line of the comment
                    int i = bc.LineCount;
                    // Lines with serial 0 are skipped, as they have no source line. If every line
                    // is 0, the loop breaks and the comment node itself is located.
                    while (--i >= 0)
                    {
                        uint serial = bc[i].Serial;
                        if (serial != 0)
                            return locator.GetLocation(serial, out loc);
                    }

                    break;
                }

                // try find an ending line in this sub-tree
                node = end;
            }

            // we have an end line? if not use normal GetEnd()
            return ((ILocatable)node).GetLocation(locator, out loc);
        }
    }
}
