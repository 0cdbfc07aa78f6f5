using Miberia.ExtensibleMappers.Validation;
using Miberia.XamlMappers.Utilities;
using System;
using System.Linq;
using System.Xml.Linq;

namespace Miberia.XamlMappers
{
    public class DescendantChildContainsProperty
        : XamlMappingCondition
    {
        /// <summary>
        /// Gets or sets the name of the property that is expected to exist in at least one
        /// element of the descendants of the current element.
        /// </summary>
        public string PropertyName { get; set; }

        /// <summary>
        /// Gets or sets the namespace of the property that is expected to exist in at least one
        /// element of the descendants of the current element.
        /// </summary>
        public string PropertyNamespace { get; set; }

        public void Validate()
        {
            // Only the name is required; a null namespace is passed through to the property lookup
            // as given.
            if (PropertyName == null) throw new InvalidOperationException("the 'PropertyName' property is required");
        }

        public override bool Apply(XElement element, XamlMappingContext context)
        {
            // DescendantNodes walks the whole subtree, not just direct children; true is returned
            // on the first match.
            foreach (var child in element.DescendantNodes().OfType<XElement>())
            {
                // Names containing a dot are property elements such as Grid.Row, not real
                // children, so they are skipped.
                if (IsPropertyElement(child)) continue;

                var childProperty = child.GetPropertyObject(this.PropertyName, this.PropertyNamespace);
                if (childProperty != null) return true;
            }
            // Also false when the element has no descendants.
            return false;
        }

        private static bool IsPropertyElement(XElement childElement)
        {
            return childElement.Name.LocalName.IndexOf('.') != -1;
        }
    }
}
