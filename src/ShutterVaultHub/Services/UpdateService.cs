using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace ShutterVaultHub.Services
{
    /// <summary>
    /// Asks the update feed once a day. When it names a newer version, downloads that version's
    /// installer, checks it against the feed, waits for any running backup to finish and starts it.
    /// </summary>
    public sealed class UpdateService : IUpdateService, IDisposable
    {
        /// <summary>How often the feed is asked: once a day.</summary>
        public static readonly TimeSpan CheckEvery = TimeSpan.FromHours(24);

        private static readonly TimeSpan BackupPoll = TimeSpan.FromSeconds(30);

        /// <summary>How long to wait for the installer to close this app before the attempt counts as failed.</summary>
        private static readonly TimeSpan InstallerPatience = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Guards _working, which lets only one check or install run at a time.
        /// </summary>
        private readonly object _gate = new();
        private readonly IUpdateWorld _world;
        private readonly string _dir;
        private readonly Func<bool> _autoCheck;
        private readonly Func<bool> _autoInstall;
        private readonly Func<string> _feedOverride;
        private readonly string _publicKey;
        private readonly ILogger? _logger;
        private bool _working;
        private Timer? _timer;

        /// <summary>Where the update currently stands.</summary>
        public UpdateState State { get; private set; }

        /// <summary>The version of this very copy, as <see cref="UpdateFeed.Whole"/> numbers it.</summary>
        public Version Current { get; }

        /// <summary>The newer version the last check found, while it is on offer.</summary>
        public UpdateOffer? Offer { get; private set; }

        /// <summary>Raised after every change of <see cref="State"/>.</summary>
        public event EventHandler? Changed;

        /// <summary>Whether a window is open; decides how the app comes back after installing.</summary>
        public Func<bool>? WindowIsOpen { get; set; }

        /// <summary>
        /// Settings are read through lambdas on every use, so changes apply without a restart.
        /// </summary>
        public UpdateService(ILogger<UpdateService> logger, IConfigurationService config)
            : this(new UpdateWorld(() => config.GetPort()), DefaultFolder(),
                   UpdateFeed.Whole(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0)),
                   () => config.GetSettings().AutoCheckForUpdates,
                   () => config.GetSettings().AutoInstallUpdates,
                   () => config.GetSettings().UpdateFeedUrl,
                   logger)
        { }

        public UpdateService(IUpdateWorld world, string folder, Version current,
            Func<bool> autoCheck, Func<bool> autoInstall,
            Func<string>? feedOverride = null, ILogger? logger = null, string publicKey = UpdateFeed.PublicKey)
        {
            _world = world;
            _dir = folder;
            _publicKey = publicKey;
            // Normalized by Whole so that it compares evenly with feed versions.
            Current = UpdateFeed.Whole(current);
            _autoCheck = autoCheck;
            _autoInstall = autoInstall;
            // Without an override, FeedAddress always gives the default address.
            _feedOverride = feedOverride ?? (() => null!);
            _logger = logger;
        }

        /// <summary>Where the downloads and the notes are kept.</summary>
        public static string DefaultFolder()
        {
            // A non-blank SVHUB_SETTINGS_DIR moves the folder. Otherwise it lives under
            // LocalApplicationData.
            string? root = Environment.GetEnvironmentVariable("SVHUB_SETTINGS_DIR");
            return string.IsNullOrWhiteSpace(root)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ShutterVaultHub", "Updates")
                : Path.Combine(root, "Updates");
        }

        /// <summary>Where the feed is asked: the configured address when it is allowed, else the default one.</summary>
        public string FeedAddress()
        {
            string? o = _feedOverride();
            // An override that isn't allowed falls back to the default without any message.
            return string.IsNullOrWhiteSpace(o) || !UpdateFeed.IsAllowedAddress(o) ? UpdateFeed.Address : o.Trim();
        }

        /// <summary>Start checking — a minute after start-up, then once an hour.</summary>
        public void Start()
        {
            try
            {
                Directory.CreateDirectory(_dir);
                // This note is left by InstallAsync. Its presence means an install was attempted.
                // If the version was reached, the state is left as it is.
                string? pendingTo = ReadNote("pending_to");
                if (pendingTo != null)
                {
                    WriteNotes(n => { n.Remove("pending_to"); n.Remove("pending_from"); }); // done, either way
                    if (System.Version.TryParse(pendingTo, out Version? pending) && UpdateFeed.Whole(pending) > Current)
                        // The installer was started for a newer version and this copy is still older.
                        Set(UpdateState.CouldntInstall);
                }
                // Installers and partial downloads are cleared at every start. Each new install
                // downloads again or reuses a file only after it is checked whole.
                foreach (string stale in Directory.GetFiles(_dir, "ShutterVaultHub-Setup-*.exe")
                                       .Concat(Directory.GetFiles(_dir, "ShutterVaultHub-Setup-*.exe.part")))
                {
                    try { File.Delete(stale); } catch { /* left for the next start */ }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Updates: couldn't read what the last install left");
            }
            // The tick is fire-and-forget. TickAsync catches its own exceptions.
            _timer = new Timer(_ => _ = TickAsync(), null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(1));
        }

        /// <summary>One pass of the hourly loop: ask when due, and when allowed install.</summary>
        public async Task TickAsync()
        {
            try
            {
                // Turning checking off also stops automatic installs.
                if (!_autoCheck()) return;                    // switched off, and won't check
                // This is only an early exit. The lock is released before CheckAsync, which claims
                // the gate itself.
                lock (_gate)
                {
                    if (_working) return;                     // a check or an install is under way
                }

                // Once a day; a last ask the clock puts in the future counts as due.
                DateTime? asked = LastAsked();
                // Example: asked at 10:00 UTC yesterday and now 09:00 gives 23h, so not due. At
                // 10:00 it is due. An ask dated in the future is due at once, so a clock set back
                // can't stall checking.
                if (!asked.HasValue || _world.UtcNow - asked.Value >= CheckEvery || _world.UtcNow < asked.Value)
                    await CheckAsync();
                // Also installs an offer still Available from an earlier check.
                if (State == UpdateState.Available && _autoInstall()) await InstallAsync();
            }
            catch (Exception ex) { _logger?.LogWarning(ex, "Updates: the daily check failed"); }
        }

        /// <summary>Ask the feed, and reason what it says.</summary>
        public async Task CheckAsync()
        {
            if (!Enter()) return;                             // one at a time
            try
            {
                Set(UpdateState.Checking);
                // Noted before the answer, so a feed that can't be reached isn't asked every hour.
                WriteNotes(n => n["last_asked"] = _world.UtcNow.ToString("o"));
                string? json = await _world.FetchFeedAsync(FeedAddress());
                // Null covers both no answer and a feed that Read rejects against the public key.
                UpdateOffer? offer = UpdateFeed.Read(json, _publicKey);
                if (offer == null)
                {
                    _logger?.LogInformation("Updates: the feed couldn't be read ({Why})", json == null ? "no answer" : "not ours or not whole");
                    Set(UpdateState.CouldntCheck);
                    return;
                }
                // Only a feed that could be read counts as checked.
                WriteNotes(n => n["last_checked"] = _world.UtcNow.ToString("o"));
                // Only Available keeps an offer. Every other Set clears Offer.
                if (UpdateFeed.IsNewer(offer, Current)) Set(UpdateState.Available, offer);
                else Set(UpdateState.UpToDate);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Updates: check failed");
                Set(UpdateState.CouldntCheck);                // over for now; asked again at the next daily check
            }
            finally { Leave(); }
        }

        /// <summary>
        /// Download, wait for a backup, install, hand over. Downloading and waiting carry on
        /// with the machine doing its work; only the last step closes the app.
        /// </summary>
        public async Task InstallAsync()
        {
            UpdateOffer? offer = Offer;
            // Offer is read before Enter, so the check on State guards against an offer that is
            // already stale.
            if (offer == null || State != UpdateState.Available) return;
            if (!Enter()) return;
            try
            {
                Set(UpdateState.Installing, offer);
                Directory.CreateDirectory(_dir);
                // Start deletes files matching this name at the next launch.
                string file = Path.Combine(_dir, "ShutterVaultHub-Setup-" + UpdateFeed.Display(offer.Version) + ".exe");

                // After a failed download the feed is asked once more. A second download happens
                // only if the feed still offers something newer with a different URL or hash.
                if (!await _world.DownloadAsync(offer, file))
                {
                    // The feed may name another installer by now: that one is tried, once.
                    UpdateOffer? fresh = UpdateFeed.Read(await _world.FetchFeedAsync(FeedAddress()), _publicKey);
                    bool other = fresh != null && UpdateFeed.IsNewer(fresh, Current) && (fresh.Url != offer.Url || fresh.Sha256 != offer.Sha256);
                    if (other)
                    {
                        offer = fresh!;
                        Set(UpdateState.Installing, offer);
                        file = Path.Combine(_dir, "ShutterVaultHub-Setup-" + UpdateFeed.Display(offer.Version) + ".exe");
                    }
                    if (!other || !await _world.DownloadAsync(offer, file))
                    {
                        _logger?.LogWarning("Updates: the download of {Version} wasn't whole", offer.Version);
                        Set(UpdateState.CouldntInstall);
                        return;
                    }
                }

                // Waits for as long as the server reports a backup, with no upper bound. Each
                // round raises Changed again.
                while ((await _world.IsBackingUpAsync()) ?? false)   // none (or not knowable), it is run anyway
                {
                    Set(UpdateState.WaitingForBackup, offer);       // a backup is running — wait it out
                    await _world.DelayAsync(BackupPoll);
                }

                Set(UpdateState.Installing, offer);
                // Remembered, so the next start can tell whether the installer got there.
                WriteNotes(n => { n["pending_from"] = UpdateFeed.Display(Current); n["pending_to"] = UpdateFeed.Display(offer.Version); });
                bool open = true;
                try { open = WindowIsOpen?.Invoke() ?? true; }
                catch { /* if this cannot be asked, a window is assumed */ }
                _logger?.LogInformation("Updates: installing {Version}", offer.Version);
                // A false result only means the process could not be started.
                if (!_world.RunInstaller(file, open))
                {
                    WriteNotes(n => { n.Remove("pending_to"); n.Remove("pending_from"); });
                    Set(UpdateState.CouldntInstall);  // it could not be started — over for now
                    return;
                }
                // The installer closes this app; still running after this means it didn't.
                await _world.DelayAsync(InstallerPatience);
                WriteNotes(n => { n.Remove("pending_to"); n.Remove("pending_from"); });
                Set(UpdateState.CouldntInstall);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Updates: install failed");
                Set(UpdateState.CouldntInstall);
            }
            finally { Leave(); }
        }

        private bool Enter()
        {
            lock (_gate)
            {
                if (_working) return false;
                _working = true;
                return true;
            }
        }

        private void Leave()
        {
            lock (_gate) _working = false;
        }

        /// <summary>
        /// Sets Offer on every call, so omitting the offer clears it. Exceptions from handlers are
        /// swallowed.
        /// </summary>
        private void Set(UpdateState state, UpdateOffer? offer = null)
        {
            State = state;
            Offer = offer;
            try { Changed?.Invoke(this, EventArgs.Empty); }
            catch { /* a window that has gone away is not this check's problem */ }
        }

        // --------------------------------------------------------------- notes left behind

        // Kept beside the downloads.
        private string NotesFile => Path.Combine(_dir, "state.json");

        private JObject ReadNotes()
        {
            try
            {
                // DateParseHandling.None keeps timestamps as strings. Otherwise they would load as
                // Date tokens and ReadNote, which takes only strings, would return null.
                using var reader = new JsonTextReader(new StringReader(File.ReadAllText(NotesFile))) { DateParseHandling = DateParseHandling.None };
                return JObject.Load(reader);
            }
            catch { return new JObject(); }
        }

        private string? ReadNote(string name)
        {
            JToken? t = ReadNotes()[name];
            return t != null && t.Type == JTokenType.String ? (string)t! : null;
        }

        /// <summary>
        /// Read, change and rewrite the whole file. A failure is only logged, and the change is
        /// lost.
        /// </summary>
        private void WriteNotes(Action<JObject> change)
        {
            try
            {
                Directory.CreateDirectory(_dir);
                var n = ReadNotes();
                change(n);
                File.WriteAllText(NotesFile, n.ToString(Formatting.None));
            }
            catch (Exception ex) { _logger?.LogWarning(ex, "Updates: couldn't write state.json"); }
        }

        /// <summary>When the feed last gave an answer that could be read.</summary>
        public DateTime? LastChecked() => NoteTime("last_checked");

        /// <summary>
        /// When the feed was last asked, whether or not the answer could be read — or when it
        /// last answered, if that is later.
        /// </summary>
        public DateTime? LastAsked()
        {
            DateTime? asked = NoteTime("last_asked");
            DateTime? heard = NoteTime("last_checked");
            if (asked == null) return heard;
            // Takes the later of the two times, so a read answer never counts as older than the
            // last ask.
            return heard != null && heard > asked ? heard : asked;
        }

        private DateTime? NoteTime(string name)
        {
            // RoundtripKind keeps the "Z" of the "o" format, so these times stay UTC.
            if (!DateTime.TryParse(ReadNote(name), null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime t))
                return null;
            return t.ToUniversalTime();
        }

        public void Dispose() => _timer?.Dispose();
    }

    /// <summary>The ordinary regular World — the internet, the local server, DateTime.UtcNow.</summary>
    public sealed class UpdateWorld : IUpdateWorld
    {
        /// <summary>Name the feed is asked under.</summary>
        private const string Agent = "ShutterVaultHub-Updater";

        /// <summary>
        /// Shared by all calls. Each call sets its own deadline through a cancellation token: 20s
        /// for the feed, 45 minutes for a download, 4s for the busy check.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>The local server's port, read each time it is asked.</summary>
        private readonly Func<int> _port;

        public UpdateWorld(Func<int> port)
        {
            _port = port;
        }

        public DateTime UtcNow => DateTime.UtcNow;

        public Task DelayAsync(TimeSpan time) => Task.Delay(time);

        public async Task<string?> FetchFeedAsync(string address)
        {
            if (!UpdateFeed.IsAllowedAddress(address)) return null; // only ever sent to allowed addresses
            try
            {
                using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                using var request = new HttpRequestMessage(HttpMethod.Get, address);
                request.Headers.UserAgent.ParseAdd(Agent);
                // No-cache asks intermediate caches for a fresh copy of the feed.
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                if (!response.IsSuccessStatusCode) return null;
                // The feed is a single line of JSON; anything over 64 KiB is not it.
                if (response.Content.Headers.ContentLength is > 65_536) return null;
                string text = await response.Content.ReadAsStringAsync(cancel.Token);
                return text.Length > 65_536 ? null : text;
            }
            catch { return null; }
        }

        public async Task<bool> DownloadAsync(UpdateOffer offer, string toFile)
        {
            if (!UpdateFeed.IsAllowedAddress(offer.Url)) return false;   // only ever from allowed addresses
            try
            {
                // An installer already on disk that matches size and hash is reused without
                // downloading.
                if (File.Exists(toFile) && await IsWholeAsync(toFile, offer)) return true;   // already here whole
                // Writing to .part and moving it afterwards means the final name only ever holds a
                // file that passed IsWholeAsync.
                string part = toFile + ".part";
                using var cancel = new CancellationTokenSource(TimeSpan.FromMinutes(45));
                using (var request = new HttpRequestMessage(HttpMethod.Get, offer.Url))
                {
                    request.Headers.UserAgent.ParseAdd(Agent);
                    using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                    if (!response.IsSuccessStatusCode) return false;
                    await using (Stream from = await response.Content.ReadAsStreamAsync(cancel.Token))
                    await using (var to = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
                    {
                        var buffer = new byte[64 * 1024];
                        long total = 0;
                        int n;
                        while ((n = await from.ReadAsync(buffer, cancel.Token)) > 0)
                        {
                            total += n;
                            // Stops as soon as the download passes the size the feed gave. The
                            // partial file is removed at the next start.
                            if (total > offer.Size) return false;   // more than the feed said
                            await to.WriteAsync(buffer.AsMemory(0, n), cancel.Token);
                        }
                    }
                }
                if (!await IsWholeAsync(part, offer)) { try { File.Delete(part); } catch { } return false; }
                File.Move(part, toFile, overwrite: true);
                return true;
            }
            catch { return false; }
        }

        /// <summary>SHA256 and size match the feed — checked before anything downloaded is run.</summary>
        public static async Task<bool> IsWholeAsync(string file, UpdateOffer offer)
        {
            var info = new FileInfo(file);
            if (!info.Exists || info.Length != offer.Size) return false;
            await using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
            using var sha = System.Security.Cryptography.SHA256.Create();
            byte[] hash = await sha.ComputeHashAsync(stream);
            // Convert.ToHexString gives uppercase, so the feed's hash may use either case.
            return string.Equals(Convert.ToHexString(hash), offer.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        public async Task<bool?> IsBackingUpAsync()
        {
            try
            {
                using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                // The port is read on every call, so a changed port is picked up.
                string body = await Http.GetStringAsync($"http://127.0.0.1:{_port()}/hub/busy", cancel.Token);
                JToken? t = JObject.Parse(body)["backing_up"];
                // A missing or non-boolean backing_up reads as unknown, which the install loop
                // treats as not busy.
                return t is { Type: JTokenType.Boolean } ? (bool)t : null;
            }
            catch
            {
                return null;   // unreachable or unreadable: nothing to wait for
            }
        }

        public bool RunInstaller(string file, bool showWindowAfter)
        {
            try
            {
                // The installer writes its log beside itself.
                string log = Path.Combine(Path.GetDirectoryName(file)!, "install.log");
                // The log path is quoted so that a folder with spaces stays one argument.
                var start = new ProcessStartInfo(file)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(file),
                    // Afterwards the app is started again, in a window or minimized.
                    Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /RELAUNCH="
                                + (showWindowAfter ? "window" : "minimized") + " /LOG=\"" + log + "\""
                };
                return Process.Start(start) != null;
            }
            catch { return false; }
        }
    }
}
