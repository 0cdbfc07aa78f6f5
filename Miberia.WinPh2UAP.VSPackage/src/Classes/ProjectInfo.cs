/*
 * Decides whether the item currently selected in the shell is a project of an accepted type.
 * ShowItem reads the current selection from the selection monitor service and stores the selected
 * node's automation object, when it is a Project, in the shared static _prjItem.
 * GetProjectTypeGuids then asks the solution for that project's hierarchy and reads its
 * semicolon-separated aggregate type GUID list. isValidProject tests that list. The GetService
 * overloads query the project's DTE as a COM service provider, and every method rethrows
 * exceptions unchanged.
 */
using EnvDTE;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using Miberia.WinPh2UAP.VSPackage.Properties;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Miberia.WinPh2UAP.VSPackage.Classes
{
    public static class ProjectInfo
    {
        /// <summary>
        /// Shared by ShowItem and PrjItem and overwritten only when a hierarchy is selected, so
        /// with no hierarchy the previously stored project is checked again.
        /// </summary>
        private static Project _prjItem;
        public static Project PrjItem
        {
            get { return _prjItem; }
            set { _prjItem = value; }
        }

        public static bool ShowItem()
        {
            try
            {
                IVsMonitorSelection srvMonitorSelection = (IVsMonitorSelection)Package.GetGlobalService(typeof(SVsShellMonitorSelection));

                IntPtr hierarchyPtr = IntPtr.Zero;
                uint itemid = 0;
                IVsMultiItemSelect mis;
                IntPtr selectionContainerPtr;

                // mis and selectionContainerPtr are not used afterwards; only the hierarchy
                // pointer and itemid matter.
                srvMonitorSelection.GetCurrentSelection(out hierarchyPtr, out itemid, out mis, out selectionContainerPtr);
                IVsHierarchy hierarchy = hierarchyPtr == IntPtr.Zero ? null : Marshal.GetTypedObjectForIUnknown(hierarchyPtr, typeof(IVsHierarchy)) as IVsHierarchy;
                if (hierarchy != null)
                {
                    object pvar;
                    // hr is not checked, so a failed call leaves _prjItem as whatever `as Project`
                    // makes of pvar.
                    int hr = hierarchy.GetProperty(itemid, (int)__VSHPROPID.VSHPROPID_ExtObject, out pvar);
                    _prjItem = pvar as Project;
                    // Stays null when the selected node is not a project.
                    var strType = _prjItem != null ? _prjItem.Kind : null;
                }
                // Short-circuits so GetProjectTypeGuids never receives null.
                return _prjItem != null && isValidProject(ProjectInfo.GetProjectTypeGuids(_prjItem));
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// For "{X};{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}", the fixed GUID is found, and the
        /// result is true only if some segment, uppercased, is contained in ValidProjectTypes. An
        /// empty list fails the first test and returns false.
        /// </summary>
        private static bool isValidProject(string pProjectList)
        {
            try
            {
                if (!pProjectList.ToUpper().Contains("{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}"))
                {
                    return false;
                }
                var lstProjectTypeGuids = new List<string>();
                lstProjectTypeGuids.AddRange(pProjectList.Split(';'));
                return lstProjectTypeGuids.Where(x => Settings.Default.ValidProjectTypes.Contains(x.ToUpper())).Count() > 0;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns an empty string when the solution does not resolve the unique name. The cast to
        /// IVsAggregatableProject throws if the hierarchy lacks that interface.
        /// </summary>
        private static string GetProjectTypeGuids(Project pProj)
        {
            try
            {
                string projectTypeGuids = string.Empty;

                IVsHierarchy hierarchy = null;
                if(((IVsSolution)ProjectInfo.GetService(pProj.DTE, typeof(IVsSolution))).GetProjectOfUniqueName(pProj.UniqueName, out hierarchy) == 0)
                {
                    IVsAggregatableProject aggregatableProject = (IVsAggregatableProject)hierarchy;
                    aggregatableProject.GetAggregateProjectTypeGuids(out projectTypeGuids);
                }
                return projectTypeGuids;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private static object GetService(object pServiceProvider, System.Type pType)
        {
            try
            {
                return GetService(pServiceProvider, pType.GUID);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The same GUID serves as service id and interface id. A failure HRESULT throws, while
        /// success with a zero pointer returns null.
        /// </summary>
        private static object GetService(object pServiceProviderObject, Guid pGuid)
        {
            try
            {
                object result = null;
                IntPtr service = IntPtr.Zero;

                int hr = 0;
                Guid guidService = pGuid;
                Guid riid = guidService;
                hr = ((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)pServiceProviderObject).QueryService(ref guidService, ref riid, out service);
                if (hr != VSConstants.S_OK)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }
                else if (!service.Equals(IntPtr.Zero))
                {
                    result = Marshal.GetObjectForIUnknown(service);
                    // Releases the reference QueryService added; the runtime wrapper holds its
                    // own.
                    Marshal.Release(service);
                }

                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
