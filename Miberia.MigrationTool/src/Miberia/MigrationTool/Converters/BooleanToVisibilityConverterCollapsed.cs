using System.Windows;

namespace Miberia.MigrationTool.Converters
{
    /// <summary>
    /// Converters boolean values into <see cref="Visibility.Visible"/> or <see cref="Visibility.Collapsed"/>
    /// </summary>
    public class BooleanToVisibilityConverterCollapsed : BooleanConverter<Visibility>
    {
        /// <summary>
        /// Collapsed, not Hidden, so a false value also frees the element's layout space.
        /// </summary>
        public BooleanToVisibilityConverterCollapsed() :
            base(Visibility.Visible, Visibility.Collapsed) { }
    }
}
