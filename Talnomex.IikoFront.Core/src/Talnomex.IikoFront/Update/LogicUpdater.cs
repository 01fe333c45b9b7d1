/*
 * Stages newer logic versions on disk from a remote manifest while the loaded version keeps
 * running. The timer set up by Start and the public CheckNow both go through CheckOnce, which
 * takes a named mutex and then runs CheckOnceLocked. That method fetches and validates the
 * manifest, compares its version with the newest local folder, downloads the zip into the staging
 * folder, checks its hash, extracts it with path checks and moves it to logic/<version>. Each
 * outcome becomes an UpdateCheckResult, and staging leftovers are deleted in a finally block.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Resto.Front.Api;

namespace Talnomex.IikoFront.Update
{
    /// <summary>
    /// OTA updater for the logic assembly. Every 6 hours, plus once shortly after startup, it
    /// asks <see cref="ManifestUrl"/> (a static file, no API involved) for the current logic
    /// version. When the server's version beats the newest folder already in <c>logic/</c>, it
    /// downloads the zip, checks its SHA-256 against the manifest, and unpacks it as a new
    /// <c>logic/&lt;version&gt;/</c> folder.
    ///
    /// The running logic is never touched: the new version is merely staged on disk and
    /// <see cref="LogicLoader"/> picks it up the next time iikoFront starts.
    ///
    /// The whole path is non-fatal: an HTTP error on the manifest, a bad manifest, an oversized
    /// zip or a SHA-256 mismatch all just log and leave the till running its current version.
    ///
    /// Coordination: every check takes a machine-wide named mutex before it reads the newest
    /// local folder, so the periodic timer and on-demand checks can never interleave
    /// (<see cref="TryTakeUpdateLock"/>). <see cref="CleanupAfterStartup"/> clears the staging
    /// folder and removes older logic folders, keeping one of them.
    /// </summary>
    internal sealed class LogicUpdater : IDisposable
    {
        // A static, unversioned file with version, download URL and checksum.
        public const string ManifestUrl = "https://updates.example/ikd-version.json";

        // Machine-wide (among iikoFront processes) lock so only one check runs at a time: the filesystem section "newest local version -> download into staging -> move into logic/<version>" is not otherwise atomic.
        private const string UpdateMutexName = "Local\\Talnomex.IikoFront.LogicUpdate";
        /// <summary>
        /// How long a check waits for the lock before it reports Busy; a second check that arrives
        /// during a download gives up after 2000 ms rather than queueing behind it.
        /// </summary>
        private const int UpdateLockWaitMilliseconds = 2000;

        // Staging folder inside logic\, where downloads are unpacked before being moved into place.
        private const string StagingFolderName = "staging";

        /// <summary>
        /// The manifest fetch gets 10 s and the zip download 120 s, each enforced by a
        /// CancellationTokenSource whose cancellation surfaces as an exception: FetchManifest
        /// catches it, while a download timeout reaches the catch in CheckNow or OnTimer.
        /// </summary>
        private const int ManifestTimeoutSeconds = 10;
        private const int DownloadTimeoutSeconds = 120;
        /// <summary>
        /// 20 * 1024 * 1024 = 20,971,520 bytes; DownloadTo compares the buffered body against this
        /// and throws before anything is written to disk.
        /// </summary>
        private const long MaxZipBytes = 20 * 1024 * 1024;
        /// <summary>
        /// Passed to Timer as due time and period: the first callback fires 30 s after Start, then
        /// one every 6 h.
        /// </summary>
        private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

        /// <summary>
        /// Supplies the logic root, the version folder listing and the loaded version; every path
        /// this class touches is derived from its LogicRootPath.
        /// </summary>
        private readonly LogicLoader loader;
        private readonly HttpClient http;
        /// <summary>
        /// Null when built through the one-argument constructor, so RunningVersion then falls back
        /// to loader.LoadedVersion.
        /// </summary>
        private readonly Version runningVersionOverride;
        /// <summary>
        /// Assigned only by Start and cleared by Dispose, so Dispose before Start simply finds no
        /// timer.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// 0 when idle, 1 while a timer callback runs a check; CheckNow does not look at it and
        /// relies on the mutex alone.
        /// </summary>
        private int checking; // re-entrancy guard for the background timer
        /// <summary>
        /// Volatile so a write made by Dispose is seen by timer threads; checks that start after it
        /// is set return Busy at once.
        /// </summary>
        private volatile bool disposed;

        /// <summary>
        /// Chains with a null override, so the loader's own loaded version decides AlreadyStaged.
        /// </summary>
        public LogicUpdater(LogicLoader loader)
            : this(loader, null)
        {
        }

        /// <summary>On-demand construction: <paramref name="runningVersion"/> stands in for the in-process logic version used to decide "already staged, restart needed".</summary>
        public LogicUpdater(LogicLoader loader, Version runningVersion)
        {
            // The loader is required because staging, target and cleanup paths all hang off it.
            if (loader == null) throw new ArgumentNullException(nameof(loader));
            this.loader = loader;
            runningVersionOverride = runningVersion;
            // The OR adds TLS 1.2 to the protocols the process already allows without removing
            // any; ServicePointManager settings apply to the whole process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // One HttpClient serves both manifest and zip requests and is disposed in Dispose;
            // timeouts are per call through tokens, not HttpClient.Timeout.
            http = new HttpClient();
            http.DefaultRequestHeaders.UserAgent.ParseAdd(
                "Talnomex-iikoFront-Loader/" + Assembly.GetExecutingAssembly().GetName().Version);
        }

        /// <summary>
        /// Staging sits under the logic root, so the final Directory.Move into
        /// logic/&lt;version&gt; stays on one volume, which Directory.Move requires.
        /// </summary>
        private string StagingRootPath => Path.Combine(loader.LogicRootPath, StagingFolderName);
        /// <summary>
        /// With an override set, the AlreadyStaged decision compares against the caller's version
        /// instead of the loader's.
        /// </summary>
        private Version RunningVersion => runningVersionOverride ?? loader.LoadedVersion;

        /// <summary>Removes the staging folder and all logic folders older than the loaded version except one.</summary>
        public void CleanupAfterStartup()
        {
            // Staging is removed as a whole, so leftovers of an interrupted check never survive a
            // restart; a failure here only logs and the version cleanup below still runs.
            try
            {
                if (Directory.Exists(StagingRootPath))
                {
                    Directory.Delete(StagingRootPath, true);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Talnomex.Updater: could not clear the staging folder. " + ex.Message);
            }

            try
            {
                Version loaded = loader.LoadedVersion;
                // Without a loaded version there is no reference point, so no folder is deleted.
                if (loaded == null) return;

                // Folders at or above the loaded version stay; among older ones the first that
                // ListVersionFolders yields is kept and each later one deleted. Example: loaded
                // 1.4 and a listing 1.4, 1.3, 1.2, 1.1 in that order keeps 1.4 and 1.3 and deletes
                // 1.2 and 1.1.
                bool keptOneOlder = false;
                foreach (LogicFolder folder in loader.ListVersionFolders())
                {
                    if (folder.Version >= loaded) continue;
                    if (!keptOneOlder)
                    {
                        keptOneOlder = true;
                        continue;
                    }

                    // Each deletion has its own try so one locked folder does not stop removal of
                    // the rest.
                    try
                    {
                        Directory.Delete(folder.Path, true);
                        PluginContext.Log.Info(string.Format("Talnomex.Updater: removed obsolete logic v{0}.", folder.Version));
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Warn(string.Format("Talnomex.Updater: could not remove logic v{0}. {1}", folder.Version, ex.Message));
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Talnomex.Updater: cleanup failed. " + ex.Message);
            }
        }

        public void Start()
        {
            // Timer callbacks run on thread-pool threads and can overlap when a check outlasts the
            // period; the checking flag handles that.
            timer = new Timer(OnTimer, null, FirstCheckDelay, CheckInterval);
            PluginContext.Log.Info(
                "Talnomex.Updater: watching " + ManifestUrl + " " +
                string.Format("(first check in {0:0}s, then every {1:0}h).", FirstCheckDelay.TotalSeconds, CheckInterval.TotalHours));
        }

        private void OnTimer(object state)
        {
            // Exchange returns the previous value: 1 means another timer callback is mid-check, so
            // this one leaves at once without touching the flag its owner will reset.
            if (Interlocked.Exchange(ref checking, 1) == 1) return;
            try
            {
                CheckOnce();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Talnomex.Updater: unhandled error during an update check.", ex);
            }
            finally
            {
                // Reset in finally so an exception cannot leave every later timer check skipped.
                Interlocked.Exchange(ref checking, 0);
            }
        }

        /// <summary>
        /// Returns the result to the caller; an exception that escapes CheckOnce, such as a
        /// download timeout, an HTTP error status or the size cap, becomes DownloadFailed with the
        /// exception message.
        /// </summary>
        public UpdateCheckResult CheckNow()
        {
            try
            {
                return CheckOnce();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Talnomex.Updater: unhandled error during a manual update check.", ex);
                return UpdateCheckResult.For(UpdateCheckStatus.DownloadFailed, null, null, ex.Message);
            }
        }

        private UpdateCheckResult CheckOnce()
        {
            // Busy doubles as the status for a disposed updater; the detail text tells the two
            // cases apart.
            if (disposed)
            {
                return UpdateCheckResult.For(UpdateCheckStatus.Busy, null, null, "updater disposed");
            }

            bool busy;
            // Three outcomes: a held mutex (released in finally), null with busy set (skip), or
            // null without busy (lock unusable, the check runs unlocked); ReleaseUpdateLock
            // accepts null.
            Mutex updateLock = TryTakeUpdateLock(out busy);
            if (busy)
            {
                PluginContext.Log.Info("Talnomex.Updater: another update check is already running; skipping this one.");
                return UpdateCheckResult.For(UpdateCheckStatus.Busy, null, NewestLocalVersionText());
            }

            try
            {
                return CheckOnceLocked();
            }
            finally
            {
                ReleaseUpdateLock(updateLock);
            }
        }

        private UpdateCheckResult CheckOnceLocked()
        {
            bool malformed;
            UpdateManifest manifest = FetchManifest(out malformed);
            // A null manifest means a transport or HTTP failure or an unreadable body; the
            // malformed flag from FetchManifest picks ManifestInvalid over NetworkError.
            if (manifest == null)
            {
                return UpdateCheckResult.For(
                    malformed ? UpdateCheckStatus.ManifestInvalid : UpdateCheckStatus.NetworkError,
                    null, NewestLocalVersionText(),
                    malformed ? "manifest body is not our JSON" : "manifest unreachable");
            }

            Version serverVersion;
            // Version.TryParse needs two to four numeric parts: "2.1.0" parses, while "2" or
            // "v2.1" end as ManifestInvalid.
            if (string.IsNullOrWhiteSpace(manifest.Version) || !Version.TryParse(manifest.Version.Trim(), out serverVersion))
            {
                PluginContext.Log.Warn("Talnomex.Updater: manifest version «" + manifest.Version + "» is not parseable; ignoring.");
                return UpdateCheckResult.For(UpdateCheckStatus.ManifestInvalid, null, NewestLocalVersionText(),
                    "unparseable manifest version «" + manifest.Version + "»");
            }

            Version newestLocal = NewestLocalVersion();
            // With no local folders, 0.0 makes any parseable server version count as newer.
            Version newestLocalOrZero = newestLocal ?? new Version(0, 0);
            string newestLocalText = newestLocal?.ToString();

            // Example: server 1.5, newest local 1.6, running 1.5 gives AlreadyStaged; running 1.6
            // gives UpToDate; a null running version always gives UpToDate here.
            if (serverVersion <= newestLocalOrZero)
            {
                Version running = RunningVersion;
                if (running != null && newestLocalOrZero > running)
                {
                    return UpdateCheckResult.For(UpdateCheckStatus.AlreadyStaged, serverVersion.ToString(), newestLocalText);
                }
                return UpdateCheckResult.For(UpdateCheckStatus.UpToDate, serverVersion.ToString(), newestLocalText);
            }

            string targetDir = Path.Combine(loader.LogicRootPath, serverVersion.ToString());
            // An existing folder with the target name is never overwritten or merged; the check
            // stops with DownloadFailed.
            if (Directory.Exists(targetDir))
            {
                return UpdateCheckResult.For(UpdateCheckStatus.DownloadFailed, serverVersion.ToString(), newestLocalText,
                    targetDir + " exists but holds no " + LogicLoader.CoreAssemblyFileName);
            }

            Uri zipUri;
            // Only an absolute https URL passes; http or a relative value ends as ManifestInvalid
            // before any download.
            if (!Uri.TryCreate(manifest.ZipUrl, UriKind.Absolute, out zipUri) || zipUri.Scheme != Uri.UriSchemeHttps)
            {
                PluginContext.Log.Warn("Talnomex.Updater: manifest zipUrl «" + manifest.ZipUrl + "» is not an https URL; ignoring.");
                return UpdateCheckResult.For(UpdateCheckStatus.ManifestInvalid, serverVersion.ToString(), newestLocalText, "zipUrl is not https");
            }

            // A missing hash becomes an empty string, which then fails the 64-character test.
            string expectedHash = (manifest.Sha256 ?? string.Empty).Trim();
            if (!IsSha256Hex(expectedHash))
            {
                PluginContext.Log.Warn("Talnomex.Updater: manifest sha256 is not 64 hex chars; ignoring.");
                return UpdateCheckResult.For(UpdateCheckStatus.ManifestInvalid, serverVersion.ToString(), newestLocalText, "sha256 is not 64 hex chars");
            }

            PluginContext.Log.Info(string.Format("Talnomex.Updater: v{0} available (newest local: {1}); downloading {2}.",
                serverVersion, newestLocalOrZero, zipUri));

            // Eight hex digits of a new Guid give each attempt its own names, <version>-<8
            // hex>.zip and <version>-<8 hex>, so an earlier attempt's leftovers are never reused.
            string suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
            string zipPath = Path.Combine(StagingRootPath, string.Format("{0}-{1}.zip", serverVersion, suffix));
            string extractDir = Path.Combine(StagingRootPath, string.Format("{0}-{1}", serverVersion, suffix));
            try
            {
                Directory.CreateDirectory(StagingRootPath);
                // Any HTTP error, timeout or size-cap exception escapes from here to the caller's
                // catch; the finally below still removes partial files.
                DownloadTo(zipUri, zipPath);

                string actualHash = Sha256Of(zipPath);
                // Sha256Of yields lowercase hex while the manifest may use uppercase, hence the
                // case-insensitive comparison.
                if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    PluginContext.Log.Error(string.Format("Talnomex.Updater: sha256 mismatch for v{0} ", serverVersion) +
                        "(expected " + expectedHash + ", got " + actualHash + "). Update discarded.");
                    return UpdateCheckResult.For(UpdateCheckStatus.HashMismatch, serverVersion.ToString(), newestLocalText,
                        "expected " + expectedHash + ", got " + actualHash);
                }

                ExtractZipSafely(zipPath, extractDir);
                // The core assembly must sit at the zip's root; one nested in a subfolder fails
                // this test.
                if (!File.Exists(Path.Combine(extractDir, LogicLoader.CoreAssemblyFileName)))
                {
                    PluginContext.Log.Error(string.Format("Talnomex.Updater: v{0} zip does not contain {1}. Update discarded.",
                        serverVersion, LogicLoader.CoreAssemblyFileName));
                    return UpdateCheckResult.For(UpdateCheckStatus.DownloadFailed, serverVersion.ToString(), newestLocalText,
                        "zip does not contain " + LogicLoader.CoreAssemblyFileName);
                }

                try
                {
                    // The move is the only step that changes logic/ itself; until it succeeds,
                    // everything written lives in staging.
                    Directory.Move(extractDir, targetDir);
                }
                catch (IOException) when (Directory.Exists(targetDir))
                {
                    // An IOException with the target now present means another process moved its
                    // copy first; ours is dropped in the finally block and the result is
                    // AlreadyStaged.
                    PluginContext.Log.Info(string.Format("Talnomex.Updater: v{0} was staged concurrently; dropping our copy.", serverVersion));
                    return UpdateCheckResult.For(UpdateCheckStatus.AlreadyStaged, serverVersion.ToString(), serverVersion.ToString());
                }

                PluginContext.Log.Info(
                    string.Format("Talnomex.Updater: v{0} staged. It will be applied at the next iikoFront start; ", serverVersion) +
                    "until then the till keeps running v" + (RunningVersion?.ToString() ?? "none") + ".");
                return UpdateCheckResult.For(UpdateCheckStatus.Downloaded, serverVersion.ToString(), serverVersion.ToString());
            }
            finally
            {
                // After a successful move extractDir no longer exists, so only the zip remains to
                // delete; on the other paths both are cleared, with errors ignored.
                TryDeleteFile(zipPath);
                TryDeleteDirectory(extractDir);
            }
        }

        private Version NewestLocalVersion()
        {
            Version newest = null;
            foreach (LogicFolder folder in loader.ListVersionFolders())
            {
                // A plain maximum over the listed folders, independent of listing order; null when
                // there are none.
                if (newest == null || folder.Version > newest)
                {
                    newest = folder.Version;
                }
            }
            return newest;
        }

        private string NewestLocalVersionText()
        {
            return NewestLocalVersion()?.ToString();
        }

        /// <summary>
        /// Takes the machine-wide update lock. Returns the held mutex, or null when the lock could not be
        /// used at all (the check then goes on without it). <paramref name="busy"/> is true when another
        /// check holds the lock.
        /// </summary>
        private static Mutex TryTakeUpdateLock(out bool busy)
        {
            // Stays false on every path except the WaitOne timeout below.
            busy = false;
            Mutex mutex;
            try
            {
                // initiallyOwned false creates or opens the named mutex without taking it;
                // ownership comes only from WaitOne.
                mutex = new Mutex(false, UpdateMutexName);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Talnomex.Updater: update lock unavailable (" + ex.GetType().Name + ": " + ex.Message + "); continuing without it.");
                return null;
            }

            try
            {
                if (mutex.WaitOne(UpdateLockWaitMilliseconds))
                {
                    return mutex;
                }
            }
            catch (AbandonedMutexException)
            {
                // AbandonedMutexException means the wait did succeed and this thread now owns the
                // mutex, so it is returned like a normal acquire.
                PluginContext.Log.Warn("Talnomex.Updater: the previous update check ended without releasing the lock; taking it over.");
                return mutex;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Talnomex.Updater: could not take the update lock (" + ex.GetType().Name + ": " + ex.Message + "); continuing without it.");
                TryDispose(mutex);
                return null;
            }

            // Reached only when WaitOne timed out, meaning another holder still has the lock.
            busy = true;
            TryDispose(mutex);
            return null;
        }

        private static void ReleaseUpdateLock(Mutex mutex)
        {
            if (mutex == null) return;
            try
            {
                // ReleaseMutex throws when the calling thread does not own the mutex; CheckOnce
                // waits and releases within one call on one thread, which meets that rule.
                mutex.ReleaseMutex();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Talnomex.Updater: could not release the update lock. " + ex.Message);
            }
            TryDispose(mutex);
        }

        /// <summary>
        /// Dispose errors are swallowed because the handle is being discarded on every path that
        /// calls this.
        /// </summary>
        private static void TryDispose(Mutex mutex)
        {
            try
            {
                mutex.Dispose();
            }
            catch
            {
            }
        }

        private UpdateManifest FetchManifest(out bool malformed)
        {
            // Stays false for transport and HTTP-status failures, so callers report those as
            // NetworkError.
            malformed = false;
            string body;
            try
            {
                // GetResult blocks the calling thread, a timer thread or CheckNow's caller, until
                // the response arrives or the 10 s token cancels it.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(ManifestTimeoutSeconds)))
                using (HttpResponseMessage response = http.GetAsync(ManifestUrl, cts.Token).GetAwaiter().GetResult())
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        PluginContext.Log.Warn(string.Format("Talnomex.Updater: manifest fetch returned HTTP {0}; running the local version.", (int)response.StatusCode));
                        return null;
                    }
                    body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Talnomex.Updater: manifest check failed (" + ex.GetType().Name + ": " + ex.Message + "); running the local version.");
                return null;
            }

            try
            {
                // DataContractJsonSerializer reads a stream, so the body is encoded as UTF-8
                // bytes; a null body is read as empty input.
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(body ?? string.Empty)))
                {
                    var manifest = (UpdateManifest)new DataContractJsonSerializer(typeof(UpdateManifest)).ReadObject(stream);
                    // Members without IsRequired that are absent from the JSON stay null, so a
                    // partial manifest deserializes and is caught by the version, URL and hash
                    // checks.
                    malformed = manifest == null;
                    return manifest;
                }
            }
            catch (Exception ex)
            {
                malformed = true;
                PluginContext.Log.Warn("Talnomex.Updater: manifest check failed (" + ex.GetType().Name + ": " + ex.Message + "); running the local version.");
                return null;
            }
        }

        private void DownloadTo(Uri uri, string path)
        {
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(DownloadTimeoutSeconds)))
            using (HttpResponseMessage response = http.GetAsync(uri, cts.Token).GetAwaiter().GetResult())
            {
                // A non-success status throws HttpRequestException, which ends the check through
                // the caller's catch.
                response.EnsureSuccessStatusCode();
                // The size cap is tested on the fully buffered byte array, after the whole body
                // has been read.
                byte[] bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                if (bytes.Length > MaxZipBytes)
                {
                    throw new InvalidOperationException(string.Format("update zip is {0} bytes, cap is {1}", bytes.Length, MaxZipBytes));
                }
                File.WriteAllBytes(path, bytes);
            }
        }

        /// <summary>Extracts every file entry, refusing entries whose path would land outside <paramref name="targetDir"/>.</summary>
        private static void ExtractZipSafely(string zipPath, string targetDir)
        {
            Directory.CreateDirectory(targetDir);
            // The trailing separator makes the prefix match only paths inside the folder: for
            // target C:\x\a, a sibling C:\x\ab\f would otherwise pass a plain StartsWith.
            string rootPrefix = Path.GetFullPath(targetDir + Path.DirectorySeparatorChar);
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Entries with an empty Name are directory entries; their folders are created
                    // as needed by the CreateDirectory below.
                    if (string.IsNullOrEmpty(entry.Name)) continue;

                    // GetFullPath resolves ".." segments, so an entry such as "../x.dll" resolves
                    // outside the target and throws, aborting the whole extraction.
                    string destination = Path.GetFullPath(Path.Combine(targetDir, entry.FullName));
                    if (!destination.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("zip entry escapes the target folder: " + entry.FullName);
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // Overwrite true lets a later entry with the same path replace an earlier one
                    // instead of throwing.
                    entry.ExtractToFile(destination, true);
                }
            }
        }

        private static string Sha256Of(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(stream);
                var builder = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    // "x2" gives two lowercase hex digits per byte, so the 32-byte hash becomes 64
                    // characters, matching IsSha256Hex.
                    builder.Append(b.ToString("x2"));
                }
                return builder.ToString();
            }
        }

        private static bool IsSha256Hex(string s)
        {
            // Either case is accepted here, since the comparison after download ignores case.
            if (s == null || s.Length != 64) return false;
            foreach (char c in s)
            {
                bool isHex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!isHex) return false;
            }
            return true;
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
            }
        }

        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path)) Directory.Delete(path, true);
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            // Set first so any check that starts after this point returns Busy instead of reaching
            // the HttpClient disposed below.
            disposed = true;
            Timer current = timer;
            timer = null;
            try
            {
                current?.Dispose();
            }
            catch
            {
            }
            http.Dispose();
        }
    }
}
