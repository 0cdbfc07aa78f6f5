/*
 * Holds one namespace name, settable as XAML element content.
 */
using System.Windows.Markup;

namespace Miberia.XamlMappers
{
    [ContentProperty("Name")]
    public class AlternativeNamespace
    {
        public string Name { get; set; }
    }
}
