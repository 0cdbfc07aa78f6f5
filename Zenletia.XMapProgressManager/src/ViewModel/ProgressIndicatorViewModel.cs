/*
 * Declares an empty view model that only inherits change notification from its base.
 */
namespace Zenletia.XMapProgressManager.ViewModel {
    using Microsoft.Practices.Prism.ViewModel;

    public class ProgressIndicatorViewModel : NotificationObject {
    }
}
