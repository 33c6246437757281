/*
 * Drives UpdateService against World, a scripted IUpdateWorld that supplies the feed text,
 * download results, backup-busy answers and a fixed clock, and that records installer runs and
 * waits instead of performing them. Feeds are signed with a P-256 key generated for this test run,
 * and its public key is handed to the service, so signature, product and address checks can be
 * exercised. The service keeps state.json and downloaded installers in _dir and believes it is
 * version 1.2.3. CheckAsync sets State and Offer, and InstallAsync downloads, waits out backups
 * and starts the installer. Start reads what the previous install left, and TickAsync runs the
 * daily check.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ShutterVaultHub.Services;
using Xunit;

namespace ShutterVaultHub.Tests;

public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Created once per run and shared by every test, so only feeds signed here verify against
    /// PublicKey.
    /// </summary>
    private static readonly ECDsa Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly string PublicKey = Convert.ToBase64String(Signer.ExportSubjectPublicKeyInfo());

    private readonly TempDir _dir = new();
    private readonly World _world = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>A feed answer, signed by the test's key unless another is given.</summary>
    private static string Signed(string version, string product = "shutter-vault-hub-windows",
                                 string url = "https://downloads.example/setup.exe", ECDsa? by = null)
    {
        // The body is kept as a JSON string inside the outer object, so the verifier sees exactly
        // the bytes that were signed. The hash and size are fixed dummies.
        var body = JsonSerializer.Serialize(new { product, version, url, sha256 = new string('a', 64), size = 1234 });
        // Signs the UTF-8 bytes of the body with SHA-256 and emits a DER-encoded signature.
        var signature = (by ?? Signer).SignData(Encoding.UTF8.GetBytes(body), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return JsonSerializer.Serialize(new { feed = body, signature = Convert.ToBase64String(signature) });
    }

    /// <summary>
    /// The auto-check and auto-install settings are passed as delegates, so they are read when
    /// needed and not captured at construction.
    /// </summary>
    private UpdateService Updates(bool autoCheck = true, bool autoInstall = false) =>
        new(_world, _dir.Path, new Version(1, 2, 3), () => autoCheck, () => autoInstall, publicKey: PublicKey);

    [Theory]
    [InlineData("1.3.0", UpdateState.Available)]
    [InlineData("1.2.3.0", UpdateState.UpToDate)]
    [InlineData("1.2.2", UpdateState.UpToDate)]
    public async Task ACheckReadsTheSignedFeed(string version, UpdateState expected)
    {
        _world.Feed = Signed(version);
        using var updates = Updates();

        await updates.CheckAsync();

        Assert.Equal(expected, updates.State);
        // An available offer is expected with four parts, so 1.3.0 becomes 1.3.0.0.
        Assert.Equal(expected == UpdateState.Available ? new Version(1, 3, 0, 0) : null, updates.Offer?.Version);
    }

    [Theory]
    [InlineData("another key")]
    [InlineData("another product")]
    [InlineData("plain http")]
    [InlineData("no answer")]
    public async Task AFeedThatCantBeTrustedIsCouldntCheck(string fault)
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Each fault breaks one thing: the signing key, the product name, an http installer
        // address, or no feed answer at all.
        _world.Feed = fault switch
        {
            "another key" => Signed("1.3.0", by: other),
            "another product" => Signed("1.3.0", product: "another-app"),
            "plain http" => Signed("1.3.0", url: "http://downloads.example/setup.exe"),
            _ => null
        };
        using var updates = Updates();

        await updates.CheckAsync();

        Assert.Equal(UpdateState.CouldntCheck, updates.State);
    }

    [Fact]
    public async Task InstallingDownloadsWaitsOutABackupThenStartsTheInstaller()
    {
        _world.Feed = Signed("1.3.0");
        // Two busy answers and then an idle one. Once the queue is empty, IsBackingUpAsync keeps
        // answering false.
        _world.Busy = new(new bool?[] { true, true, false });
        using var updates = Updates();
        // With no window open, the installer is not asked to show one afterwards.
        updates.WindowIsOpen = () => false;
        var states = new List<UpdateState>();
        updates.Changed += (_, _) => states.Add(updates.State);
        await updates.CheckAsync();

        await updates.InstallAsync();

        // One wait for each busy answer before the install, then one more wait after it.
        Assert.Equal(new[] { "download", "wait", "wait", "install", "wait" }, _world.Steps);
        // The installer is saved in the update folder under a name built from the offered version.
        Assert.Equal(_dir["ShutterVaultHub-Setup-1.3.0.exe"], _world.Installer);
        Assert.False(_world.InstallerShowsWindow);
        // pending_to is already in state.json when the installer starts, which is what Start reads
        // on the next launch.
        Assert.Contains("\"pending_to\":\"1.3.0\"", _world.NotesAtInstall);
        Assert.Contains(UpdateState.WaitingForBackup, states);
        Assert.Equal(UpdateState.CouldntInstall, updates.State); // still running: the installer didn't replace it
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)] // the feed names another installer by now: that one is tried, once
    public async Task AFailedDownloadIsCouldntInstall(bool feedMovedOn)
    {
        _world.Feed = Signed("1.3.0");
        // The first download fails and a second would succeed. With the feed unchanged nothing is
        // started, so Installer stays null.
        _world.Downloads = new(new[] { false, true });
        using var updates = Updates();
        await updates.CheckAsync();
        if (feedMovedOn) _world.Feed = Signed("1.3.1", url: "https://downloads.example/setup-131.exe");

        await updates.InstallAsync();

        Assert.Equal(feedMovedOn ? _dir["ShutterVaultHub-Setup-1.3.1.exe"] : null, _world.Installer);
        Assert.Equal(UpdateState.CouldntInstall, updates.State);
    }

    [Theory]
    [InlineData("1.3.0", UpdateState.CouldntInstall)] // the installer was started and this copy is still older
    [InlineData("1.2.3", UpdateState.None)]           // it got there
    public void StartReadsWhatTheLastInstallLeft(string pendingTo, UpdateState expected)
    {
        // The installed 1.2.3 is compared with pending_to: an older copy than 1.3.0 means the
        // install didn't take, and reaching 1.2.3 means it did.
        File.WriteAllText(_dir["state.json"], $"{{\"pending_from\":\"1.2.2\",\"pending_to\":\"{pendingTo}\"}}");
        File.WriteAllText(_dir["ShutterVaultHub-Setup-1.3.0.exe"], "");
        using var updates = Updates();

        updates.Start();

        Assert.Equal(expected, updates.State);
        // In both cases the pending keys are cleared and the leftover installer is deleted.
        Assert.DoesNotContain("pending", File.ReadAllText(_dir["state.json"]));
        Assert.False(File.Exists(_dir["ShutterVaultHub-Setup-1.3.0.exe"]));
    }

    [Theory]
    [InlineData(null, true, true)]   // never asked
    [InlineData(25.0, true, true)]   // a day has passed
    [InlineData(23.0, true, false)]  // not yet
    [InlineData(-1.0, true, true)]   // asked "in the future": the clock was put back
    [InlineData(null, false, false)] // switched off
    public async Task TheDailyCheckAsksOnlyWhenDueAndInstallsWhenAllowed(double? hoursAgo, bool autoCheck, bool asks)
    {
        // last_asked is written in round-trip format relative to World's fixed clock. With a
        // 24-hour threshold, 25 hours asks, 23 does not, and a time in the future asks again.
        if (hoursAgo is { } hours)
            File.WriteAllText(_dir["state.json"], JsonSerializer.Serialize(new { last_asked = _world.UtcNow.AddHours(-hours).ToString("o") }));
        _world.Feed = Signed("1.3.0");
        using var updates = Updates(autoCheck, autoInstall: true);

        await updates.TickAsync();

        // Because autoInstall is on, a check that asks also leads to the installer being started.
        Assert.Equal((asks ? 1 : 0, asks), (_world.Fetches, _world.Installer != null));
    }

    [Theory]
    [InlineData("https://downloads.example/updates/windows.json", true)]
    [InlineData("http://127.0.0.1:8080/feed.json", true)]
    [InlineData("http://localhost/feed.json", true)]
    [InlineData("http://downloads.example/feed.json", false)]
    [InlineData("ftp://downloads.example/feed.json", false)]
    [InlineData("downloads.example/feed.json", false)]
    public void OnlyHttpsOrThisMachinesHttpIsAsked(string address, bool allowed)
    {
        Assert.Equal(allowed, UpdateFeed.IsAllowedAddress(address));
    }

    /// <summary>The outside world as the updater sees it, scripted.</summary>
    private sealed class World : IUpdateWorld
    {
        public string? Feed;
        public int Fetches;
        public Queue<bool> Downloads = new();
        public Queue<bool?> Busy = new();
        public List<string> Steps = new();
        public string? Installer, NotesAtInstall;
        public bool? InstallerShowsWindow;

        /// <summary>
        /// A fixed clock keeps the due-time cases in the daily-check theory exact.
        /// </summary>
        public DateTime UtcNow { get; } = new(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);

        public Task<string?> FetchFeedAsync(string address)
        {
            Fetches++;
            return Task.FromResult(Feed);
        }

        public Task<bool> DownloadAsync(UpdateOffer offer, string toFile)
        {
            Steps.Add("download");
            // An empty queue means the download succeeds, and a successful download leaves an
            // empty file at the target path for the installer step.
            var whole = Downloads.Count == 0 || Downloads.Dequeue();
            if (whole) File.WriteAllText(toFile, "");
            return Task.FromResult(whole);
        }

        public Task<bool?> IsBackingUpAsync() => Task.FromResult(Busy.Count > 0 ? Busy.Dequeue() : false);

        public bool RunInstaller(string file, bool showWindowAfter)
        {
            Steps.Add("install");
            (Installer, InstallerShowsWindow) = (file, showWindowAfter);
            // Captures state.json from the installer's folder at the moment of launch, before the
            // service writes anything after it.
            NotesAtInstall = File.ReadAllText(Path.Combine(Path.GetDirectoryName(file)!, "state.json"));
            return true;
        }

        /// <summary>
        /// Records the wait without delaying, so the backup-waiting loop runs instantly.
        /// </summary>
        public Task DelayAsync(TimeSpan time)
        {
            Steps.Add("wait");
            return Task.CompletedTask;
        }
    }
}
