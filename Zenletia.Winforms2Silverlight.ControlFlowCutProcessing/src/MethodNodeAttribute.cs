namespace Zenletia.Winforms2Silverlight.ControlFlowCutProcessing
{
    using System.Xml;


    /// <summary>
    /// A mark attached to a method node of the control-flow-cut graph; it writes itself
    /// as attributes of the method's element when the node is written out.
    /// </summary>
    public abstract class MethodNodeAttribute
    {
        public abstract void WriteTo(XmlTextWriter xwriter);
    }
}
