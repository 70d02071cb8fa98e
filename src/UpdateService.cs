/*
 * Keeps the plugin's update status for one host. It fetches a JSON version manifest, caches it in
 * a state file along with the check time and a skipped version, and answers page requests with a
 * status dictionary built from that cache. Every shared field is read and written under one lock.
 * EnsureInitialized loads the saved state and any recorded install result before the entry points
 * use them. For installs, StartInstall hands off to a background task that downloads to a partial
 * file, checks its hash and Authenticode signature, then starts a hidden PowerShell helper; the
 * helper waits for the host to exit, runs the installer silently and writes a result file that the
 * next initialization reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MiroNo.RhinoPlugin
{
    // ---------------------------------------------------------------------
    // Update service for the Rhino plugin.
    //
    // Once a version is confirmed:
    //   installed via the store  -> open the store page
    //   installed direct         -> download the signed installer, verify
    //                               its SHA-256 and that it carries the
    //                               company's signature, install it after
    //                               Rhino closes
    //   a plugin dev build       -> never installs itself
    //
    // Logging is opt-in: Log() is a no-op unless the debug-log flag file
    // exists.
    // ---------------------------------------------------------------------
    internal static class UpdateService
    {
        /// <summary>
        /// Key under the manifest's "hosts" object whose entry ReadManifest reads; also echoed as
        /// "host" in status replies.
        /// </summary>
        private const string HostKey = "rhino";
        private const string HostName = "Rhino";
        /// <summary>
        /// Process name the helper script polls with Get-Process; setup starts only once no process
        /// with this name remains.
        /// </summary>
        private const string HostProcessName = "Rhino";
        /// <summary>
        /// Installer files are named this prefix plus the version plus ".exe"; ReadInstallResult
        /// deletes every file matching prefix*.exe after a confirmed install.
        /// </summary>
        private const string InstallerFilePrefix = "MiroNo_Rhino_Setup_";

        /// <summary>
        /// Fixed manifest location, used unless a debug override file supplies another URL.
        /// </summary>
        private const string ManifestUrl = "https://vendor.example/plugin-versions.json";
        /// <summary>
        /// Last fallback for OpenPage, used when neither the channel nor the manifest gives a page,
        /// or when the chosen page fails IsAllowedPage.
        /// </summary>
        private const string DefaultDownloadPage = "https://vendor.example/downloads.html";

        // Installers may only be downloaded from here.
        private const string DownloadPrefix = "https://firebasestorage.googleapis.com/v0/b/example-bucket.firebasestorage.app/";

        // Publisher check on the downloaded installer, on top of the SHA-256 pin —
        // so tampering with the manifest can't smuggle a binary through either check.
        private const string ExpectedSigner = "GarbeNia LLC";

        /// <summary>
        /// Allow-list for OpenPage; a page URL must start with one of these, compared
        /// case-sensitively.
        /// </summary>
        private static readonly string[] PagePrefixes = {
            "https://vendor.example/",
            "https://www.vendor.example/",
            "https://apps.autodesk.com/",
            "https://www.food4rhino.com/"
        };

        /// <summary>Shown when this version is no longer supported.</summary>
        public const string RequiredMessage = "This version of MiroNo is no longer supported. Update to continue.";

        /// <summary>
        /// Staleness limit for StartBackgroundCheck; a check made 25 hours ago counts as stale, one
        /// made 23 hours ago does not.
        /// </summary>
        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);
        /// <summary>
        /// Covers the whole manifest request, since GetAsync with its default completion option
        /// waits until the body is buffered.
        /// </summary>
        private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(15);

        // Accepts "1", "1.2", "2.7.1", "2.7.1.0".
        // Anything else is ignored rather than compared as zeros.
        private static readonly Regex VersionPattern =
            new Regex(@"^\d{1,6}(\.\d{1,6}){0,3}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Exactly 64 hex digits, the length of a SHA-256 digest in hex; CanInstall refuses a
        /// manifest entry that fails it.
        /// </summary>
        private static readonly Regex Sha256Pattern =
            new Regex(@"^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// One shared client for manifest and installer requests; the 30-minute limit bounds a
        /// whole installer download, while the manifest request is cut shorter by its own token.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

        // Read once, when the class is initialized.
        private static readonly bool DebugMode = File.Exists(PluginPaths.DebugFlagFile);

        /// <summary>
        /// Lock for every mutable static field below; C# locks are reentrant, so BuildStatus can
        /// lock again when StartInstall calls it while already holding Gate.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Set before loading, so later EnsureInitialized calls return at once even when loading
        /// logged an error.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// Raw manifest text, kept unparsed and re-read through ReadManifest on each use; null
        /// until a fetch succeeds or the state file supplies one.
        /// </summary>
        private static string _manifestJson;
        /// <summary>
        /// UTC time of the last successful fetch; null means no check has succeeded, which both
        /// StartBackgroundCheck and the "status" op treat as stale.
        /// </summary>
        private static DateTime? _checkedAtUtc;
        private static string _checkState = "idle";      // idle | checking | ok | error
        /// <summary>
        /// User-facing text for the last failed check, cleared on success.
        /// </summary>
        private static string _checkError;
        /// <summary>
        /// Version the user chose to skip; it hides the offer only while it equals the manifest's
        /// latest version.
        /// </summary>
        private static string _skippedVersion;
        /// <summary>
        /// Last started check; CheckAsync returns it instead of starting another while it is still
        /// running.
        /// </summary>
        private static Task _checkTask;

        /// <summary>
        /// SetInstall refuses to move a cancelled install back to downloading or verifying.
        /// </summary>
        private static string _installState = "idle";    // idle | downloading | verifying | scheduled | installed | failed | cancelled
        /// <summary>
        /// Fraction from 0 to 1 while downloading with a known size, otherwise null.
        /// </summary>
        private static double? _installProgress;
        private static string _installMessage;
        /// <summary>
        /// Replaced for each install; cancelling it stops the download and the checks between
        /// download and scheduling.
        /// </summary>
        private static CancellationTokenSource _installCts;
        /// <summary>
        /// Helper process for the scheduled install, kept so CancelInstall can kill it while it
        /// waits.
        /// </summary>
        private static Process _installHelper;
        /// <summary>
        /// Running install task; StartInstall refuses a new run until it completes, even after a
        /// cancellation.
        /// </summary>
        private static Task _installTask;

        // ------------------------------------------------------------------ paths
        private static string AppDataDir { get { return PluginPaths.AppDataDir; } }
        /// <summary>
        /// Downloads go under local app data, while the state file lives in the plugin's app data
        /// folder.
        /// </summary>
        private static string LocalDataDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiroNo_Rhino");
        private static string UpdatesDir => Path.Combine(LocalDataDir, "updates");
        /// <summary>
        /// Persisted check state: last check time, cached manifest and skipped version.
        /// </summary>
        private static string StateFile => Path.Combine(AppDataDir, "update-check.json");
        /// <summary>
        /// Written by the helper script after setup ends, then consumed and deleted by
        /// ReadInstallResult.
        /// </summary>
        private static string ResultFile => Path.Combine(UpdatesDir, "install-result.txt");
        private static string LogFile => PluginPaths.LogFile;

        /// <summary>
        /// Computed on first use and cached for the life of the process.
        /// </summary>
        private static readonly Lazy<string> CurrentVersionValue = new Lazy<string>(ReadCurrentVersion);
        /// <summary>
        /// Detected once; a change to the debug channel file takes effect only after a restart.
        /// </summary>
        private static readonly Lazy<string> ChannelValue = new Lazy<string>(DetectChannel);

        private static string CurrentVersion => CurrentVersionValue.Value;

        private static string Channel => ChannelValue.Value;

        #region Entry points

        /// <summary>Start a background check when the last one is older than the check interval.</summary>
        public static void StartBackgroundCheck()
        {
            // Exceptions are caught and logged so a failure here can't break startup; the check
            // runs in the background and is not awaited.
            try
            {
                EnsureInitialized();
                bool stale;
                lock (Gate)
                {
                    // Example: last check at 08:00 UTC yesterday and now 09:00 UTC gives 25 hours,
                    // above the interval, so a new check starts.
                    stale = _checkedAtUtc == null || (DateTime.UtcNow - _checkedAtUtc.Value) > CheckInterval;
                }
                if (stale) CheckAsync();
            }
            catch (Exception ex) { Log("start failed: " + ex.Message); }
        }

        /// <summary>
        /// The host is closing: stop an in-flight download. Once the helper has
        /// been started it keeps running on its own — it waits for the host to close.
        /// </summary>
        public static void OnHostShutdown()
        {
            // Only the download token is cancelled; any error is ignored so shutdown continues.
            try { lock (Gate) { _installCts?.Cancel(); } } catch { }
        }

        /// <summary>True when this version is below the manifest's minimum supported version.</summary>
        public static bool IsUpdateRequired
        {
            get
            {
                try
                {
                    EnsureInitialized();
                    lock (Gate)
                    {
                        // The cached manifest is re-parsed on each read; with no manifest, or one
                        // without a valid minimum, the property is false.
                        ManifestInfo info = _manifestJson == null ? null : ReadManifest(_manifestJson, Channel);
                        string minimum = info?.Minimum;
                        return minimum != null && CompareVersions(minimum, CurrentVersion) > 0;
                    }
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Throws when this version is no longer supported.
        /// </summary>
        public static void ThrowIfUpdateRequired()
        {
            // When the required flag can't be computed the property reads false, so nothing is
            // thrown.
            if (IsUpdateRequired) throw new InvalidOperationException(RequiredMessage);
        }

        #endregion

        // -------------------------------------------------------- whole-page bridge ops

        /// <summary>
        /// Handle one update.* op from the page. Returns the reply
        /// payload; throwing yields an error reply the page can display.
        /// </summary>
        public static async Task<object> HandleBridgeAsync(JsonElement root)
        {
            // Loads saved state and any install result first, so every op sees them.
            EnsureInitialized();

            // A missing, non-string or null "op" is treated as "status".
            string op = root.TryGetProperty("op", out JsonElement o) && o.ValueKind == JsonValueKind.String
                ? o.GetString() ?? "status"
                : "status";

            switch (op)
            {
                case "status":
                    {
                        bool stale;
                        // Unlike StartBackgroundCheck this ignores the age of the last check: it
                        // starts one only when none has run in this session and none was recorded,
                        // and it returns without waiting.
                        lock (Gate) { stale = _checkTask == null && _checkedAtUtc == null; }
                        if (stale) CheckAsync();
                        return BuildStatus();
                    }

                case "check":
                    // Clearing the skip means an explicit check offers the latest version again
                    // even if the user skipped it.
                    lock (Gate) { _skippedVersion = null; }
                    // Joins a check already in flight; a failed check does not throw here but
                    // leaves checkState at "error".
                    await CheckAsync().ConfigureAwait(false);
                    // Saves even after a failed check so the cleared skip is persisted; a
                    // successful check has already saved once inside CheckCoreAsync.
                    SaveState();
                    return BuildStatus();

                case "skip":
                    {
                        // The version must be a string matching VersionPattern; it is not compared
                        // with the manifest's latest, so a skip has visible effect only while it
                        // equals that version.
                        string version = root.TryGetProperty("version", out JsonElement v) && v.ValueKind == JsonValueKind.String
                            ? v.GetString()
                            : null;
                        if (version == null || !VersionPattern.IsMatch(version))
                            throw new InvalidOperationException("There is no version to skip.");
                        lock (Gate) { _skippedVersion = version; }
                        SaveState();
                        return BuildStatus();
                    }

                case "install":
                    // Returns status at once; the download runs in the background and its progress
                    // appears in later status replies.
                    return StartInstall();

                case "cancelInstall":
                    return CancelInstall();

                case "openPage":
                    // A failure to open the page is not caught here, so it becomes an error reply.
                    OpenPage();
                    return BuildStatus();

                default:
                    throw new InvalidOperationException("Unknown update operation '" + op + "'.");
            }
        }

        // ------------------------------------------------------------ version check

        /// <summary>Start a check unless one is already in flight; returns the running task.</summary>
        private static Task CheckAsync()
        {
            // Checking and starting happen under the lock so two callers can't both start a fetch.
            lock (Gate)
            {
                // Reuses an unfinished task; a completed one, successful or not, is replaced.
                if (_checkTask != null && !_checkTask.IsCompleted) return _checkTask;
                _checkState = "checking";
                _checkTask = Task.Run(CheckCoreAsync);
                return _checkTask;
            }
        }

        private static async Task CheckCoreAsync()
        {
            try
            {
                // Resolved on each check, so a debug override file is read at check time.
                string url = ResolveManifestUrl();

                // The token source's timer starts here and cancels the request after
                // ManifestTimeout.
                using (CancellationTokenSource cts = new CancellationTokenSource(ManifestTimeout))
                using (HttpResponseMessage response = await Http.GetAsync(url, cts.Token).ConfigureAwait(false))
                {
                    // A non-success code such as 503 becomes an error; the catch below replaces
                    // its text with a general message.
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException($"The update server answered {(int)response.StatusCode}.");

                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    // Validate it's at least well-formed JSON before caching.
                    using (JsonDocument.Parse(json)) { }

                    // All four fields change together under the lock, so a status reply never
                    // pairs the new manifest with the old check state.
                    lock (Gate)
                    {
                        _manifestJson = json;
                        _checkedAtUtc = DateTime.UtcNow;
                        _checkState = "ok";
                        _checkError = null;
                    }

                    // SaveState takes its own snapshot and writes outside the lock.
                    SaveState();
                    Log("manifest fetched from " + url);
                }
            }
            catch (Exception ex)
            {
                // On failure the previous manifest and check time stay cached, so status still
                // reports the last known versions beside the error.
                lock (Gate)
                {
                    _checkState = "error";
                    // A timeout surfaces as OperationCanceledException, from which
                    // TaskCanceledException derives; every other failure, including malformed
                    // JSON, gets the connection message.
                    _checkError = ex is OperationCanceledException
                        ? "The update check timed out."
                        : "Couldn't reach the MiroNo update server.";
                }

                Log("check failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Where to check. Normally the public manifest host; in debug mode a
        /// test URL can be written to update-manifest-url.txt in the app data folder.
        /// </summary>
        private static string ResolveManifestUrl() => DebugUrlOverride("update-manifest-url.txt") ?? ManifestUrl;

        /// <summary>
        /// In debug mode, the first line of this file in the app data folder; null otherwise, or
        /// when that line is not a URL allowed here.
        /// </summary>
        internal static string DebugUrlOverride(string fileName)
        {
            // Outside debug mode no file is read and the result is always null.
            if (DebugMode)
            {
                // ReadFirstLine skips blank lines and lines starting with "#", so the first real
                // line is used.
                string url = ReadFirstLine(Path.Combine(AppDataDir, fileName));

                // The debug URL must be https or a local http address; anything else falls back to
                // the default.
                if (url != null && (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || IsLocalHttp(url)))
                    return url;
            }

            // Null tells the caller to use its built-in URL.
            return null;
        }

        // ----------------------------------------------------------- reply building

        private static Dictionary<string, object> BuildStatus()
        {
            // The whole reply is built under the lock, so versions, check state and install fields
            // come from one consistent snapshot.
            lock (Gate)
            {
                string current = CurrentVersion;
                string channel = Channel;
                // Store copies read the store block; direct and dev copies read the host's own
                // latest version.
                ManifestInfo info = _manifestJson == null ? null : ReadManifest(_manifestJson, channel);

                string latest = info?.Latest;
                string minimum = info?.Minimum;

                // Example: current "2.6.0", latest "2.7.1", minimum "2.5" gives updateAvailable
                // true and required false.
                bool updateAvailable = latest != null && CompareVersions(latest, current) > 0;
                bool required = minimum != null && CompareVersions(minimum, current) > 0;
                bool skipped = !required && updateAvailable && _skippedVersion != null
                    && CompareVersions(_skippedVersion, latest) == 0;

                // Reply shape read by the page; checkedAt uses the round-trip "o" format and notes
                // is an empty list rather than null.
                return new Dictionary<string, object>
                {
                    ["host"] = HostKey,
                    ["hostName"] = HostName,
                    ["current"] = current,
                    ["channel"] = channel,
                    ["checkState"] = _checkState,
                    ["checkedAt"] = _checkedAtUtc?.ToString("o", CultureInfo.InvariantCulture),
                    ["error"] = _checkError,
                    ["latest"] = latest,
                    ["minimumSupported"] = minimum,
                    ["updateAvailable"] = updateAvailable,
                    ["required"] = required,
                    ["skipped"] = skipped,
                    ["notes"] = info?.Notes ?? new List<string>(),
                    ["sizeLabel"] = info?.SizeLabel,
                    ["canInstall"] = CanInstall(channel, info) && (updateAvailable || required),
                    ["install"] = new Dictionary<string, object>
                    {
                        ["state"] = _installState,
                        ["progress"] = _installProgress,
                        ["message"] = _installMessage
                    }
                };
            }
        }

        private static bool CanInstall(string channel, ManifestInfo info)
        {
            // Self-install needs the direct channel and a manifest entry whose URL passes
            // IsAllowedDownload and whose SHA-256 is well formed; store and dev copies never
            // qualify.
            return channel == "direct"
                && info != null
                && info.Url != null && IsAllowedDownload(info.Url)
                && info.Sha256 != null && Sha256Pattern.IsMatch(info.Sha256);
        }

        // --------------------------------------------------------------- install

        private static object StartInstall()
        {
            ManifestInfo info;
            string version;
            CancellationToken token;

            // The guard, the manifest read and the state change share one lock, so two install
            // requests can't both pass the guard.
            lock (Gate)
            {
                // Only one install runs at a time. A repeated request returns the current status
                // instead of starting a second download, also while a cancelled run is still ending.
                if (_installState == "downloading" || _installState == "verifying"
                    || _installState == "installing" || _installState == "scheduled"
                    || (_installTask != null && !_installTask.IsCompleted))
                    return BuildStatus();

                // The manifest as it stands now is captured and handed to the task, so a later
                // refresh does not change the URL or hash in use.
                info = _manifestJson == null ? null : ReadManifest(_manifestJson, Channel);

                if (info?.Latest == null || !CanInstall(Channel, info))
                    throw new InvalidOperationException(
                        "This copy of MiroNo can't install updates itself. Use Download instead.");

                // Only a strictly newer latest version is installed; an equal or lower one throws.
                if (CompareVersions(info.Latest, CurrentVersion) <= 0)
                    throw new InvalidOperationException("You already have the latest version of MiroNo.");

                version = info.Latest;
                // The previous run's token source is disposed before a new one is made, so each
                // run has its own token.
                _installCts?.Dispose();
                _installCts = new CancellationTokenSource();
                token = _installCts.Token;
                // Set before the task starts, so the status returned just below already shows the
                // download.
                _installState = "downloading";
                _installProgress = 0;
                _installMessage = null;
            }

            // Started outside the lock; the task reports progress through SetInstall.
            _installTask = Task.Run(() => RunInstallAsync(info, version, token));
            return BuildStatus();
        }

        private static async Task RunInstallAsync(ManifestInfo info, string version, CancellationToken token)
        {
            // Example: version "2.7.1" gives the installer prefix plus "2.7.1.exe" in the updates
            // folder, downloaded first under that name with ".part" appended.
            string installer = Path.Combine(UpdatesDir, InstallerFilePrefix + version + ".exe");
            string partial = installer + ".part";

            try
            {
                Directory.CreateDirectory(UpdatesDir);

                // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
                // in chunks instead of buffered in memory.
                using (HttpResponseMessage response = await Http.GetAsync(
                    info.Url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException($"The download server answered {(int)response.StatusCode}.");

                    // Total bytes come from Content-Length, else from the manifest's sizeBytes;
                    // when both are missing total is 0 and no progress is reported.
                    long total = response.Content.Headers.ContentLength ?? info.SizeBytes;

                    using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream target = new FileStream(
                        partial, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                    {
                        byte[] buffer = new byte[81920];
                        long received = 0;
                        int read;

                        // Each read and write of up to 81,920 bytes takes the token, so a cancel
                        // stops the download within one chunk.
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                        {
                            await target.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                            received += read;

                            // Example: 40,960 of 81,920 bytes gives 0.5; Math.Min holds the value
                            // at 1 if more arrives than announced.
                            if (total > 0)
                                SetInstall("downloading", Math.Min(1.0, received / (double)total), null);
                        }
                    }
                }

                // Progress is cleared while hashing, since that step has no measured progress.
                SetInstall("verifying", null, "Checking the download…");
                token.ThrowIfCancellationRequested();

                // Hashed before the rename, so a file with the wrong bytes never appears under the
                // final installer name.
                string hash = Sha256Hex(partial);

                // The manifest hash may be upper or lower case; Sha256Hex yields lower case.
                if (!string.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The download didn't match its published checksum, so it was discarded.");

                // A file with the same name from an earlier run is removed so File.Move can take
                // its place.
                if (File.Exists(installer)) File.Delete(installer);
                File.Move(partial, installer);

                // Runs on the renamed file; a failure throws and the catch deletes that file.
                VerifySignature(installer);
                // A cancel that arrived during verification stops here, before any helper is
                // started.
                token.ThrowIfCancellationRequested();

                Process helper = ScheduleInstallOnExit(installer, version);

                // Stored so CancelInstall can kill the helper while it waits.
                lock (Gate) { _installHelper = helper; }

                // The helper is already waiting at this point; the message asks the user to close
                // the host.
                SetInstall("scheduled", null,
                    $"MiroNo {version} is ready. Close {HostName} to finish installing it.");
                Log("install scheduled for " + version);
            }
            catch (Exception ex)
            {
                bool cancelled = ex is OperationCanceledException;

                // The partial file always goes; the finished installer is not deleted on cancel,
                // only on other failures.
                TryDelete(partial);
                if (!cancelled) TryDelete(installer);

                // Other errors get a user-facing message through FriendlyError; the full exception
                // goes only to the debug log.
                SetInstall(cancelled ? "cancelled" : "failed", null,
                    cancelled ? "Update cancelled." : FriendlyError(ex));
                Log("install failed: " + ex);
            }
        }

        private static object CancelInstall()
        {
            lock (Gate)
            {
                // During download or verification the token is cancelled and the state is set at
                // once; when the task sees the cancellation its catch sets the same state.
                if (_installState == "downloading" || _installState == "verifying")
                {
                    _installCts?.Cancel();
                    _installState = "cancelled";
                    _installProgress = null;
                    _installMessage = "Update cancelled.";
                }
                else if (_installState == "scheduled")
                {
                    // Stop the helper waiting for the host to close; the update
                    // will simply be offered again.
                    try
                    {
                        // Kill can throw if the process ends between the check and the call, so
                        // errors are ignored.
                        if (_installHelper != null && !_installHelper.HasExited) _installHelper.Kill();
                    }
                    catch { }

                    // Only the helper is stopped; the downloaded installer stays in the updates
                    // folder.
                    _installHelper = null;
                    _installState = "cancelled";
                    _installProgress = null;
                    _installMessage = "Update cancelled. It will be offered again.";
                }
            }

            // In any other state, such as idle, failed or installed, nothing changes and the
            // current status is returned.
            return BuildStatus();
        }

        private static void SetInstall(string state, double? progress, string message)
        {
            lock (Gate)
            {
                // Keeps late progress reports from a cancelled download from overwriting the
                // cancelled state; other target states are applied normally.
                if (_installState == "cancelled" && (state == "downloading" || state == "verifying")) return;
                _installState = state;
                _installProgress = progress;
                _installMessage = message;
            }
        }

        private static void OpenPage()
        {
            string url;
            lock (Gate)
            {
                // Store copies try the store page first; a missing store URL or another channel
                // falls back to the manifest's download page, then to the default page.
                ManifestInfo info = _manifestJson == null ? null : ReadManifest(_manifestJson, Channel);
                url = Channel == "store" ? info?.StoreUrl : null;
                url = url ?? info?.DownloadPage ?? DefaultDownloadPage;
            }

            // The URL comes from downloaded data, so it must pass the page allow-list before it is
            // opened; a failing URL is replaced by the default page.
            if (!IsAllowedPage(url)) url = DefaultDownloadPage;

            // Shell execution hands the URL to the system's default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// Launch a PowerShell helper that waits for Rhino to close, then runs
        /// the signed installer silently and records the outcome. The next
        /// launch reads that result.
        /// </summary>
        private static Process ScheduleInstallOnExit(string installerPath, string version)
        {
            // Per-version setup log, passed to the installer's /LOG switch and reported in the
            // result file.
            string installLog = Path.Combine(UpdatesDir, "install-" + version + ".log");

            // A result left from an earlier run is removed first, so the next launch reads only
            // this install's outcome.
            TryDelete(ResultFile);

            StringBuilder script = new StringBuilder();
            // Errors inside the script don't stop it, so the result file is still written.
            script.AppendLine("$ErrorActionPreference = 'SilentlyContinue'");
            // Polls every 2 seconds until no process named after the host remains.
            script.AppendLine("while (Get-Process -Name " + PsQuote(HostProcessName) + " -ErrorAction SilentlyContinue) { Start-Sleep -Seconds 2 }");
            // Extra pause after the host exits, before setup starts.
            script.AppendLine("Start-Sleep -Seconds 3");
            // Stays -1 if Start-Process returns no process object; -2 marks an exception from
            // Start-Process; otherwise the installer's exit code is recorded.
            script.AppendLine("$code = -1");
            script.AppendLine("try {");
            // Runs setup silently, without message boxes or restart, and waits for it; every path
            // goes through PsQuote so a quote in a path can't end the literal.
            script.AppendLine("  $p = Start-Process -FilePath " + PsQuote(installerPath)
                + " -ArgumentList '/SILENT','/SUPPRESSMSGBOXES','/NORESTART'," + PsQuote("/LOG=\"" + installLog + "\"")
                + " -PassThru -Wait");
            script.AppendLine("  if ($p) { $code = $p.ExitCode }");
            script.AppendLine("} catch { $code = -2 }");
            // Writes three key=value lines, version, exitCode and log, in the format
            // ReadInstallResult parses.
            script.AppendLine("Set-Content -LiteralPath " + PsQuote(ResultFile) + " -Encoding UTF8 -Value @("
                + PsQuote("version=" + version) + ", ('exitCode=' + $code), " + PsQuote("log=" + installLog) + ")");

            // Full path to Windows PowerShell under the system directory, so no search through
            // PATH is involved.
            string powershell = Path.Combine(Environment.SystemDirectory,
                "WindowsPowerShell", "v1.0", "powershell.exe");
            // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the script needs no escaping on the command line.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script.ToString()));

            // No profile, non-interactive and hidden; the working directory is the updates folder.
            ProcessStartInfo startInfo = new ProcessStartInfo(powershell,
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + encoded)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = UpdatesDir
            };

            // Process.Start can return null; that becomes an error the install catch reports.
            return Process.Start(startInfo) ?? throw new InvalidOperationException("Couldn't start the update helper.");
        }

        /// <summary>PowerShell single-quoted literal.</summary>
        private static string PsQuote(string value) => "'" + value.Replace("'", "''") + "'";

        // ------------------------------------------------------------ verification

        private static string Sha256Hex(string path)
        {
            // Streams the file through the hash instead of loading it whole.
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                // Two lower-case hex digits per byte, so the 32-byte digest gives the 64-character
                // string compared with the manifest.
                foreach (byte b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        // WinTrust: chain and expiry, no UI, no revocation lookup.
        private static class WinTrust
        {
            /// <summary>
            /// Passed to WinVerifyTrust as the policy to verify against; copied to a local before
            /// each call because the API takes it by reference.
            /// </summary>
            private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

            /// <summary>
            /// Returns 0 when the file's signature verifies and a nonzero status otherwise.
            /// </summary>
            [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false)]
            private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

            private const uint WTD_UI_NONE = 2;
            private const uint WTD_REVOKE_NONE = 0;
            private const uint WTD_CHOICE_FILE = 1;
            private const uint WTD_STATEACTION_VERIFY = 1;
            private const uint WTD_STATEACTION_CLOSE = 2;
            private const uint WTD_REVOCATION_CHECK_NONE = 0x00000010;

            /// <summary>
            /// Marshals the path into unmanaged memory, runs a verify call then a close call with
            /// the same data, and reports true only for a zero verify result.
            /// </summary>
            public static bool IsSignatureValid(string path)
            {
                WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                    pcwszFilePath = path
                };

                // The native structure holds a pointer to this block, so it is allocated by hand
                // and freed in finally.
                IntPtr pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));

                try
                {
                    // False because the block is fresh, with no earlier content to free.
                    Marshal.StructureToPtr(fileInfo, pFileInfo, false);

                    WINTRUST_DATA data = new WINTRUST_DATA
                    {
                        cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                        dwUIChoice = WTD_UI_NONE,

                        // Revocation needs the network: a failed lookup would
                        // otherwise turn a valid installer into "couldn't check".
                        fdwRevocationChecks = WTD_REVOKE_NONE,

                        // The SHA-256 pin already fixes the exact bytes; the
                        // publisher identity is checked on top of it.
                        dwUnionChoice = WTD_CHOICE_FILE,
                        pFile = pFileInfo,
                        dwStateAction = WTD_STATEACTION_VERIFY,
                        dwProvFlags = WTD_REVOCATION_CHECK_NONE
                    };

                    Guid action = GenericVerifyV2;
                    int result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);

                    // The close call releases the state data the verify call kept in
                    // hWVTStateData; its result is ignored.
                    data.dwStateAction = WTD_STATEACTION_CLOSE;
                    WinVerifyTrust(IntPtr.Zero, ref action, ref data);

                    // Any nonzero status, such as an unsigned file or a broken chain, counts as
                    // invalid.
                    return result == 0;
                }
                finally
                {
                    // Frees the path string StructureToPtr allocated for the block before the
                    // block itself is freed.
                    Marshal.DestroyStructure(pFileInfo, typeof(WINTRUST_FILE_INFO));
                    Marshal.FreeHGlobal(pFileInfo);
                }
            }

            /// <summary>
            /// Field order and types mirror the native structure; cbStruct tells the API its size.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private struct WINTRUST_FILE_INFO
            {
                public uint cbStruct;
                [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
                public IntPtr hFile;
                public IntPtr pgKnownSubject;
            }

            /// <summary>
            /// Sequential layout mirroring the native structure; fields left unset stay zero.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct WINTRUST_DATA
            {
                public uint cbStruct;
                public IntPtr pPolicyCallbackData;
                public IntPtr pSIPClientData;
                public uint dwUIChoice;
                public uint fdwRevocationChecks;
                public uint dwUnionChoice;
                public IntPtr pFile;
                public uint dwStateAction;
                public IntPtr hWVTStateData;
                public IntPtr pwszURLReference;
                public uint dwProvFlags;
                public uint dwUIContext;
                public IntPtr pSignatureSettings;
            }
        }

        /// <summary>
        /// Two checks in order: WinTrust must accept the signature, then the signing certificate's
        /// subject simple name must equal ExpectedSigner exactly.
        /// </summary>
        private static void VerifySignature(string path)
        {
            if (!WinTrust.IsSignatureValid(path))
                throw new InvalidOperationException("The downloaded installer isn't validly signed, so it wasn't run.");

            string signer;

            try
            {
                // Reads the certificate that signed the file; the X509Certificate2 wrapper
                // provides GetNameInfo.
                using (X509Certificate cert = X509Certificate.CreateFromSignedFile(path))
                using (X509Certificate2 cert2 = new X509Certificate2(cert))
                    signer = cert2.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            }
            catch
            {
                // Any read failure becomes one user-facing message; the underlying exception is
                // not kept.
                throw new InvalidOperationException("The downloaded installer's signature couldn't be read, so it wasn't run.");
            }

            // Ordinal comparison, so a name differing only in case is refused.
            if (!string.Equals(signer, ExpectedSigner, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    $"The downloaded installer is signed by \"{signer}\", not {ExpectedSigner}, so it wasn't run.");
        }

        // ------------------------------------------------------------ housekeeping

        private static void EnsureInitialized()
        {
            // Runs once per process; later calls only take the lock and return.
            lock (Gate)
            {
                if (_initialized) return;
                _initialized = true;

                // Both loaders set fields directly because this method already holds Gate.
                LoadState();
                ReadInstallResult();
            }
        }

        private static void LoadState()
        {
            try
            {
                // A missing state file leaves the defaults: no manifest, no check time, idle.
                if (!File.Exists(StateFile)) return;

                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(StateFile)))
                {
                    JsonElement root = doc.RootElement;

                    string manifest = Str(root, "manifest");

                    if (manifest != null)
                    {
                        // A manifest that isn't valid JSON throws into the catch, which logs it
                        // and skips the rest of the file.
                        using (JsonDocument.Parse(manifest)) { }   // validate before caching
                        _manifestJson = manifest;
                    }

                    string checkedAt = Str(root, "checkedAt");

                    // Parses the round-trip "o" text SaveState writes, then converts to UTC in
                    // case it was read as local time.
                    if (checkedAt != null && DateTime.TryParse(checkedAt, CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out DateTime parsed))
                    {
                        _checkedAtUtc = parsed.ToUniversalTime();
                        // A loaded check time counts as a successful check, so status shows "ok"
                        // until a new check runs.
                        _checkState = "ok";
                    }

                    // A skipped version that doesn't match VersionPattern is dropped.
                    _skippedVersion = VersionOrNull(Str(root, "skippedVersion"));
                }
            }
            catch (Exception ex) { Log("state unreadable: " + ex.Message); }
        }

        private static void SaveState()
        {
            try
            {
                Dictionary<string, object> state;

                // Snapshot taken under the lock; the file is written outside it so disk I/O
                // doesn't hold Gate.
                lock (Gate)
                {
                    state = new Dictionary<string, object>
                    {
                        ["checkedAt"] = _checkedAtUtc?.ToString("o", CultureInfo.InvariantCulture),
                        ["manifest"] = _manifestJson,
                        ["skippedVersion"] = _skippedVersion
                    };
                }

                Directory.CreateDirectory(AppDataDir);
                // Null fields are written as JSON null, which Str reads back as null on the next
                // load; failures are only logged.
                File.WriteAllText(StateFile, JsonSerializer.Serialize(state));
            }
            catch (Exception ex) { Log("state not saved: " + ex.Message); }
        }

        /// <summary>
        /// Apply the install result the helper recorded on a previous run.
        /// The install only counts as done once the running version has
        /// reached the recorded one.
        /// </summary>
        private static void ReadInstallResult()
        {
            try
            {
                // Without a result file there is nothing to apply.
                if (!File.Exists(ResultFile)) return;

                Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (string line in File.ReadAllLines(ResultFile))
                {
                    int equals = line.IndexOf('=');
                    // Lines without "=", or starting with it, are ignored; keys are trimmed and
                    // matched case-insensitively, and a repeated key keeps its last value.
                    if (equals > 0) values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }

                // Deleted before acting on it, so a result is applied at most once even if the
                // steps below fail.
                File.Delete(ResultFile);

                values.TryGetValue("version", out string version);
                values.TryGetValue("log", out string logPath);
                // A missing or unparsable exit code counts as -1, a failure.
                int exitCode = values.TryGetValue("exitCode", out string codeText)
                    && int.TryParse(codeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
                    ? parsed
                    : -1;

                // Without a valid version the result can't be judged and is dropped.
                if (version == null || !VersionPattern.IsMatch(version)) return;

                // Example: setup exits 0 for "2.7.1"; if the plugin now reports 2.7.1 the install
                // counts as done, but if it still reports 2.6.0 the next branch reports that the
                // old plugin is loaded.
                if (exitCode == 0 && CompareVersions(CurrentVersion, version) >= 0)
                {
                    _installState = "installed";
                    _installMessage = "MiroNo was updated to " + version + ".";

                    // After a confirmed install, every downloaded installer matching the prefix is
                    // removed from the updates folder.
                    foreach (string stale in Directory.GetFiles(UpdatesDir, InstallerFilePrefix + "*.exe"))
                        TryDelete(stale);
                }
                else if (exitCode == 0)
                {
                    _installState = "failed";
                    _installMessage = $"Setup installed MiroNo {version}, but {HostName} is still loading {CurrentVersion}. Restart {HostName}; if it persists, reinstall from vendor.example.";
                }
                else
                {
                    // Any nonzero code, including the helper's -1 and -2, ends here with the code
                    // and, when known, the setup log path.
                    _installState = "failed";
                    _installMessage = $"The update to {version} didn't install (Setup exit code {exitCode})."
                        + (string.IsNullOrEmpty(logPath) ? "" : " Details: " + logPath);
                }
            }
            catch (Exception ex) { Log("install result unreadable: " + ex.Message); }
        }

        #region Manifest & version helpers

        /// <summary>
        /// A null field means the manifest gave no usable value; SizeBytes is 0 when unknown.
        /// </summary>
        private sealed class ManifestInfo
        {
            public string Latest;
            public string Minimum;
            public string Url;
            public string Sha256;
            public long SizeBytes;
            public string SizeLabel;
            public string StoreUrl;
            public string DownloadPage;
            public readonly List<string> Notes = new List<string>();
        }

        /// <summary>
        /// Returns null for unparsable JSON or a non-object root, and a partly filled object when
        /// the host's section is missing.
        /// </summary>
        private static ManifestInfo ReadManifest(string json, string channel)
        {
            try
            {
                // Expected shape: top-level downloadPage and notes, and under hosts the HostKey
                // entry holding minimumSupported, latest, a direct block with url, sha256,
                // sizeLabel and sizeBytes, and a store block with latest and url.
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    JsonElement root = doc.RootElement;
                    if (root.ValueKind != JsonValueKind.Object) return null;

                    ManifestInfo info = new ManifestInfo { DownloadPage = Str(root, "downloadPage") };

                    // Keeps at most 10 string notes, each cut to 300 characters; non-string notes
                    // are skipped and do not count toward the limit.
                    if (root.TryGetProperty("notes", out JsonElement notes) && notes.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement note in notes.EnumerateArray())
                            if (note.ValueKind == JsonValueKind.String && info.Notes.Count < 10)
                                info.Notes.Add(Truncate(note.GetString() ?? "", 300));

                    // Without a hosts object containing this host's object, only the download page
                    // and notes are returned.
                    if (!root.TryGetProperty("hosts", out JsonElement hosts)
                        || hosts.ValueKind != JsonValueKind.Object
                        || !hosts.TryGetProperty(HostKey, out JsonElement host)
                        || host.ValueKind != JsonValueKind.Object)
                        return info;

                    // The minimum applies to every channel; a value not matching VersionPattern
                    // becomes null and requires nothing.
                    info.Minimum = VersionOrNull(Str(host, "minimumSupported"));

                    // Store copies take version and page from the store block, so a direct release
                    // the store lacks is not offered to them.
                    if (channel == "store")
                    {
                        if (host.TryGetProperty("store", out JsonElement store) && store.ValueKind == JsonValueKind.Object)
                        {
                            info.Latest = VersionOrNull(Str(store, "latest"));
                            info.StoreUrl = Str(store, "url");
                        }
                    }
                    else
                    {
                        // Direct and dev copies share this branch; CanInstall later keeps dev
                        // copies from installing.
                        info.Latest = VersionOrNull(Str(host, "latest"));

                        if (host.TryGetProperty("direct", out JsonElement direct) && direct.ValueKind == JsonValueKind.Object)
                        {
                            info.Url = Str(direct, "url");
                            info.Sha256 = Str(direct, "sha256");
                            info.SizeLabel = Str(direct, "sizeLabel");

                            // Only an integer that fits in a long is taken; fractional or string
                            // values leave SizeBytes at 0.
                            if (direct.TryGetProperty("sizeBytes", out JsonElement size)
                                && size.ValueKind == JsonValueKind.Number && size.TryGetInt64(out long bytes))
                                info.SizeBytes = bytes;
                        }
                    }

                    return info;
                }
            }
            catch { return null; }
        }

        private static string ReadCurrentVersion()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            return version == null ? "0.0.0" : $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
        }

        /// <summary>
        /// direct | store | dev. A plugin under the app data "plugin" folder is
        /// "direct"; one under Rhino's packages folder is "store"; everything
        /// else — a dev build run in place — is "dev".
        /// </summary>
        private static string DetectChannel()
        {
            try
            {
                // In debug mode update-channel.txt can force one of the three channel names; any
                // other content is ignored.
                if (DebugMode)
                {
                    string forced = ReadFirstLine(Path.Combine(AppDataDir, "update-channel.txt"));
                    if (forced != null && (forced == "direct" || forced == "store" || forced == "dev")) return forced;
                }

                string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // An empty location, as for an assembly loaded from bytes, counts as dev.
                if (string.IsNullOrEmpty(pluginDir)) return "dev";

                // Full paths without trailing separators, so the comparisons below match whole
                // folder names.
                string normalized = Path.GetFullPath(pluginDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                string appDir = Path.GetFullPath(Path.Combine(AppDataDir, "plugin"))
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                // Direct covers the plugin folder itself or any folder below it; the separator
                // after appDir keeps a sibling such as "plugin2" from matching.
                if (normalized.Equals(appDir, StringComparison.OrdinalIgnoreCase)
                    || normalized.StartsWith(appDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return "direct";

                string packages = Path.GetFullPath(
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "McNeel", "Rhinoceros", "packages"))
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                // Store needs a folder below the packages folder; the packages folder itself does
                // not match.
                if (normalized.StartsWith(packages + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return "store";

                return "dev";
            }
            catch { return "dev"; }
        }

        internal static int CompareVersions(string a, string b)
        {
            int[] left = ParseVersion(a);
            int[] right = ParseVersion(b);

            for (int i = 0; i < left.Length; i++)
            {
                int cmp = left[i].CompareTo(right[i]);
                if (cmp != 0) return cmp;
            }

            return 0;
        }

        private static int[] ParseVersion(string value)
        {
            int[] parts = new int[4];
            // Text after "-" or "+" is dropped, so "1.2.3-beta" compares as 1.2.3; parts past the
            // fourth are ignored.
            string[] split = value.Split(new char[] { '-', '+' })[0].Split('.');

            for (int i = 0; i < parts.Length && i < split.Length; i++)
                int.TryParse(split[i], NumberStyles.None, CultureInfo.InvariantCulture, out parts[i]);

            return parts;
        }

        /// <summary>
        /// Applied to versions from the manifest, state and result files, so malformed text becomes
        /// null instead of being compared.
        /// </summary>
        private static string VersionOrNull(string value) =>
            value != null && VersionPattern.IsMatch(value) ? value : null;

        /// <summary>
        /// Null when the element isn't an object, the property is missing, or its value isn't a
        /// JSON string, such as a number or null.
        /// </summary>
        internal static string Str(JsonElement element, string name)
        {
            return element.ValueKind == JsonValueKind.Object
                && element.TryGetProperty(name, out JsonElement child)
                && child.ValueKind == JsonValueKind.String
                    ? child.GetString()
                    : null;
        }

        private static bool IsLocalHttp(string url)
        {
            return DebugMode && (
                url.StartsWith("http://localhost:", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("http://127.0.0.1:", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Case-sensitive prefix match against the fixed storage location; in debug mode local http
        /// URLs also pass.
        /// </summary>
        private static bool IsAllowedDownload(string url) =>
            url.StartsWith(DownloadPrefix, StringComparison.Ordinal) || IsLocalHttp(url);

        private static bool IsAllowedPage(string url)
        {
            foreach (string prefix in PagePrefixes)
                if (url.StartsWith(prefix, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Returns the first line that is non-blank after trimming and doesn't start with "#"; read
        /// errors yield null.
        /// </summary>
        private static string ReadFirstLine(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;

                foreach (string line in File.ReadAllLines(path))
                {
                    string trimmed = line.Trim();
                    if (trimmed.Length > 0 && !trimmed.StartsWith("#", StringComparison.Ordinal)) return trimmed;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Cuts by UTF-16 code units, keeping the first max of them.
        /// </summary>
        private static string Truncate(string value, int max) => value.Length <= max ? value : value.Substring(0, max);

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// InvalidOperationException messages come from this class's own checks and are shown as
        /// written; network and disk errors get plainer wording.
        /// </summary>
        private static string FriendlyError(Exception ex)
        {
            if (ex is InvalidOperationException) return ex.Message;
            if (ex is HttpRequestException) return "The download failed. Check your connection and try again.";
            if (ex is IOException || ex is UnauthorizedAccessException) return "Couldn't save the download: " + ex.Message;
            return ex.Message;
        }

        internal static void Log(string message, string source = "UPDATE")
        {
            // DebugMode is read once when the class is initialized, so creating the flag file
            // later enables logging only after a restart.
            if (!DebugMode) return;   // opt-in only

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                // Each line carries local time and a source tag; write errors are swallowed so
                // logging can't break an update step.
                File.AppendAllText(LogFile,
                    $"[{DateTime.Now:HH:mm:ss}] {source}: {message}{Environment.NewLine}");
            }
            catch { }
        }

        #endregion
    }
}
