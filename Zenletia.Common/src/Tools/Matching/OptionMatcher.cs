/*
 * Describes an optional pattern part. The parameterless constructor marks it unspecified with no
 * inner matcher, and the other constructor marks it specified. Pattern generation needs the
 * specified form.
 */
using System.Text;

namespace Zenletia.Common.Tools.Matching
{
    public class OptionMatcher
    {
        bool optionFound;
        IMatcher innerMatcher;

        public OptionMatcher()
        {
            optionFound = false;
        }

        public OptionMatcher(IMatcher innerMatcher)
        {
            optionFound = true;
            this.innerMatcher = innerMatcher;
        }

        public bool Specified => optionFound;

        public IMatcher Matcher => innerMatcher;

        public void GenerateMatchinePattern(StringBuilder builder)
        {
            builder.Append("@`_.Value` : ");
            // On an unspecified option innerMatcher is null, so this call throws.
            innerMatcher.GenerateMatchinePattern(builder);
        }
    }
}
