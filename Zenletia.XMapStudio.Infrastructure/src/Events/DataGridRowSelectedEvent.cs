using Microsoft.Practices.Prism.Events;

namespace Zenletia.XMapStudio.Infrastructure.Events
{
    /// <summary>
    /// Carries the item selected in a data grid row; the item is null when the selection is cleared.
    /// </summary>
    public class DataGridRowSelectedEvent<T> : CompositePresentationEvent<T>
    { }
}
