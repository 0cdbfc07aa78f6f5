/*
 * Rewrites an attribute whose value names a type, such as 'Button' or 'local:Foo', to the new name
 * from the last rename action in that type's mapping. The property overload of Apply resolves the
 * value's prefix through xmlns declarations on the element and its ancestors. It then looks up the
 * mapping in the context's current collection and gathers rename actions from element maps, then
 * target-type-reference maps, unrolling action sequences. A new name in the presentation namespace
 * is written unprefixed; otherwise an in-scope prefix is reused or a fresh one declared.
 * Element-level Apply, Validate and Configure do nothing.
 */
using Miberia.ExtensibleMappers.Validation;
using Miberia.XamlMappers.Utilities;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Miberia.XamlMappers
{
    public class ReplaceTypeNameProperty : XamlElementMappingAction
    {
        public override NextMappingActionIndication Apply(XElement element, XamlPropertyHandling.XamlPropertyName propertyName, XamlMappingContext context)
        {
            XObject propertyValue = element.GetPropertyObject(propertyName.Name, null);
            // Only attribute-form properties are rewritten; any other result, including null,
            // leaves the element untouched.
            if (propertyValue is XAttribute)
            {
                XAttribute att = (XAttribute)propertyValue;

                string prefix = "", propertyTypeName = att.Value;
                // Without a colon the prefix stays empty and the whole value is the type name:
                // 'local:Foo' gives 'local' and 'Foo', while 'Button' gives '' and 'Button'.
                if (att.Value.IndexOf(":") != -1)
                {
                    string[] valParts = att.Value.Split(':');
                    prefix = valParts[0];
                    propertyTypeName = valParts[1];
                }

                // Null when no matching declaration is in scope, and GetMap receives it as is.
                string propertyNamespace = GetNamespaceFromPrefix(prefix, element);
                // A mapping reached through a cycle is ignored, as is a type with no mapping.
                var propertyMapping = context.CurrentMappingCollection.GetMap(propertyNamespace, propertyTypeName, out bool onCycle);
                if (!onCycle && propertyMapping != null)
                {
                    // The last rename wins. Target-type-reference maps come after element maps, so
                    // their renames take precedence.
                    var lastAction = GetActionsFlatteningActionSequences(propertyMapping)
                        .LastOrDefault();
                    if (lastAction != null)
                    {
                        if (lastAction.NewNamespace == "http://schemas.microsoft.com/winfx/2006/xaml/presentation")
                        {
                            att.Value = lastAction.NewName;
                        }
                        else
                        {
                            // Otherwise the attribute gets the new name qualified by a prefix in
                            // scope for the new namespace, declaring an unused prefix if none is.
                            string newPrefix = element.GetPrefixOfNamespace(lastAction.NewNamespace);
                            if (newPrefix == null)
                            {
                                // For example, with ns0 and ns1 already in scope, ns2 is declared
                                // on this element.
                                newPrefix = GetUnusedPrefix(element);
                                element.Add(new XAttribute(XNamespace.Xmlns + newPrefix, lastAction.NewNamespace));
                            }
                            att.Value = newPrefix + ":" + lastAction.NewName;
                        }
                    }
                }
            }
            return NextMappingActionIndication.Continue;
        }

        /// <summary>
        /// Non-XamlMap entries are skipped. A sequence contributes its inner actions in order, any
        /// other action contributes itself, and only renames are kept.
        /// </summary>
        private static IEnumerable<RenameElement> GetActionsFlatteningActionSequences(XamlElementMapper mapping)
        {
            return mapping.Maps
                            .OfType<XamlMap>()
                            .Where(m => m.Kind == XamlMapKind.Element)
                            .Concat(mapping.Maps.OfType<XamlMap>().Where(m => m.Kind == XamlMapKind.TargetTypeReference))
                            .SelectMany(m => m.Action is ActionSequence ? ((ActionSequence)m.Action).Actions : new XamlElementMappingAction[] { (XamlElementMappingAction)m.Action })
                            .OfType<RenameElement>();
        }

        private static string GetUnusedPrefix(XElement element)
        {
            int i = 0;
            // GetNamespaceOfPrefix also sees ancestor declarations, so the chosen prefix never
            // shadows one declared higher up.
            while (element.GetNamespaceOfPrefix("ns" + i) != null)
            {
                i++;
            }
            return "ns" + i;
        }

        /// <summary>
        /// This method can return null with a lax prefix
        /// </summary>
        private string GetNamespaceFromPrefix(string prefix, XElement element)
        {
            XAttribute foundPrefix = null;
            // Walks outward to the nearest declaration of the prefix, matching XML scoping rules.
            while (element != null && (foundPrefix = element.Attributes().FirstOrDefault(att => att.Name.NamespaceName == XNamespace.Xmlns && att.Name.LocalName == prefix)) == null)
            {
                element = element.Parent;
            }
            if (foundPrefix != null)
            {
                return foundPrefix.Value;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Element-level application leaves the element unchanged and lets mapping continue.
        /// </summary>
        public override NextMappingActionIndication Apply(XElement element, XamlMappingContext context)
        {
            return NextMappingActionIndication.Continue;
        }

        public override Miberia.ExtensibleMappers.Validation.MapValidationResult Validate()
        {
            return MapValidationResult.SuccessResult;
        }

        internal override void Configure(string baseMappingDirectoryName)
        {
        }
    }
}
