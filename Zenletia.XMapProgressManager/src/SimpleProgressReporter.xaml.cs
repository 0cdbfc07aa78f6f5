/*
 * Code-behind for a plain progress view. The second constructor builds the view and sets the given
 * progress view model as its DataContext.
 */
namespace Zenletia.XMapProgressManager {
    using System.Windows.Controls;
    using Zenletia.XMapProgressManager.ViewModel;

    /// <summary>
    /// Interaction logic for SimpleProgressReporter.xaml
    /// </summary>
    public partial class SimpleProgressReporter : UserControl {
        public SimpleProgressReporter() {
            InitializeComponent();
        }

        public SimpleProgressReporter(ProgressManagerViewModel vm)
            : this() {
            this.DataContext = vm;
        }
    }
}
