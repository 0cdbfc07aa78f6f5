/*
 * WPF user control code-behind that loads its XAML layout and can be bound to a progress manager
 * view model.
 */
using Zenletia.XMapProgressManager.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;


namespace Zenletia.XMapProgressManager
{    
    /// <summary>
    /// Interaction logic for AdvanceProgressReporter.xaml
    /// </summary>
    public partial class AdvanceProgressReporter : UserControl
    {               
        public AdvanceProgressReporter()
        {            
            InitializeComponent();
        }
        public AdvanceProgressReporter(AdvanceProgressManagerViewModel vm)
            : this()
        {
            // Setting the DataContext after InitializeComponent lets the XAML bindings resolve
            // against this view model.
            DataContext = vm;
        }
    }
}
