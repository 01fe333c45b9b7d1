using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Resto.Front.Api;

namespace Talnomex.IikoFront.Update
{
    /// <summary>
    /// The static version manifest published at <see cref="LogicUpdater.ManifestUrl"/>.
    /// </summary>
    [DataContract]
    internal sealed class UpdateManifest
    {
        [DataMember(Name = "version")] public string Version { get; set; }
        [DataMember(Name = "zipUrl")] public string ZipUrl { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
    }

    /// <summary>What a single update check resulted in.</summary>
    internal enum UpdateCheckStatus
    {
        /// <summary>Newest local version ≥ server's (or equal) — nothing to do.</summary>
        UpToDate,
        /// <summary>A newer version was downloaded, hash-checked, extracted and staged (activated at the next start).</summary>
        Downloaded,
        /// <summary>A newer version was already present locally (activated at the next start).</summary>
        AlreadyStaged,
        /// <summary>Manifest unreachable — the till never depended on it. (A non-JSON
        /// body — e.g. a captive portal's HTML — takes a separate path and is NOT this.)</summary>
        NetworkError,
        /// <summary>The manifest answered but is unusable: an https body that is not our version
        /// JSON (a captive portal's HTML), an unparseable version, or a bad zipUrl/sha256.</summary>
        ManifestInvalid,
        /// <summary>sha256 mismatch — the downloaded zip was discarded.</summary>
        HashMismatch,
        /// <summary>Download succeeded but extraction/verification of the new folder failed.</summary>
        DownloadFailed,
        /// <summary>Another updater already holds the cross-instance update lock (or the updater
        /// is disposed); this attempt was skipped untouched.</summary>
        Busy,
    }

    /// <summary>The outcome of one update check (<c>status</c> / <c>serverVersion</c> / <c>localVersion</c>).</summary>
    internal sealed class UpdateCheckResult
    {
        private UpdateCheckResult(UpdateCheckStatus status, string serverVersion, string newestLocalVersion, string technicalDetail)
        {
            Status = status;
            ServerVersion = serverVersion;
            NewestLocalVersion = newestLocalVersion;
            TechnicalDetail = technicalDetail;
        }

        public UpdateCheckStatus Status { get; }

        /// <summary>The manifest's version, null when no usable manifest was read.</summary>
        public string ServerVersion { get; }

        /// <summary>The newest logic version folder still present after the check (what the next start loads).</summary>
        public string NewestLocalVersion { get; }

        public string TechnicalDetail { get; }

        /// <summary>
        /// technicalDetail is null on success paths and carries the log-style reason on failures.
        /// </summary>
        public static UpdateCheckResult For(UpdateCheckStatus status, string serverVersion, string newestLocalVersion, string technicalDetail = null)
        {
            return new UpdateCheckResult(status, serverVersion, newestLocalVersion, technicalDetail);
        }
    }

    /// <summary>
    /// Background updater for the Talnomex loader: every six hours it asks the manifest at
    /// <see cref="ManifestUrl"/>; when the manifest names a version newer than the newest one
    /// under <c>logic\</c>, it downloads the zip, verifies its sha256 and extracts it into a new
    /// folder <c>logic\{X.Y.Z}\</c>. The new version is applied on the next iikoFront start; the
    /// running logic version is never hot-swapped. Older folders are removed by
    /// <see cref="CleanupAfterStartup"/>.
    /// </summary>
    /// <remarks>
    /// Every failure is logged and swallowed — the till must keep running the loaded version no
    /// matter how the update check fails. Uses plain <see cref="HttpClient"/> +
    /// <see cref="DataContractJsonSerializer"/>.
    /// </remarks>
    internal sealed class LogicUpdater : IDisposable
    {
        /// <summary>Static version manifest; the zip lives wherever the manifest says.</summary>
        public const string ManifestUrl = "https://updates.example/ikd-version.json";

        /// <summary>
        /// Cross-process update lock name. Several iikoFront instances on one machine may each load
        /// a loader, so two instances that boot together would otherwise run the check concurrently
        /// and race the staging folder / zip. A named system mutex serialises the whole
        /// check→stage cycle across processes.
        /// </summary>
        private const string UpdateMutexName = @"Local\Talnomex.IikoFront.LogicUpdate";

