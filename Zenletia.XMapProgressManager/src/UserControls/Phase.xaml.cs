/*
 * Code-behind for a user control that shows one phase. It loads the XAML layout, and the second
 * constructor binds a PhaseViewModel as the data context.
 */
using Zenletia.Common.TaskController;
using Zenletia.XMapProgressManager.ViewModel;
using System.Xml.XPath;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Zenletia.XMapProgressManager.UserControls
{
    /// <summary>
    /// Interaction logic for Phase.xaml
    /// </summary>
    public partial class Phase : UserControl
    {      
        public Phase()
        {
            InitializeComponent();            
        }
        public Phase(PhaseViewModel viewModel)
            : this()
        {             
            // XAML bindings resolve against this view model.
            DataContext = viewModel;
        }
    }
}
