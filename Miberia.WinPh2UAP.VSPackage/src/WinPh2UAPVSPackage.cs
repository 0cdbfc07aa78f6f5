using System;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;
using Microsoft.Win32;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using System.Globalization;

using Miberia.WinPh2UAP.VSPackage;
using System.Windows;
using Miberia.WinPh2UAP.VSPackage.Classes;
using Miberia.MigrationTool;

namespace Miberia.WinPh2UAP.VSPackage
{
    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    ///
    /// The minimum requirement for a class to be considered a valid package for Visual Studio
    /// is to implement the IVsPackage interface and register itself with the shell.
    /// This package uses the helper classes defined inside the Managed Package Framework (MPF)
    /// to do it: it derives from the Package class that provides the implementation of the
    /// IVsPackage interface and uses the registration attributes defined in the framework to
    /// register itself and its components with the shell. These attributes tell the pkgdef creation
    /// utility what data to put into .pkgdef file.
    /// </summary>
    /// <remarks>
    /// To get loaded into VS, the package must be referred by &lt;Asset Type="Microsoft.VisualStudio.VsPackage" ...&gt; in .vsixmanifest file.
    /// </remarks>
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [InstalledProductRegistration("#110", "#112", "1.0", IconResourceID = 400)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [Guid(GuidList.guidVSPackage1PkgString)]
    [ProvideBindingPath()]
    [ProvideAutoLoad(UIContextGuids80.SolutionExists)]
    public sealed class WinPh2UAPVSPackage : Package
    {
        /// <summary>
        /// Default constructor of the package.
        /// Inside this method you can place any initialization code that does not require 
        /// any Visual Studio service because at this point the package object is created but 
        /// not sited yet inside Visual Studio environment. The place to do all the other 
        /// initialization is the Initialize method.
        /// </summary>
        public WinPh2UAPVSPackage()
        {
        }

        /////////////////////////////////////////////////////////////////////////////
        // Overriden Package Implementation

        #region Package Members

        /// <summary>
        /// Initialization of the package; this method is called right after the package is sited, so this is the place
        /// where you can put all the initialization code that rely on services provided by VisualStudio.
        /// </summary>
		protected override void Initialize()
		{
			// A failure here is shown to the user rather than escaping, since an exception from
			// Initialize would leave the package unloaded with no visible reason.
			try
			{
				// Must run before GetService so the package is sited and the service lookup can
				// succeed.
				base.Initialize();
                OleMenuCommandService menuCommandService =
                    GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
                // When the service is unavailable no command is registered and the menu item never
                // appears.
                if (menuCommandService != null)
                {
                    // The pair of command set GUID and command ID must match the entry in the
                    // command table resource, or the shell will not route the menu item here.
                    CommandID menuCommandID = new CommandID(GuidList.guidVSPackage1CmdSet, (int)PkgCmdIDList.cmdidMyCommand);
                    OleMenuCommand menuItem = new OleMenuCommand(MenuItemCallback, menuCommandID);
                    // Visibility is decided each time the shell queries the command, so it follows
                    // the current selection instead of being fixed at load.
                    menuItem.BeforeQueryStatus += ShowItem_BeforeQueryStatus;

                    menuCommandService.AddCommand(menuItem);
                }
            }
			catch (Exception ex)
			{
				// The caption names MenuItemCallback although this handler sits in Initialize, so
				// the text alone does not tell the two failure sites apart.
				IVsUIShell uiShell = (IVsUIShell)this.GetService(typeof(SVsUIShell));
				Guid clsid = Guid.Empty;
				int result;
                // ThrowOnFailure turns a failing HRESULT from the message box into an exception,
                // which would leave this catch block.
                ErrorHandler.ThrowOnFailure(uiShell.ShowMessageBox(0, ref clsid,
                   ex.Message, string.Format(CultureInfo.CurrentCulture, 
				   "Inside {0}.MenuItemCallback()", this.ToString()),
                    string.Empty,
					0, 
					OLEMSGBUTTON.OLEMSGBUTTON_OK,
					OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST, 
					OLEMSGICON.OLEMSGICON_CRITICAL,
					0, out result));
			}
		}

        #endregion

        /// <summary>
        /// This function is the callback used to hide where should be shown current menu option.
        /// </summary>
        private void ShowItem_BeforeQueryStatus(object sender, EventArgs e)
        {
            try
            {
                OleMenuCommand menuCommand = sender as OleMenuCommand;
                if (menuCommand != null)
                {
                    // Any exception from ShowItem propagates to the shell during the status query;
                    // the command's visibility is then left unchanged.
                    menuCommand.Visible =  ProjectInfo.ShowItem();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// This function is the callback used to execute a command when the a menu item is clicked.
        /// See the Initialize method to see how the menu item is associated to this function using
        /// the OleMenuCommandService service and the MenuCommand class.
        /// </summary>
        private void MenuItemCallback(object sender, EventArgs e)
        {
            try
            {
                // A new dialog is created on every click, so no state carries over between runs.
                MainWindow objMainWindow = new MainWindow();
                objMainWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // ShowModal blocks the shell until the dialog closes.
                objMainWindow.ShowModal();
            }
            catch (Exception ex)
            {
                IVsUIShell uiShell = (IVsUIShell)this.GetService(typeof(SVsUIShell));
                Guid clsid = Guid.Empty;
                int result;
                // Reports the error in the shell instead of letting it reach the shell's command
                // dispatcher.
                ErrorHandler.ThrowOnFailure(uiShell.ShowMessageBox(0, ref clsid,
                   ex.Message, string.Format(CultureInfo.CurrentCulture,
                   "Inside {0}.MenuItemCallback()", this.ToString()),
                    string.Empty,
                    0,
                    OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST,
                    OLEMSGICON.OLEMSGICON_CRITICAL,
                    0, out result));
            }
        }

    }
}