        /// <summary>How long a check waits for the update lock before giving up as busy — the cycle
        /// normally runs a few seconds, so anything longer means another updater is genuinely busy.</summary>
        private const int UpdateLockWaitMilliseconds = 2000;

        private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

        private const string StagingFolderName = "staging";
        private const int ManifestTimeoutSeconds = 10;
        private const int DownloadTimeoutSeconds = 120;
        /// <summary>
        /// 20 × 1024 × 1024 = 20,971,520 bytes.
        /// </summary>
        private const long MaxZipBytes = 20L * 1024 * 1024; // cap memory use.

        private readonly LogicLoader loader;
        private readonly HttpClient http;
        private readonly Version runningVersionOverride;

        private Timer timer;
        /// <summary>
        /// Only OnTimer sets and clears this flag, through Interlocked; 1 means a tick is inside
        /// CheckOnce.
        /// </summary>
        private int checking;           // non-zero while a timer-driven check is in progress
        private volatile bool disposed;

        public LogicUpdater(LogicLoader loader)
            : this(loader, null)
        {
        }

        // runningVersion — for tests: the version the "running logic" is deemed to have, instead of loader.LoadedVersion.
        public LogicUpdater(LogicLoader loader, Version runningVersion)
        {
            this.loader = loader ?? throw new ArgumentNullException("loader");
            runningVersionOverride = runningVersion;

            // Make sure the process may negotiate TLS 1.2 (adds to, never removes, whatever the
            // host already enabled).
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            http = new HttpClient();
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Talnomex-iikoFront-Loader/"
                + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
        }

        /// <summary>
        /// Keeping staging under the logic root keeps the final Directory.Move on one volume.
        /// </summary>
        private string StagingRootPath => Path.Combine(loader.LogicRootPath, StagingFolderName);

        private Version RunningVersion => runningVersionOverride ?? loader.LoadedVersion;

