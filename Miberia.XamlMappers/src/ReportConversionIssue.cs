/*
 * Logs a configured warning through the mapping context when applied to an element or one of its
 * properties, and leaves the XAML unchanged. Both Apply overloads pass Warning severity, the
 * message, the reference URI and an element name, preferring the configured ElementName over the
 * element's local name. Mapping continues afterward.
 */
namespace Miberia.XamlMappers
{
    using Miberia.ExtensibleMappers.Validation;
    using Miberia.XamlMappers.Utilities;
    using System;
    using System.Xml.Linq;

    /// <summary>
    /// This action is used for 'Element' and 'Property' category maps to indicate
    /// an EWI should be reported to the console and included in the EWI report as well.
    /// </summary>
    public class ReportConversionIssue 
        : XamlElementMappingAction
    {
        /// <summary>
        /// Placeholder defaults make a map without Message or ReferenceUri still log recognisable
        /// text.
        /// </summary>
        public ReportConversionIssue()
            : base()
        {
            this.Code = -1;
            this.Message = "<NO MESSAGE>";
            this.ReferenceUri = "<NO URI>";
        }

        public int Code { get; set; }

        public string Message { get; set; }

        public string ReferenceUri { get; set; }

        public string ElementName { get; set; }

        public override Miberia.ExtensibleMappers.Validation.MapValidationResult Validate()
        {
            return MapValidationResult.SuccessResult;
        }

        public override NextMappingActionIndication Apply(XElement element, XamlMappingContext context)
        {
            // No property is involved here, so the property slot is an empty string.
            context.LogCustomEwi(
                XamlConversionLoggingSeverity.Warning,
                this.Message,
                this.ReferenceUri,
                this.ElementName ?? element.Name.LocalName,
                String.Empty);

            return NextMappingActionIndication.Continue;
        }

        public override NextMappingActionIndication Apply(XElement element, Utilities.XamlPropertyHandling.XamlPropertyName propertyName, XamlMappingContext context)
        {
            // Unlike the element overload, this one reports which property triggered the issue.
            context.LogCustomEwi(
                XamlConversionLoggingSeverity.Warning,
                this.Message,
                this.ReferenceUri,
                (this.ElementName ?? element.Name.LocalName) ?? element.Name.LocalName,
                propertyName.Name);

            return NextMappingActionIndication.Continue;
        }

        internal override void Configure(string baseMappingDirectoryName)
        {
        }
    }
}
