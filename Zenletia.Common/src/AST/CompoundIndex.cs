/*
 * Numbers every compound node under a root in the order DescendentCompounds yields them, keeping
 * an array from number to node and a dictionary back.
 */
using System.Collections.Generic;
using Miberia.Common.Collections;

namespace Zenletia.Common.AST
{
    public class CompoundIndex 
    {
        internal readonly Compound[] nodes;
        internal readonly Dictionary<Compound, int> indexes;

        internal CompoundIndex(ICompound root)
        {
            var nodeList = new ArrayList<Compound>();
            var indexList = new Dictionary<Compound, int>();

            foreach (var node in root.DescendentCompounds(false))
            { 
                // A node met twice keeps the number of its first visit.
                if (indexList.ContainsKey(node))
                    continue;
                indexList.Add(node, nodeList.Count);
                nodeList.Add(node);
            }
           
            nodes = nodeList.MoveToArray();
            indexes = indexList;
        }
    }
}
