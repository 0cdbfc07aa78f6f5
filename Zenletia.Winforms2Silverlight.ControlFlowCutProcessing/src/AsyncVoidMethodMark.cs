/*
 * Tags a method node as async void with an XML attribute.
 */
namespace Zenletia.Winforms2Silverlight.ControlFlowCutProcessing
{
    using System.Xml;


    public class AsyncVoidMethodMark : MethodNodeAttribute
    {
        public override void WriteTo(XmlTextWriter xwriter)
        {
            // The writer must be inside an open start element.
            xwriter.WriteAttributeString("asyncVoid", "true");
        }
    }
}
