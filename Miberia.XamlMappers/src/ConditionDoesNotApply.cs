/*
 * Inverts a nested mapping condition, so it applies to an element exactly when the wrapped
 * condition does not.
 */
using Miberia.ExtensibleMappers.Validation;
using System.Windows.Markup;
using System.Xml.Linq;

namespace Miberia.XamlMappers
{
    [ContentProperty("Condition")]
    public class ConditionDoesNotApply : XamlMappingCondition
    {
        public XamlMappingCondition Condition { get; set; }

        public void Validate()
        {
        }

        public override bool Apply(XElement element, XamlMappingContext context)
        {
            bool appliesResult = true;
            // With no nested condition the result stays true, so an empty wrapper applies
            // everywhere.
            if (this.Condition != null)
            {
                appliesResult = !this.Condition.Apply(element, context);
            }
            return appliesResult;
        }
    }
}
