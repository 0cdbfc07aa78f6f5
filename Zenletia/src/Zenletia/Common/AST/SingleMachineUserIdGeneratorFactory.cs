using System;
using System.IO;

namespace Zenletia.Common.AST
{
    /// <summary>
    /// Generates transient ids (which are likely to be kept for a long time) for a Single Machine and a Single User.
    /// We protect access to a control file through a Mutex to serialize the "reading the control
    /// file, updating it and persisting it" phase. We maintain a control file per identifier
    /// (i.e., 1.suid2, 2.suid2, 3.suid2, ..., n.suid2), so we do not suffer from synchronization
    /// because the user is generating a big load of identifiers or creating multiple
    /// SnowConverts.
    /// </summary>
    public class SingleMachineUserIdGeneratorFactory : InterprocessIdGeneratorFactory
    {
        /// <summary>
        /// These control files are separate per user, unlike the machine-wide ".smid2" files.
        /// </summary>
        private const string Extension = ".suid2";

        private static readonly string controlFolder;

        /// <summary>
        /// Both static fields are set when the type initializes, before any constructor runs.
        /// </summary>
        private static readonly string mutexName = Init(out controlFolder);

        private static string Init(out string controlFolder)
        {
            var settings = Config.Settings;
            var fullName = typeof(SingleMachineUserIdGeneratorFactory).FullName;
            controlFolder = settings?[fullName + ".ControlFolder"];
            if (string.IsNullOrEmpty(controlFolder))
            {
                // The user's local data folder is only looked up here; when it cannot be used,
                // ResolveDefaultControlFolder falls back to a user-specific folder under the
                // temp folder.
                controlFolder = ResolveDefaultControlFolder(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                    Path.GetTempPath(),
                    Environment.UserName);
            }
            else
            {
                // Explicitly configured folders are created as given.
                Directory.CreateDirectory(controlFolder);
            }

            var mutexName = settings?[fullName + ".SemaphoneName"];
            if (string.IsNullOrEmpty(mutexName))
            {
                mutexName = "Miberia.NETSingleMachineUserIdGeneratorFactory";
            }
            return mutexName;
        }

        /// <summary>
        /// The user's local data folder when it can be created and written, otherwise a folder
        /// under the temp folder keyed by the user name, so that every process of the user
        /// resolves the same folder. Warns when the preferred folder ends up unusable.
        /// </summary>
        internal static string ResolveDefaultControlFolder(string localApplicationDataFolder, string tempFolder, string userName)
        {
            var preferredFolder = Path.GetFullPath(Path.Combine(localApplicationDataFolder, "Miberia.NET", "CommonEF", "SingleMachineUserIdGeneratorFactory"));
            // The user name is put in the temp folder path so users sharing a temp folder on the
            // same machine never share counter files.
            var fallbackFolder = Path.GetFullPath(Path.Combine(tempFolder, "Miberia.NET-" + userName, "CommonEF", "SingleMachineUserIdGeneratorFactory"));

            var controlFolder = SingleMachineIdGeneratorFactory.EnsureWritableControlFolder(preferredFolder, fallbackFolder);
            // The comparison ignores case to match file systems that do, so the warning fires only
            // when the fallback was actually taken.
            if (!string.Equals(controlFolder, preferredFolder, StringComparison.OrdinalIgnoreCase))
            {
                System.Diagnostics.Trace.TraceWarning("ID generator control folder '{0}' is not writable; using '{1}' instead.", preferredFolder, controlFolder);
            }
            return controlFolder;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SingleMachineUserIdGeneratorFactory"/> class.
        /// </summary>
        public SingleMachineUserIdGeneratorFactory()
            : base(Extension, controlFolder, mutexName)
        {
        }
    }
}
