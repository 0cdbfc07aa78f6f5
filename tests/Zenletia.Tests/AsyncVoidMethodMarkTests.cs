/*
 * Checks that an async void mark writes one attribute, asyncVoid="true", on an XML element that is
 * still open.
 */
using System.Xml;
using Zenletia.Winforms2Silverlight.ControlFlowCutProcessing;

namespace Zenletia.Tests;

public class AsyncVoidMethodMarkTests
{
    [Fact]
    public void WritesAsyncVoidAttributeOnOpenElement()
    {
        var sw = new StringWriter();
        var w = new XmlTextWriter(sw);
        w.WriteStartElement("method");
        // Typed as the base class, so the call goes through the base type's WriteTo.
        MethodNodeAttribute mark = new AsyncVoidMethodMark();
        mark.WriteTo(w);
        w.WriteEndElement();
        w.Flush();
        Assert.Equal("<method asyncVoid=\"true\" />", sw.ToString());
    }
}
