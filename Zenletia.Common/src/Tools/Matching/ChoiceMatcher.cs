/*
 * Pairs a choice kind with an inner matcher. It emits the inner pattern after a Value1 selector
 * when kind is 1, and after a Value2 selector for any other kind, including 0 or negative values.
 */
using System.Text;

namespace Zenletia.Common.Tools.Matching
{
    public class ChoiceMatcher
    {
        int kind;
        IMatcher matcher;
        public ChoiceMatcher(int choice, IMatcher matcher)
        {
            kind = choice;
            this.matcher = matcher;
        }

        public int Kind => kind;

        public IMatcher Matcher => matcher;

        public void GenerateMatchinePattern(StringBuilder builder)
        {
            if (kind == 1)
            {
                builder.Append("@`_.Value1` : ");
                matcher.GenerateMatchinePattern(builder);
            }
            else
            {
                builder.Append("@`_.Value2` :");
                matcher.GenerateMatchinePattern(builder);
            }
        }
    }
}
