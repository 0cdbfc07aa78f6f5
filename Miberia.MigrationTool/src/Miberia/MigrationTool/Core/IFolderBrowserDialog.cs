/*
 * Disposable folder-picker contract with a settable selected path and a boolean ShowDialog.
 */
using System;

namespace Miberia.MigrationTool.Core
{
    public interface IFolderBrowserDialog : IDisposable
    {
        string SelectedPath { get; set; }

        bool ShowDialog();
    }
}
