/*
 * Holds a folder path setting that the user can pick through the file system dialog service. It
 * validates the path for WPF's IDataErrorInfo checks: the value must be non-empty and free of
 * invalid path characters and '?'. A folder that does not exist yet passes only if its parent
 * folder exists and that parent's access control can be read. Error returns the same result as
 * validating Value.
 */
using System;
using System.Windows.Input;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Security.AccessControl;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using Zenletia.XMapStudio.Infrastructure.Services;
using System.IO;

namespace Zenletia.XMapStudio.Infrastructure.ViewModels
{
    public class PathConfigProperty : ConfigProperty, IDataErrorInfo
    {
        private IFileSystemDialogService _fileSystemDialogService;
        /// <summary>
        /// The constructor's handler sets this true on the first change notification of any
        /// property.
        /// </summary>
        private bool _propertyChanged = false;

        /// <summary>
        /// Resolves both services from the service locator, so XmlSerializer can create the
        /// property.
        /// </summary>
        public PathConfigProperty()
            : this(ServiceLocator.Current.GetInstance<IFileSystemDialogService>(), ServiceLocator.Current.GetInstance<IEventAggregator>())
        { }

        public PathConfigProperty(IFileSystemDialogService fileSystemDialogService, IEventAggregator eventAggregator)
            : base(eventAggregator)
        {
            SelectPathCommand = new DelegateCommand(SelectPath);
            _fileSystemDialogService = fileSystemDialogService;
            PropertyChanged += (sender, args) => _propertyChanged = true;
        }

        [XmlIgnore]
        public ICommand SelectPathCommand { get; private set; }

        public void SelectPath()
        {
            // The current Value seeds the dialog's starting folder; a null result means no choice
            // was made and leaves Value unchanged.
            string path = _fileSystemDialogService.ChooseFolder(Value);
            if (path != null)
                Value = path;            
        }

        #region IDataErrorInfo Members

        [XmlIgnore]
        public override String this[String columnName]
        {
            get
            {
                switch (columnName)
                {
                    // Only the "Value" column is validated; any other name falls through to return
                    // null.
                    case ("Value"):
                        //To validate the value is valid
                        if (String.IsNullOrEmpty(Value))
                            return Messages.PathView_PathRequired;

                        //Identify Invalid Path kind errors
                        char[] invalidFileChars = { '?' };
                        // '?' is checked separately, alongside the characters the platform reports
                        // as invalid in paths.
                        if (Value.IndexOfAny(Path.GetInvalidPathChars()) != -1 || Value.IndexOfAny(invalidFileChars) != -1)
                        {
                            return Messages.PathView_PathInvalid;
                        }

                        //Identify Security Problems for paths
                        if (!Directory.Exists(Value))
                        {
                            // For example, "C:\out\new" passes this check when "C:\out" exists,
                            // even though "new" does not.
                            if (checkOutputPath(Value))
                            {
                                try
                                {
                                    // The result is discarded; the call serves only as a probe,
                                    // and any exception is reported as an access problem.
                                    DirectorySecurity security = new DirectoryInfo(Path.GetDirectoryName(Value)).GetAccessControl();
                                }
                                catch (Exception)
                                {
                                    return Messages.PathView_PathInvalidAccess;
                                }
                            }
                            else
                            {
                                // Reached when the parent folder is missing, or when the path has
                                // no parent, such as a drive root that does not exist.
                                return Messages.PathView_PathInvalid;
                            }

                        }

                        break;
                }
                return (null);
            }
        }


        /// <summary>
        /// Returns true only when the path has a parent directory and that directory exists.
        /// Path.GetDirectoryName returns null for a root like "C:\".
        /// </summary>
        private bool checkOutputPath(string outputPath)
        {
            string dirpath = Path.GetDirectoryName(outputPath);

            if (dirpath == null)
            {
                return false;
            }
            else if (!System.IO.Directory.Exists(dirpath))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Each read reruns the full validation, including the disk checks.
        /// </summary>
        public override String Error
        {
            get { return (this["Value"]); }
        }
        #endregion
    }
}
