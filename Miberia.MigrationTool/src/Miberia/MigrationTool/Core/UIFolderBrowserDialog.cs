using System.Windows.Forms;

namespace Miberia.MigrationTool.Core
{
    /// <summary>
    /// Folder picker over the Windows Forms dialog; ShowDialog is true only when the user confirms.
    /// </summary>
    public class UIFolderBrowserDialog : IFolderBrowserDialog
    {
        private readonly FolderBrowserDialog _dialog = new FolderBrowserDialog();

        public string SelectedPath
        {
            get { return _dialog.SelectedPath; }
            set { _dialog.SelectedPath = value; }
        }

        public bool ShowDialog()
        {
            return _dialog.ShowDialog() == DialogResult.OK;
        }

        public void Dispose()
        {
            _dialog.Dispose();
        }
    }
}
