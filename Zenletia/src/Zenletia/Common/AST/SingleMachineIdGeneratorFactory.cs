using Miberia.Common.IO;
using System;
using System.IO;

namespace Zenletia.Common.AST
{
    /// <summary>
    /// Generates transient ids (which are likely to be kept for a long time) for a Single Machine.
    /// We protect access to a control file through a Mutex to serialize the "reading the control
    /// file, updating it and persisting it" phase. We maintain a control file per identifier
    /// (i.e., 1.smid2, 2.smid2, 3.smid2, ..., n.smid2), so we do not suffer from synchronization
    /// because the user is generating a big load of identifiers or creating multiple
    /// SnowConverts.
    /// </summary>
    public class SingleMachineIdGeneratorFactory : InterprocessIdGeneratorFactory
    {
        /// <summary>
        /// These control files are shared by every user on the machine.
        /// </summary>
        private const string Extension = ".smid2";

        private static readonly string controlFolder;

        /// <summary>
        /// Init runs once per type and fills controlFolder through its out parameter; the mutex
        /// name is its return value.
        /// </summary>
        private static readonly string mutexName = Init(out controlFolder);

        private static string Init(out string controlFolder)
        {
            FileSystem fileSystem = FileSystem.GetInstance();

            var settings = Config.Settings;
            var fullName = typeof(SingleMachineIdGeneratorFactory).FullName;
            controlFolder = settings?[fullName + ".ControlFolder"];
            if (string.IsNullOrEmpty(controlFolder))
            {
                // The machine-wide data folder is the preferred one. When it cannot be created
                // or written (e.g. no machine-wide write access), fall back to the user's local
                // data folder.
                var machineWideFolder = Path.GetFullPath(Path.Combine(fileSystem.GetCommonApplicationDataFolder(), "Miberia.NET", "CommonEF", "SingleMachineIdGenerator"));
                var userLocalFolder = Path.GetFullPath(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData, System.Environment.SpecialFolderOption.Create), "Miberia.NET", "CommonEF", "SingleMachineIdGenerator"));
                // Only the machine-wide folder is probed; the user fallback is created without
                // probing, and if creating it fails the type initializer throws.
                controlFolder = EnsureWritableControlFolder(machineWideFolder, userLocalFolder);
            }
            else
            {
                Directory.CreateDirectory(controlFolder);
            }

            // The configuration key is read as spelled, so settings must use this exact name.
            var mutexName = settings?[fullName + ".SemaphoneName"];
            if (string.IsNullOrEmpty(mutexName))
            {
                mutexName = "Miberia.NETSingleMachineIdGenerator";
            }
            return mutexName;
        }

        /// <summary>
        /// Returns <paramref name="preferredFolder"/> when it can be created and written, otherwise
        /// creates <paramref name="fallbackFolder"/> (without probing it) and returns it.
        /// Writability is probed with a temporary file rather than assumed from folder
        /// existence because ACLs, virtualization and read-only network shares all defeat existence
        /// checks.
        /// </summary>
        internal static string EnsureWritableControlFolder(string preferredFolder, string fallbackFolder)
        {
            if (TryCreateWritableControlFolder(preferredFolder))
                return preferredFolder;

            Directory.CreateDirectory(fallbackFolder);
            return fallbackFolder;
        }

        internal static bool TryCreateWritableControlFolder(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                // DeleteOnClose: unwritable-but-creatable folders (e.g. a read-only network share
                // that still allows CreateDirectory) must not accumulate probe litter.
                var probePath = Path.Combine(folder, Path.GetRandomFileName());
                // CreateNew on a random name avoids clobbering an existing file; DeleteOnClose
                // removes the probe when the stream is disposed.
                using (new FileStream(probePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SingleMachineIdGeneratorFactory"/> class.
        /// </summary>
        public SingleMachineIdGeneratorFactory()
            : base(Extension, controlFolder, mutexName)
        {
        }
    }
}