        /// <summary>
        /// After-startup housekeeping: discard leftover staging folders and remove version folders
        /// older than the loaded one, keeping the newest of them as a fallback. Never touches the
        /// version the loader is running.
        /// </summary>
        public void CleanupAfterStartup()
        {
            // Staging is cleared under the update lock: a busy lock means another instance is downloading into it.
            bool busy;
            var update = TryTakeUpdateLock(out busy);
            try
            {
                // When the lock is unavailable rather than busy, update is null and busy is false,
                // so staging is still cleared without the guard.
                if (!busy && Directory.Exists(StagingRootPath))
                    Directory.Delete(StagingRootPath, true);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Talnomex.Updater: could not clear the staging folder. " + ex.Message);
            }
            finally { ReleaseUpdateLock(update); }

            try
            {
                var loaded = loader.LoadedVersion;
                if (loaded == null) return; // fallback mode: keep everything — nothing else may be loadable either.

                // One step of slack: the loader falls back past an active version that fails to
                // load — that fallback folder must survive cleanup too.
                bool oneStepKept = false;
                foreach (var folder in loader.ListVersionFolders())
                {
                    // Only the first older folder in ListVersionFolders order survives; it is the
                    // newest older one only if the list comes newest first. For example, with 1.4
                    // loaded and folders listed as 1.5, 1.4, 1.3, 1.2: 1.5 and 1.4 are skipped,
                    // 1.3 is kept and 1.2 is deleted.
                    if (folder.Version >= loaded) continue;
                    if (!oneStepKept) { oneStepKept = true; continue; }
                    try
                    {
                        Directory.Delete(folder.Path, true);
                        PluginContext.Log.Info($"Talnomex.Updater: removed obsolete logic v{folder.Version}.");
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Warn($"Talnomex.Updater: could not remove logic v{folder.Version}. {ex.Message}");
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
            // The first tick comes after 30 s, then every 6 h. A tick that arrives while the
            // previous check is still running is skipped by OnTimer.
            timer = new Timer(OnTimer, null, FirstCheckDelay, CheckInterval);
            PluginContext.Log.Info(
                $"Talnomex.Updater: watching {ManifestUrl} (first check in {FirstCheckDelay.TotalSeconds:0}s, then every {CheckInterval.TotalHours:0}h).");
        }

        private void OnTimer(object state)
        {
            // Never let an unhandled exception escape a thread-pool callback.
            if (Interlocked.Exchange(ref checking, 1) == 1) return; // the previous tick is still running.
            try { CheckOnce(); }
            catch (Exception ex) { PluginContext.Log.Error("Talnomex.Updater: unhandled error during an update check.", ex); }
            finally { Interlocked.Exchange(ref checking, 0); }
        }

        /// <summary>
        /// Runs a single check/download cycle now (blocking) and returns what it did — the
        /// structured <see cref="UpdateCheckResult"/> (status, serverVersion, newest local version).
        /// Only one cycle runs at a time: a call that finds a check already in flight returns a
        /// "busy" result without touching anything. Never throws — failures land in the log as
        /// ordinary check results (<see cref="UpdateCheckStatus.DownloadFailed"/> /
        /// <see cref="UpdateCheckStatus.NetworkError"/> …).
        /// </summary>
        public UpdateCheckResult CheckNow()
        {
            try { return CheckOnce(); }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Talnomex.Updater: unhandled error during a manual update check.", ex);
                // Anything CheckOnce throws comes back as DownloadFailed, with no versions and the
                // exception message as the detail.
                return UpdateCheckResult.For(UpdateCheckStatus.DownloadFailed, null, null, ex.Message);
            }
        }

        private UpdateCheckResult CheckOnce()
        {
            // A disposed updater reports Busy, so callers get an ordinary result before the
            // disposed HttpClient is touched.
            if (disposed)
                return UpdateCheckResult.For(UpdateCheckStatus.Busy, null, null, "updater disposed");

            // The cross-process system mutex serialises updaters sharing the machine.
            bool busy;
            var update = TryTakeUpdateLock(out busy);
            if (busy)
            {
                PluginContext.Log.Info("Talnomex.Updater: another update check is already running; skipping this one.");
                // A busy result still carries the newest local version, which is what the next
                // start would load.
                return UpdateCheckResult.For(UpdateCheckStatus.Busy, null, NewestLocalVersionText());
            }
            try
            {
                return CheckOnceLocked();
            }
            finally
            {
                ReleaseUpdateLock(update);
            }
        }

        private UpdateCheckResult CheckOnceLocked()
        {
            bool manifestBodyMalformed;
            var manifest = FetchManifest(out manifestBodyMalformed);
            if (manifest == null)
                return UpdateCheckResult.For(manifestBodyMalformed ? UpdateCheckStatus.ManifestInvalid : UpdateCheckStatus.NetworkError,
                    null, NewestLocalVersionText(),
                    manifestBodyMalformed ? "manifest body is not our JSON" : "manifest unreachable");

            Version serverVersion;
            // TryParse needs at least major.minor, so "3" is rejected, as is anything with more
            // than four parts. Trim tolerates surrounding whitespace.
            if (string.IsNullOrWhiteSpace(manifest.Version) || !Version.TryParse(manifest.Version.Trim(), out serverVersion))
            {
                PluginContext.Log.Warn("Talnomex.Updater: manifest version «" + manifest.Version + "» is not parseable; ignoring.");
                return UpdateCheckResult.For(UpdateCheckStatus.ManifestInvalid, null, NewestLocalVersionText(),
                    "unparseable manifest version «" + manifest.Version + "»");
            }

            var newestLocal = NewestLocalVersion();
            var newestLocalText = newestLocal == null ? null : newestLocal.ToString();
            // Version compares component by component, and an absent component ranks below 0. So a
            // manifest "1.2" counts as older than a local "1.2.0" and yields UpToDate. With no
            // local folder at all, a server "0.0" also yields UpToDate.
            var newestLocalKnown = newestLocal ?? new Version(0, 0); // (0,0) is the "no folder" floor.
            if (serverVersion <= newestLocalKnown)
            {
                // The server version is not new relative to the newest local folder. But when a
                // newer version was already downloaded and staged (folder N+1 on disk) while the
                // loader is still running N (no restart yet), report it instead of UpToDate.
                var running = RunningVersion;
                // When nothing is running (RunningVersion null), the result is UpToDate even if
                // newer folders sit on disk.
                if (running != null && newestLocalKnown > running)
                    return UpdateCheckResult.For(UpdateCheckStatus.AlreadyStaged, serverVersion.ToString(), newestLocalText);
                return UpdateCheckResult.For(UpdateCheckStatus.UpToDate, serverVersion.ToString(), newestLocalText);
            }

            var target = Path.Combine(loader.LogicRootPath, serverVersion.ToString());
            if (Directory.Exists(target))
            {
                // A folder for the server version exists but holds no core DLL.
                return UpdateCheckResult.For(UpdateCheckStatus.DownloadFailed, serverVersion.ToString(), newestLocalText,
                    target + " exists but holds no " + LogicLoader.CoreAssemblyFileName);
            }

            Uri zipUri;
            // A relative URL, or any scheme other than https, is rejected before anything is
            // downloaded.
            if (!Uri.TryCreate(manifest.ZipUrl, UriKind.Absolute, out zipUri) || zipUri.Scheme != Uri.UriSchemeHttps)
            {
                PluginContext.Log.Warn("Talnomex.Updater: manifest zipUrl «" + manifest.ZipUrl + "» is not an https URL; ignoring.");
                return UpdateCheckResult.For(UpdateCheckStatus.ManifestInvalid, serverVersion.ToString(), newestLocalText, "zipUrl is not https");
            }

            // A missing sha256 becomes empty and then fails the 64-character check.
            var expectedSha = (manifest.Sha256 ?? string.Empty).Trim();
            if (!IsSha256Hex(expectedSha))
            {
                PluginContext.Log.Warn("Talnomex.Updater: manifest sha256 is not 64 hex chars; ignoring.");
                return UpdateCheckResult.For(UpdateCheckStatus.ManifestInvalid, serverVersion.ToString(), newestLocalText, "sha256 is not 64 hex chars");
            }

            PluginContext.Log.Info(
                $"Talnomex.Updater: v{serverVersion} available (newest local: {newestLocalKnown}); downloading {zipUri}.");

            // The random suffix keeps these names apart from leftovers of an interrupted run and
            // from an instance working without the lock. For example, v1.4.0 stages as
            // 1.4.0-3f9a0c21.zip and folder 1.4.0-3f9a0c21.
            var token = Guid.NewGuid().ToString("N").Substring(0, 8);
            var zipPath = Path.Combine(StagingRootPath, $"{serverVersion}-{token}.zip");
            var stagingDir = Path.Combine(StagingRootPath, $"{serverVersion}-{token}");
            // Exceptions from the download, hashing, extraction or move are not caught here. The
            // finally below still cleans up, and the caller reports the failure: CheckNow as
            // DownloadFailed, a timer tick only in the log.
            try
            {
                Directory.CreateDirectory(StagingRootPath);
                DownloadTo(zipUri, zipPath);

                var actualSha = Sha256Of(zipPath);
                // Sha256Of yields lowercase, while IsSha256Hex also accepts uppercase A-F from the
                // manifest, hence the case-insensitive compare.
                if (!string.Equals(actualSha, expectedSha, StringComparison.OrdinalIgnoreCase))
                {
                    PluginContext.Log.Error(
                        $"Talnomex.Updater: sha256 mismatch for v{serverVersion} (expected {expectedSha}, got {actualSha}). Update discarded.");
                    return UpdateCheckResult.For(UpdateCheckStatus.HashMismatch, serverVersion.ToString(), newestLocalText, "expected " + expectedSha + ", got " + actualSha);
                }

                ExtractZipSafely(zipPath, stagingDir);
                if (!File.Exists(Path.Combine(stagingDir, LogicLoader.CoreAssemblyFileName)))
                {
                    PluginContext.Log.Error(
                        $"Talnomex.Updater: v{serverVersion} zip does not contain {LogicLoader.CoreAssemblyFileName}. Update discarded.");
                    return UpdateCheckResult.For(UpdateCheckStatus.DownloadFailed, serverVersion.ToString(), newestLocalText, "zip does not contain " + LogicLoader.CoreAssemblyFileName);
                }

                try
                {
                    // Staging lives under the logic root, so this Move is a rename on one volume
                    // and the version folder appears complete in a single step. Directory.Move
                    // throws IOException when the target already exists, and the filter below
                    // turns that case into AlreadyStaged.
                    Directory.Move(stagingDir, target);
                }
                catch (IOException) when (Directory.Exists(target))
                {
                    // Lost a (rare) race with a concurrent updater instance — its folder is as good as ours.
                    PluginContext.Log.Info($"Talnomex.Updater: v{serverVersion} was staged concurrently; dropping our copy.");
                    // The other updater's folder now exists at target, so the newest local version
                    // equals the server version.
                    return UpdateCheckResult.For(UpdateCheckStatus.AlreadyStaged, serverVersion.ToString(), serverVersion.ToString());
                }
                // The new folder becomes active only at the next iikoFront start; older folders are
                // removed then by CleanupAfterStartup().
                PluginContext.Log.Info($"Talnomex.Updater: v{serverVersion} staged. It will be applied at the next iikoFront start; "
                    + $"until then the till keeps running v{loader.LoadedVersion?.ToString() ?? "none"}.");
                return UpdateCheckResult.For(UpdateCheckStatus.Downloaded, serverVersion.ToString(), serverVersion.ToString());
            }
            finally
            {
                // After a successful Move the staging folder no longer exists, so only the zip
                // remains to delete. On every early return or exception, both the zip and the
                // staging folder are removed.
                TryDeleteFile(zipPath);
                TryDeleteDirectory(stagingDir);
            }
        }

        private Version NewestLocalVersion()
        {
            Version newest = null;
            foreach (var folder in loader.ListVersionFolders())
                if (newest == null || folder.Version > newest) newest = folder.Version;
            return newest;
        }

        private string NewestLocalVersionText()
        {
            var newest = NewestLocalVersion();
            return newest == null ? null : newest.ToString();
        }

        /// <summary>
        /// Tries to take the cross-process update lock (<see cref="UpdateMutexName"/>) within
        /// <see cref="UpdateLockWaitMilliseconds"/>. Returns the held mutex, or null when
        /// busy/unavailable — check <paramref name="busy"/> to tell them apart: busy means another
        /// updater genuinely holds it (skip this check), while "unavailable" (exception other than
        /// contention) means proceed unguarded so an updater is never permanently disabled by a
        /// broken lock. An abandoned mutex — a previous updater exited without releasing — is taken
        /// over immediately (CLR throws <see cref="AbandonedMutexException"/>, which still leaves
        /// the calling thread owning the lock), so a stale lock never wedges updates.
        /// </summary>
        private static Mutex TryTakeUpdateLock(out bool busy)
        {
            busy = false;
            Mutex mutex;
            // The mutex is created unowned; ownership comes only from WaitOne. Disposing it on the
            // busy path therefore releases nothing that another process holds.
            try { mutex = new Mutex(false, UpdateMutexName); }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Talnomex.Updater: update lock unavailable (" + ex.GetType().Name + ": " + ex.Message + "); continuing without it.");
                return null;
            }

            try
            {
                // WaitOne returns false on timeout, which falls through to the busy path below.
                if (mutex.WaitOne(UpdateLockWaitMilliseconds))
                    return mutex;
            }
            catch (AbandonedMutexException)
            {
                // The previous holder died without releasing — ownership transfers to the calling
                // thread, so it is safe to go ahead with this check.
                PluginContext.Log.Warn("Talnomex.Updater: the previous update check ended without releasing the lock; taking it over.");
                return mutex;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Talnomex.Updater: could not take the update lock (" + ex.GetType().Name + ": " + ex.Message + "); continuing without it.");
                TryDispose(mutex);
                return null;
            }

            // Timed out — another updater holds it (normal contention, not an error).
            busy = true;
            TryDispose(mutex);
            return null;
        }

        private static void ReleaseUpdateLock(Mutex mutex)
        {
            if (mutex == null) return;
            // Mutex ownership belongs to a thread. ReleaseMutex has to run on the thread that took
            // the lock, so the whole locked cycle must stay synchronous on one thread.
            try { mutex.ReleaseMutex(); }
            catch (Exception ex) { PluginContext.Log.Warn("Talnomex.Updater: could not release the update lock. " + ex.Message); }
            TryDispose(mutex);
        }

        private static void TryDispose(Mutex mutex)
        {
            try { mutex.Dispose(); } catch { }
        }

        private UpdateManifest FetchManifest(out bool malformed)
        {
            malformed = false;
            string text;
            try
            {
                // The 10-second timeout covers both the request and the buffered body, because
                // GetAsync reads the content before it returns.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(ManifestTimeoutSeconds)))
                using (var response = http.GetAsync(ManifestUrl, cts.Token).GetAwaiter().GetResult())
                {
                    // A non-success status leaves malformed false, so it reports NetworkError, the
                    // same as a connection failure.
                    if (!response.IsSuccessStatusCode)
                    {
                        PluginContext.Log.Warn($"Talnomex.Updater: manifest fetch returned HTTP {(int)response.StatusCode}; running the local version.");
                        return null;
                    }
                    text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("Talnomex.Updater: manifest check failed (" + ex.GetType().Name + ": " + ex.Message + "); running the local version.");
                return null;
            }

            try
            {
                // GetBytes rejects null, hence the empty fallback. A body the serializer cannot
                // parse ends in the catch below as malformed.
                using (var memory = new MemoryStream(Encoding.UTF8.GetBytes(text ?? string.Empty)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(UpdateManifest));
                    var manifest = (UpdateManifest)serializer.ReadObject(memory);
                    // A null result counts as malformed. An object that lacks fields still parses,
                    // and the version check later rejects it.
                    malformed = manifest == null;
                    return manifest;
                }
            }
            catch (Exception ex)
            {
                malformed = true;
                // A 200-with-non-JSON body (e.g. a captive portal's HTML page) must report
                // ManifestInvalid, not NetworkError.
                PluginContext.Log.Warn("Talnomex.Updater: manifest check failed (" + ex.GetType().Name + ": " + ex.Message + "); running the local version.");
                return null;
            }
        }

        private void DownloadTo(Uri uri, string path)
        {
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(DownloadTimeoutSeconds)))
            using (var response = http.GetAsync(uri, cts.Token).GetAwaiter().GetResult())
            {
                response.EnsureSuccessStatusCode();
                // GetAsync buffers the whole body by default, so the timeout above covers the
                // entire download. A body over MaxZipBytes throws before anything is written to
                // disk.
                var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                if (bytes.Length > MaxZipBytes)
                    throw new InvalidOperationException($"update zip is {bytes.Length} bytes, cap is {MaxZipBytes}");
                File.WriteAllBytes(path, bytes);
            }
        }

