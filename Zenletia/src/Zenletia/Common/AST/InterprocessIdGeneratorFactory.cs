/*
 * Hands out blocks of numeric seeds that stay unique across processes on one machine. Each key
 * gets its own 17-byte control file in a folder and its own named mutex. GetNextSeed takes the
 * mutex, reads the stored seed, returns it, and stores that seed plus the generator's SetSize as
 * the next one. The file is opened with no sharing, so that lock also excludes other processes. If
 * the mutex cannot be opened outside Windows, the context remembers this and later calls retry on
 * that file lock alone until mutexTimeout runs out.
 */
using Microsoft.Extensions.Logging;
using Miberia.Common.IO;
using System;
using System.IO;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Zenletia.Common.AST
{
    public abstract class InterprocessIdGeneratorFactory : IdGeneratorFactory
    {
        /// <summary>
        /// Appended to the decimal key to form the control file name, e.g. key 3 with ".smid2"
        /// gives "3.smid2".
        /// </summary>
        private readonly string extension;

        private readonly string controlFolder;

        private readonly string mutexName;

        /// <summary>
        /// Bounds both the wait for the mutex in AcquireMutex and the total retry time on a locked
        /// file in AdvanceSeedWithoutMutex.
        /// </summary>
        private readonly TimeSpan mutexTimeout;

        /// <summary>
        /// Optional; when it is null, both report methods write through Trace instead.
        /// </summary>
        private readonly ILogger logger;

        private static readonly TimeSpan DefaultMutexTimeout = TimeSpan.FromSeconds(30);

        /// <summary>How often a wait for the mutex is reported; nothing is reported before this much time has passed.</summary>
        private static readonly TimeSpan MutexWaitNoticeInterval = TimeSpan.FromSeconds(5);

        protected InterprocessIdGeneratorFactory(string extension, string controlFolder, string mutexName)
            : this(extension, controlFolder, mutexName, DefaultMutexTimeout)
        {
        }

        protected InterprocessIdGeneratorFactory(
            string extension,
            string controlFolder,
            string mutexName,
            TimeSpan mutexTimeout,
            ILogger? logger = null)
        {
            this.extension = extension;
            this.controlFolder = controlFolder;
            this.mutexName = mutexName;
            this.mutexTimeout = mutexTimeout;
            this.logger = logger;
        }

        internal sealed override object CreateGeneratorContext(long key)
        {
            var fileName = key.ToString() + extension;
            // The "Global\" prefix puts the mutex in the machine-wide namespace on Windows. The
            // file name is part of the mutex name, so each key gets its own mutex and keys never
            // block one another.
            return new Context(fileName, "Global\\" + mutexName + "_" + fileName);
        }

        internal sealed override ulong GetNextSeed(IdGenerator generator, object context)
        {
            var idContext = (Context)context;
            var path = Path.Combine(controlFolder, idContext.Name);

            // Once the mutex has failed to open for this context, every later call skips it and
            // relies only on the file lock.
            if (idContext.MutexUnavailable)
            {
                return AdvanceSeedWithoutMutex(generator, path);
            }

            Mutex mutex;
            try
            {
                mutex = idContext.GetMutex();
            }
            catch (IOException e) when (!OperatingSystem.IsWindows())
            {
                // Outside Windows the named mutex may fail to open (e.g. one left behind by
                // another user). Remember that, so it is probed only once, and rely on the
                // control file's own lock instead.
                idContext.MutexUnavailable = true;
                ReportMutexUnavailable(idContext.MutexName, path, e);
                return AdvanceSeedWithoutMutex(generator, path);
            }

            // The mutex only serializes processes on this machine; the file lock inside
            // AdvanceSeed is what actually protects the control file (see AdvanceSeedWithoutMutex).
            // We still comply: a wait is made visible, and a wait that lasts too long becomes an
            // exception instead of a thread silently stuck inside GetNext().
            AcquireMutex(mutex, idContext.MutexName, path);
            try
            {
                // ReleaseMutex in the finally block also runs when AdvanceSeed throws.
                // AcquireMutex either returns with the mutex owned or throws before this try, so
                // the release always matches an ownership.
                return AdvanceSeed(generator, path);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// With FileShare.None, an open by a second process fails with IOException, and this loop
        /// retries every 20 ms. With a 30 s timeout that is about 1500 attempts; once waited
        /// reaches mutexTimeout, the filter fails and the IOException propagates.
        /// </summary>
        private ulong AdvanceSeedWithoutMutex(IdGenerator generator, string path)
        {
            var waited = TimeSpan.Zero;
            var retryInterval = TimeSpan.FromMilliseconds(20);
            while (true)
            {
                try
                {
                    return AdvanceSeed(generator, path);
                }
                catch (IOException) when (waited < mutexTimeout)
                {
                    Thread.Sleep(retryInterval);
                    waited += retryInterval;
                }
            }
        }

        /// <summary>
        /// Layout: bytes 0-7 hold the next seed (little-endian), byte 8 is the mode, and bytes 9-16
        /// hold a backup of the seed. Mode 'V' means bytes 0-7 are valid. Mode 'B' means an update
        /// was interrupted, so the backup is used. Example: the file holds 1000 with mode 'V' and
        /// SetSize is 100. The code copies 1000 to the backup, sets 'B', writes 1100 with 'V', and
        /// returns 1000.
        /// </summary>
        private static ulong AdvanceSeed(IdGenerator generator, string path)
        {
            ulong seed;
            var fileSystem = FileSystem.GetInstance();
            var buffer = new byte[17];
            if (!File.Exists(path))
            {
                seed = generator.GetInitialValue();
                SaveUInt64(buffer, 0, seed + generator.SetSize);
                buffer[8] = (byte)'V';

                // CreateNew fails with IOException if another process created the file first. On
                // the no-mutex path that failure is retried, and the retry then takes the
                // existing-file branch.
                using var fs = fileSystem.OpenFileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.WriteThrough, true);
                fs.Write(buffer, 0, buffer.Length);
            }
            else
            {
                // A buffer size of 1 with WriteThrough makes each Write below go out separately
                // and in order. The crash recovery through mode 'B' depends on that ordering.
                using var fs = fileSystem.OpenFileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.WriteThrough, false);

                // A control file of unexpected length (e.g. an empty one) is reinitialized.
                if (fs.Length != buffer.Length)
                {
                    seed = generator.GetInitialValue();
                    SaveUInt64(buffer, 0, seed + generator.SetSize);
                    buffer[8] = (byte)'V';
                    // Length 17 is forced before rewriting from position 0, so a longer damaged
                    // file is truncated as well.
                    fs.SetLength(buffer.Length);
                    fs.Position = 0;
                    fs.Write(buffer, 0, buffer.Length);
                    return seed;
                }

                int loaded = fs.Read(buffer, 0, buffer.Length);
                if (loaded != buffer.Length)
                {
                    throw ControlFileCorrupt(path);
                }
                seed = GetUInt64(buffer, 0);
                byte mode = buffer[8];
                if (mode == 'V')
                {
                    // The backup is written before the mode flips to 'B'. So whenever 'B' is seen
                    // on disk, bytes 9-16 already hold a complete seed.
                    SaveUInt64(buffer, 9, seed);
                    fs.Position = 9;
                    fs.Write(buffer, 9, 8);

                    buffer[8] = (byte)'B';
                    fs.Position = 8;
                    fs.Write(buffer, 8, 1);
                }
                else if (mode == 'B')
                {
                    // A previous update stopped after marking 'B'. Bytes 0-7 may be half-written,
                    // so the seed comes from the backup and the update is redone below.
                    seed = GetUInt64(buffer, 9);
                }
                else
                {
                    throw ControlFileCorrupt(path);
                }

                var next = seed + generator.SetSize;
                // The generator may adjust next by reference before it is stored.
                generator.ValidateNextValue(ref next);
                buffer[8] = (byte)'V';
                SaveUInt64(buffer, 0, next);
                fs.Position = 0;
                // Only bytes 0-8 are written, seed and mode 'V' together. The backup stays as it
                // is until the next update.
                fs.Write(buffer, 0, 9);
            }
            return seed;
        }

        /// <summary>
        /// Waits in slices of at most MutexWaitNoticeInterval and warns after each slice that times
        /// out. With a 30 s timeout, warnings come at 5, 10, 15, 20 and 25 s, and the exception
        /// comes at 30 s. With 12 s the slices are 5, 5 and 2, there are two warnings, and the
        /// exception comes at 12 s.
        /// </summary>
        private void AcquireMutex(Mutex mutex, string fullMutexName, string path)
        {
            var waited = TimeSpan.Zero;
            try
            {
                while (true)
                {
                    var untilTimeout = mutexTimeout - waited;
                    var untilNextNotice = MutexWaitNoticeInterval;
                    // The last slice is shortened so the total wait never passes mutexTimeout.
                    if (untilTimeout < MutexWaitNoticeInterval)
                        untilNextNotice = untilTimeout;

                    if (mutex.WaitOne(untilNextNotice))
                        return;

                    waited += untilNextNotice;
                    if (waited >= mutexTimeout)
                    {
                        throw new TimeoutException(
                            $"Timed out after {waited.TotalSeconds:0.#}s waiting for ID generator mutex '{fullMutexName}' " +
                            $"that guards '{path}'. Another process on this machine holds it; close other " +
                            "SnowConvert instances and retry.");
                    }
                    ReportMutexWait(fullMutexName, path, waited);
                }
            }
            catch (AbandonedMutexException)
            {
                // The previous owner died without releasing the mutex; ownership passes to this
                // thread, and the control file is still protected by its own file lock.
            }
        }

        private void ReportMutexWait(string fullMutexName, string path, TimeSpan waited)
        {
            if (logger != null)
                logger.LogWarning("Waiting for ID generator mutex '{MutexName}' that guards '{Path}' ({WaitedSeconds:0.#}s so far).", fullMutexName, path, waited.TotalSeconds);
            else
                Trace.TraceWarning("Waiting for ID generator mutex '{0}' that guards '{1}' ({2:0.#}s so far).", fullMutexName, path, waited.TotalSeconds);
        }

        private void ReportMutexUnavailable(string fullMutexName, string path, IOException exception)
        {
            if (logger != null)
                logger.LogWarning(exception, "ID generator mutex '{MutexName}' could not be opened; guarding '{Path}' with its file lock instead.", fullMutexName, path);
            else
                Trace.TraceWarning("ID generator mutex '{0}' could not be opened ({1}); guarding '{2}' with its file lock instead.", fullMutexName, exception.Message, path);
        }

        private static Exception ControlFileCorrupt(string path)
            => new InvalidOperationException("ID generator control file '" + path + "' is corrupt");

        /// <summary>
        /// Per-key state created by CreateGeneratorContext: the control file name, the full mutex
        /// name, the lazily opened mutex and the unavailability flag.
        /// </summary>
        private class Context
        {
            internal readonly string Name;

            private readonly string mutexName;

            /// <summary>
            /// Set at most once through Interlocked.CompareExchange, so every caller of this
            /// context shares one Mutex object.
            /// </summary>
            private Mutex mutex;

            internal Context(string name, string mutexName)
            {
                Name = name;
                this.mutexName = mutexName;
            }

            internal string MutexName => mutexName;

            /// <summary>
            /// Set once the mutex has been proven unopenable, so that re-probing it - and the error
            /// each probe would raise - happens exactly once per generator instead of once per
            /// GetNext() call.
            /// </summary>
            internal bool MutexUnavailable { get; set; }

            public Mutex GetMutex()
                => mutex ?? GetMutex(out _);

            /// <summary>
            /// Opens or creates the named mutex, retrying up to three times across both exception
            /// kinds together, sleeping 50, 100 and then 150 ms. A fourth failure propagates to the
            /// caller.
            /// </summary>
            public Mutex GetMutex(out bool createdNew)
            {
                var retries = 0;
                createdNew = true;
                while (true)
                {
                    try
                    {
                        Mutex? newMutex = null;
                        try
                        {
                            newMutex = new Mutex(false, mutexName, out createdNew);
                            // Off Windows, createdNew is forced to false, so the access-rule step
                            // and the UnauthorizedAccessException retry apply only on Windows.
                            createdNew = createdNew && RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
                            if (createdNew)
                            {
                                // Only the process that created the mutex adds the rule. It lets
                                // any authenticated user wait on the mutex and release it, so
                                // processes under other accounts can open it.
                                MutexSecurity mutexSecurity = newMutex.GetAccessControl();
                                mutexSecurity.AddAccessRule(new MutexAccessRule(
                                    new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                                    MutexRights.Synchronize | MutexRights.Modify, AccessControlType.Allow));
                                newMutex.SetAccessControl(mutexSecurity);
                            }
                            // If another thread published a mutex first, this one stays in
                            // newMutex and is disposed in the finally block. The method then
                            // returns the published mutex.
                            if (Interlocked.CompareExchange(ref mutex, newMutex, null) == null)
                            {
                                // Successfully assigned the new mutex.
                                newMutex = null;
                            }
                        }
                        finally
                        {
                            // If the new mutex was not assigned, it must be disposed of.
                            newMutex?.Dispose();
                        }
                    }
                    catch (UnauthorizedAccessException) when (!createdNew && retries++ < 3)
                    {
                        Thread.Sleep(50 * retries);
                        continue;
                    }
                    catch (IOException) when (retries++ < 3)
                    {
                        Thread.Sleep(50 * retries);
                        continue;
                    }
                    break;
                }
                return mutex;
            }
        }

        /// <summary>
        /// Reads eight bytes as a little-endian ulong. The check requires start+7 to be inside the
        /// buffer, so with 17 bytes, starts 0 and 9 are accepted.
        /// </summary>
        private static ulong GetUInt64(byte[] buffer, int start)
        {
            if (start < 0 || start + 7 >= buffer.Length)
            {
                throw new IndexOutOfRangeException();
            }
            unsafe
            {
                fixed (byte* bs = &buffer[start])
                {
                    return (ulong)(*bs) + ((ulong)bs[1] << 8) + ((ulong)bs[2] << 16) + ((ulong)bs[3] << 24) +
                           ((ulong)bs[4] << 32) + ((ulong)bs[5] << 40) + ((ulong)bs[6] << 48) + ((ulong)bs[7] << 56);
                }
            }
        }

        /// <summary>
        /// Writes value little-endian, least significant byte first, as the mirror of GetUInt64.
        /// Example: 0x0102 stores 0x02 and then 0x01, followed by six zero bytes.
        /// </summary>
        private static void SaveUInt64(byte[] buffer, int start, ulong value)
        {
            if (start < 0 || start + 7 >= buffer.Length)
            {
                throw new IndexOutOfRangeException();
            }
            unsafe
            {
                fixed (byte* bs = &buffer[start])
                {
                    *bs = (byte)(value);
                    bs[1] = (byte)(value >> 8);
                    bs[2] = (byte)(value >> 16);
                    bs[3] = (byte)(value >> 24);
                    bs[4] = (byte)(value >> 32);
                    bs[5] = (byte)(value >> 40);
                    bs[6] = (byte)(value >> 48);
                    bs[7] = (byte)(value >> 56);
                }
            }
        }

    }
}
