using System.Windows;
using Microsoft.VisualStudio.PlatformUI;
using Miberia.MigrationTool.ViewModel;

namespace Miberia.MigrationTool
{
    /// <summary>
    /// The wizard's window; its DataContext is ViewModelLocator.Main, set in the markup.
    /// </summary>
    public partial class MainWindow : DialogWindow
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads the project selected in Solution Explorer once the window is open.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ((MainViewModel)DataContext).LoadProjectNameCommand.Execute(null);
        }
    }
}
