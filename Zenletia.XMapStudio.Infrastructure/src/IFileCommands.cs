/*
 * Declares settable slots for the four file commands, so a view can bind New, Open, Save and Save
 * As to any ICommand an implementer supplies.
 */
using System.Windows.Input;

namespace Zenletia.XMapStudio.Infrastructure
{
    public  interface IFileCommands
    {
        ICommand NewCommand { set; get; }
        ICommand OpenCommand { set; get; }
        ICommand SaveCommand { set; get; }
        ICommand SaveAsCommand { set; get; }
    }
}
