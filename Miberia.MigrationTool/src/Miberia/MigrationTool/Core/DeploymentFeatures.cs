/*
 * Two static helpers for a ClickOnce-installed copy of the application: one reads a parameter from
 * the activation URL's query string, the other points the per-user Add/Remove Programs entry at an
 * icon file. Both do nothing outside a network deployment and catch every exception, logging it
 * through EventLogger instead of rethrowing, so callers never see a failure.
 */
using System;
using System.Collections.Specialized;
using System.Deployment.Application;
using System.IO;
using System.Web;
using Microsoft.Win32;
using Zenletia.Common.TaskController.Tools.EventLogger;

namespace Miberia.MigrationTool.Core
{
    internal class DeploymentFeatures
    {
        /// <summary>
        /// Returns the value of the first query-string parameter whose name equals key exactly
        /// (case-sensitive). It returns an empty string when the app is not network deployed, the
        /// URL has no such key, or parsing throws. For ?mode=x&amp;id=7, key "id" gives "7".
        /// </summary>
        internal static string GetQueryStringParameter(string key)
        {
            string result = string.Empty;
            NameValueCollection parameters = new NameValueCollection();

            try
            {
                if (ApplicationDeployment.IsNetworkDeployed)
                {
                    parameters = HttpUtility.ParseQueryString(ApplicationDeployment.CurrentDeployment.ActivationUri.Query);
                    if (parameters.HasKeys())
                    {
                        foreach (string parameterKey in parameters.AllKeys)
                        {
                            if (parameterKey == key)
                            {
                                result = parameters[parameterKey];
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EventLogger.Warning(ex);
            }

            return result;
        }

        internal static void SetAddRemoveProgramsIcon()
        {
            // IsFirstRun limits the registry write to the first launch after an install or update.
            if (ApplicationDeployment.IsNetworkDeployed && ApplicationDeployment.CurrentDeployment.IsFirstRun)
            {
                try
                {
                    string iconPath = Path.Combine(System.Windows.Forms.Application.StartupPath, "logo.ico");
                    if (!File.Exists(iconPath))
                    {
                        return;
                    }

                    RegistryKey uninstallKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
                    string[] subKeyNames = uninstallKey.GetSubKeyNames();
                    // Scans each per-user uninstall entry and stops at the first whose DisplayName
                    // matches, so only one entry gets the icon.
                    for (int i = 0; i < subKeyNames.Length; i++)
                    {
                        RegistryKey applicationKey = uninstallKey.OpenSubKey(subKeyNames[i], true);
                        object displayName = applicationKey.GetValue("DisplayName");
                        if (displayName != null && displayName.ToString() == "AssessmentWizard")
                        {
                            applicationKey.SetValue("DisplayIcon", iconPath);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    EventLogger.Error(ex);
                }
            }
        }
    }
}