        /// <summary>
        /// Extracts <paramref name="zipPath"/> into <paramref name="targetDir"/>, refusing any
        /// entry whose resolved path escapes the target folder (zip-slip guard).
        /// </summary>
        private static void ExtractZipSafely(string zipPath, string targetDir)
        {
            Directory.CreateDirectory(targetDir);
            // The trailing separator stops a sibling folder that shares the prefix from passing
            // the check. With target staging\1.4.0-ab12cd34, an entry resolving into
            // staging\1.4.0-ab12cd34x\ fails StartsWith.
            var fullTargetRoot = Path.GetFullPath(targetDir + Path.DirectorySeparatorChar);
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    // Entries ending in a slash have an empty Name. Their folders come from the
                    // CreateDirectory on each file's parent below.
                    if (string.IsNullOrEmpty(entry.Name)) continue; // directory entry ("…/") — created implicitly.
                    var destination = Path.GetFullPath(Path.Combine(targetDir, entry.FullName));
                    if (!destination.StartsWith(fullTargetRoot, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("zip entry escapes the target folder: " + entry.FullName);

                    var parent = Path.GetDirectoryName(destination);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    // Overwrite lets a later duplicate entry replace an earlier one instead of
                    // throwing.
                    entry.ExtractToFile(destination, true);
                }
            }
        }

        private static string Sha256Of(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                var hash = sha.ComputeHash(stream);
                var sb = new StringBuilder(hash.Length * 2);
                // 32 hash bytes, each written as two lowercase hex digits, give the 64 characters
                // that IsSha256Hex expects.
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static bool IsSha256Hex(string s)
        {
            // 64 = 32 bytes × 2 hex digits; the length check also rejects null and empty input.
            if (s == null || s.Length != 64) return false;
            foreach (var c in s)
            {
                var ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!ok) return false;
            }
            return true;
        }

        private static void TryDeleteFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        private static void TryDeleteDirectory(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
        }

        public void Dispose()
        {
            // This is set first so that any check starting afterwards returns Busy.
            disposed = true;
            var t = timer;
            timer = null;
            try { t?.Dispose(); } catch { }
            http.Dispose();
        }
    }
}
