/*
 * Returns the fragment's first element, or null when the fragment holds none.
 */
using Zenletia.Matchine.Runtime.Collections;
using Zenletia.Parsers.Coco;

namespace Zenletia.Common.Tools.Parser
{
    public static class ParserExtensions
    {
        public static T? First<T>(this in Fragment<T> list) where T : class
        {
            return list.GetCount(1) > 0 ? list[0] : default;
        }
    }
}
