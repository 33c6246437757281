/*
 * Runs the app's server services against the server script in the test output's Server folder,
 * with node found on PATH. ServerHub points SVHUB_SETTINGS_DIR at a temporary folder, saves
 * settings with a free loopback port, a random key and an uploads folder, writes the .env, and
 * then builds the manager and status services. On disposal it stops the server, clears the
 * variable, and deletes the .env and keep-awake flag from Server. RunningServer also starts the
 * server once, ServerStatusTests share it as a class fixture, and Library rewrites the uploads
 * folder to shape what the server reports.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using ShutterVaultHub.Models;
using ShutterVaultHub.Services;
using Xunit;

namespace ShutterVaultHub.Tests;

/// <summary>
/// Saved settings (under a temporary SVHUB_SETTINGS_DIR) for the stand-in server in the test
/// output's Server folder: a free loopback port, node from PATH, uploads in a temporary folder,
/// and the .env written as the app writes it. The server is always stopped afterwards.
/// </summary>
public class ServerHub : IAsyncLifetime
{
    public TempDir Root { get; } = new();
    public string Uploads => Root["uploads"];
    public ConfigurationService Config { get; private set; } = null!;
    public ProcessManagerService Manager { get; private set; } = null!;
    public ServerStatusService Status { get; private set; } = null!;

    public virtual async Task InitializeAsync()
    {
        // This is set before any ConfigurationService is made, so every instance in these tests
        // uses this folder, including the ones that BackgroundServer and PeopleService build
        // themselves.
        Environment.SetEnvironmentVariable("SVHUB_SETTINGS_DIR", Root.Path);
        Config = new ConfigurationService(NullLogger<ConfigurationService>.Instance);
        var settings = Config.GetSettings();
        settings.ServerPath = Path.Combine(AppContext.BaseDirectory, "Server", "server.js");
        // Takes the first PATH entry holding a file named node; First throws if there is none,
        // which fails the fixture.
        settings.NodePath = Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator)
            .Select(dir => Path.Combine(dir, "node")).First(File.Exists);
        settings.UploadDirectory = Uploads;
        settings.ApiToken = "key-" + Guid.NewGuid().ToString("N");
        // Binding to port 0 lets the OS pick a free loopback port, and the listener is stopped at
        // once so the server can take that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        settings.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        await Config.SaveSettingsAsync(settings);
        // The .env the server reads is written from the same port, folder and host that were just
        // saved.
        await Config.UpdateEnvironmentFileAsync(settings.Port, settings.UploadDirectory, settings.Host);
        Manager = new ProcessManagerService(NullLogger<ProcessManagerService>.Instance, Config);
        Status = new ServerStatusService(NullLogger<ServerStatusService>.Instance, Config);
    }

    public async Task DisposeAsync()
    {
        // Stop runs first so the server process is gone before the folders it uses are deleted
        // below.
        await Manager.StopServerAsync();
        Status.Dispose();
        Config.Dispose();
        Environment.SetEnvironmentVariable("SVHUB_SETTINGS_DIR", null);
        // Both files live in the output's Server folder beside server.js rather than under Root,
        // so they are deleted by name.
        foreach (var file in new[] { ".env", KeepAwake.FlagFileName })
            File.Delete(Path.Combine(AppContext.BaseDirectory, "Server", file));
        Root.Dispose();
    }

    /// <summary>Replaces the library: its records (DB_PATH) and media files of the given sizes.</summary>
    public void Library(object records, params (string File, int Bytes)[] media)
    {
        // Entries whose names start with a dot, such as .shuttervault, are kept, so the library's
        // data folder stays while the media around it is replaced.
        foreach (var entry in Directory.GetFileSystemEntries(Uploads).Where(e => !Path.GetFileName(e).StartsWith('.')))
            if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry);
        foreach (var (file, bytes) in media)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Uploads, file))!);
            // Files are zero-filled, so only their byte counts matter, for example to size totals.
            File.WriteAllBytes(Path.Combine(Uploads, file), new byte[bytes]);
        }
        // records becomes the entire JSON content of .shuttervault/app.db.
        File.WriteAllText(Path.Combine(Uploads, ".shuttervault", "app.db"), JsonSerializer.Serialize(records));
    }

    /// <summary>
    /// Formats as UTC in whole seconds with a Z suffix and no fraction.
    /// </summary>
    public static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

    /// <summary>Now, to the whole second (as the server's times are).</summary>
    public static DateTime Now() => DateTime.UnixEpoch.AddSeconds(Math.Floor((DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds));
}

/// <summary>A <see cref="ServerHub"/> whose server runs for the whole test class.</summary>
public sealed class RunningServer : ServerHub
{
    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        // Asserting here makes every test in the class fail at setup if the server can't start.
        Assert.True(await Manager.StartServerAsync());
    }
}

// "A missing server script (or node) gives false and a reason": the reason goes through Loc.T
// (WPF), so that path cannot run here.
public sealed class ProcessManagerTests : ServerHub
{
    [Fact]
    public async Task StartBringsTheServiceOnlineOnceRestartRenewsItAndStopTakesItOffline()
    {

        Assert.True(await Manager.StartServerAsync());
        var running = await Manager.GetServerStatusAsync();
        Assert.Equal(ServerStatus.Online, running.Status);
        Assert.NotNull(running.ProcessId);
        Assert.True(await Status.IsServerReachableAsync());

        Assert.True(await Manager.StartServerAsync()); // already running: success, not a second copy
        Assert.Equal(running.ProcessId, (await Manager.GetServerStatusAsync()).ProcessId);

        Assert.True(await Manager.RestartServerAsync()); // a new process that answers
        var restarted = await Manager.GetServerStatusAsync();
        Assert.Equal(ServerStatus.Online, restarted.Status);
        // A different process id shows that the restart replaced the process.
        Assert.NotEqual(running.ProcessId, restarted.ProcessId);

        Assert.True(await Manager.StopServerAsync());
        Assert.Equal(ServerStatus.Offline, (await Manager.GetServerStatusAsync()).Status);
        // Reachability checks that the port no longer answers, beyond what the manager itself
        // reports.
        Assert.False(await Status.IsServerReachableAsync());
    }

    [Fact]
    public void AnUptimeOverADayKeepsItsHours() =>
        Assert.Equal("25:00:05", new ServerInfo { Uptime = new TimeSpan(25, 0, 5) }.UptimeDisplayText);

    [Fact]
    public async Task TheSessionLogHoldsWhatTheServerWroteSinceItBegan()
    {
        Assert.True(await Manager.StartServerAsync());
        Manager.BeginLogSession();
        await Status.GetDamagedCopiesAsync();

        var log = "";
        // Polls up to 50 times, 100 ms apart (about five seconds), appending each read, since each
        // call returns only lines not yet read, as the last assertion shows.
        for (var i = 0; i < 50 && !log.Contains("/gallery/damaged"); i++, await Task.Delay(100))
            log += await Manager.GetSessionLogsAsync();

        Assert.Contains("GET /gallery/damaged 200", log);
        Assert.DoesNotContain("listening on", log); // written before the session began
        Assert.DoesNotContain("/gallery/damaged", await Manager.GetSessionLogsAsync()); // already read
    }

    [Theory]
    [InlineData]
    [InlineData("--minimized")]
    public async Task AnOrdinaryStartRunsNoCommand(params string[] args) =>
        Assert.Null(await BackgroundServer.TryRunCommandAsync(args));

    [Fact]
    public async Task TheConsoleCommandsStartAndStopTheServiceWithTheSavedSettings()
    {

        // The command builds its own ConfigurationService, which finds the settings this fixture
        // saved through SVHUB_SETTINGS_DIR; 0 means it succeeded.
        Assert.Equal(0, await BackgroundServer.TryRunCommandAsync(["--start-server"]));
        Assert.True(await Status.IsServerReachableAsync());

        Assert.Equal(0, await BackgroundServer.TryRunCommandAsync(["--stop-server"]));
        Assert.False(await Status.IsServerReachableAsync());
    }
}

public sealed class ServerStatusTests(RunningServer server) : IClassFixture<RunningServer>
{
    /// <summary>
    /// Two devices: a has a custom name over its reported name Pixel 8, and b has only its reported
    /// name.
    /// </summary>
    private static object Phones => new
    {
        devices = new object[]
        {
            new { id = "a", name = "Pixel 8", custom_name = "Ann's phone" },
            new { id = "b", name = "iPhone" },
        },
    };

    [Fact]
    public async Task TheSummaryAddsTheDevicesUp()
    {
        // "old": a removed phone's photos, still in the library.
        server.Library(Phones, ("a/1.jpg", 100), ("a/2024/2.mov", 50), ("b/x.jpg", 10), ("old/y.jpg", 5));

        var summary = await server.Status.GetLibrarySummaryAsync();

        // Devices counts the three media folders a, b and old; media counts 4 files; bytes are
        // 100+50+10+5 = 165; and only 2 devices are paired.
        Assert.Equal((true, 3, 4L, 165L, 2),
            (summary.IsKnown, summary.DeviceCount, summary.MediaCount, summary.TotalBytes, summary.PairedDeviceCount));
    }

    [Fact]
    public async Task DamagedCopiesAndPhotosWithoutAPreviewAreCounted()
    {
        server.Library(new
        {
            damaged = new[] { new { file = "a/1.jpg", state = "waiting" }, new { file = "a/2.jpg", state = "gone" }, new { file = "a/3.jpg", state = "gone" } },
            previews = new { automatic = false, disk_full = true },
        }, ("a/1.jpg", 1), ("a/2.jpg", 1), ("a/3.jpg", 1), ("a/4.mov", 1));
        Directory.CreateDirectory(Path.Combine(server.Uploads, ".shuttervault", "previews", "a"));
        File.WriteAllText(Path.Combine(server.Uploads, ".shuttervault", "previews", "a", "1.jpg.jpg"), "");
        // An explicit HubTarget built from the saved port and key exercises the overloads that
        // take a target.
        var target = new HubTarget("127.0.0.1", server.Config.GetPort(), server.Config.GetSettings().ApiToken);

        // The counts 1 and 2 match the one waiting and the two gone damaged entries.
        Assert.Equal(new DamagedCopies(1, 2), await server.Status.GetDamagedCopiesAsync(target));
        // The false and true here come from the previews record's automatic and disk_full values.
        Assert.Equal(new PreviewPreparation(2, false, true), await server.Status.GetPreviewPreparationAsync(target));
    }

    [Fact]
    public async Task TheCustomNameWinsAndRenameAndRemoveChangeTheNextRead()
    {
        server.Library(Phones, ("a/1.jpg", 1), ("a/2.mov", 1), ("b/x.jpg", 1));

        var phones = (await server.Status.GetPairedPhonesAsync())!.OrderBy(p => p.Id)
            .Select(p => (p.Id, p.Name, p.ReportedName, p.HasCustomName, p.MediaCount));
        // Phone a shows its custom name, with Pixel 8 kept as its reported name and 2 media files;
        // b has no custom name, so both of its names are iPhone.
        Assert.Equal(new[] { ("a", "Ann's phone", "Pixel 8", true, 2), ("b", "iPhone", "iPhone", false, 1) }, phones);

        Assert.True(await server.Status.RenamePhoneAsync("b", "Bob"));
        Assert.True(await server.Status.RemovePhoneAsync("a"));

        var after = Assert.Single((await server.Status.GetPairedPhonesAsync())!);
        // Renaming b gives it a custom name, so HasCustomName turns true while ReportedName stays
        // iPhone.
        Assert.Equal(("b", "Bob", "iPhone", true), (after.Id, after.Name, after.ReportedName, after.HasCustomName));
    }

    [Theory]
    [InlineData(false)] // the server refuses the key
    [InlineData(true)]  // nothing answers
    public async Task AnUnreadableLibraryIsUnknownOrNull(bool noServer)
    {
        server.Library(Phones, ("a/1.jpg", 1));
        // Port 1 serves as a port where nothing answers; otherwise the real server is reached with
        // a key it refuses.
        var target = new HubTarget("127.0.0.1", noServer ? 1 : server.Config.GetPort(), "wrong-key");

        Assert.False((await server.Status.GetLibrarySummaryAsync(target)).IsKnown);
        Assert.Null(await server.Status.GetPairedPhonesAsync(target));
        Assert.Null(await server.Status.GetRecentBackupsAsync(target));
        Assert.Null(await server.Status.GetDamagedCopiesAsync(target));
        Assert.Null(await server.Status.GetPreviewPreparationAsync(target));
        Assert.False(await server.Status.RenamePhoneAsync("a", "Al", target));
        Assert.False(await server.Status.RemovePhoneAsync("a", target));
        // Read through the saved settings, both phones remain.
        Assert.Equal(2, (await server.Status.GetPairedPhonesAsync())!.Count); // nothing changed
    }

    [Fact]
    public async Task ActivityRowsBecomeBackupRunsWithPhotosLessVideosForReports()
    {
        // Built on whole seconds so the server's second-resolution times compare equal after the
        // round trip.
        var t = ServerHub.Now().AddHours(-1);
        server.Library(new
        {
            devices = new[] { new { id = "a", name = "Pixel 8", custom_name = "Ann's phone" } },
            runs = new object[]
            {
                new { device_id = "a", started_at = ServerHub.Iso(t.AddMinutes(1)) }, // still running: left out
                new { device_id = "a", kind = "run", started_at = ServerHub.Iso(t.AddMinutes(-5)), ended_at = ServerHub.Iso(t),
                      added = 5, added_videos = 2, trigger = "schedule", outcome = "done", still_pending = 4 },
                new { device_id = "a", kind = "run", ended_at = ServerHub.Iso(t.AddMinutes(-10)), added = 1, added_videos = 3, added_today = 9 },
                new { device_id = "gone", started_at = ServerHub.Iso(t.AddMinutes(-25)), ended_at = ServerHub.Iso(t.AddMinutes(-20)), photos = 4, videos = 1, failed = 2 },
            },
        });

        var runs = (await server.Status.GetRecentBackupsAsync())!
            .Select(r => (r.IsReport, r.PhoneName, r.StartedAt, r.EndedAt, r.Photos, r.Videos, r.Failed, r.AddedToday, r.StillPending, r.Trigger, r.Outcome));

        // The first report's 5 added less 2 videos gives Photos 3, and with no added_today its
        // AddedToday is 5. The second report, 1 added less 3 videos, gives 0 rather than a
        // negative number, takes its start from its end, and takes AddedToday 9. The entry without
        // a kind is not a report: it keeps its photos, videos and failures and, with an unknown
        // device, is named a phone. Missing trigger and outcome read as empty.
        Assert.Equal(new[]
        {
            (true, "Ann's phone", t.AddMinutes(-5).ToLocalTime(), t.ToLocalTime(), 3, 2, 0, 5, 4, "schedule", "done"),
            (true, "Ann's phone", t.AddMinutes(-10).ToLocalTime(), t.AddMinutes(-10).ToLocalTime(), 0, 3, 0, 9, 0, "", ""),
            (false, "a phone", t.AddMinutes(-25).ToLocalTime(), t.AddMinutes(-20).ToLocalTime(), 4, 1, 2, 0, 0, "", ""),
        }, runs);
    }
}

public sealed class LibraryInfoTests : ServerHub
{
    /// <summary>
    /// Builds a new PeopleService on each access over this fixture's config and manager; this class
    /// never starts the server.
    /// </summary>
    private PeopleService People => new(NullLogger<PeopleService>.Instance, Config, Manager);

    /// <summary>
    /// Builds Root/found with a .shuttervault/app.db holding the given text and a small file at
    /// each relative path, then returns the folder.
    /// </summary>
    private string Found(string records, params string[] files)
    {
        var folder = Root["found"];
        Directory.CreateDirectory(Path.Combine(folder, ".shuttervault"));
        File.WriteAllText(Path.Combine(folder, ".shuttervault", "app.db"), records);
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file))!);
            File.WriteAllText(Path.Combine(folder, file), "x");
        }
        return folder;
    }

    [Fact]
    public async Task AFoundBackupTellsItsPhonesLastBackupAndPhotoCount()
    {
        var last = ServerHub.Now().AddDays(-2);
        var folder = Found(JsonSerializer.Serialize(new
        {
            devices = new object[] { new { name = "Pixel 8", custom_name = "Ann's phone" }, new { name = "iPhone" } },
            runs = new[] { new { ended_at = ServerHub.Iso(last.AddDays(-1)) }, new { ended_at = ServerHub.Iso(last) } },
        }), "a/1.jpg", "a/2.mov");

        var info = await People.ReadLibraryInfoAsync(folder, count: true);

        Assert.NotNull(info);
        // LastBackupAt equals the ended_at of the run two days back rather than the one a day
        // earlier, in local time; both media files are counted.
        Assert.Equal((true, true, last.ToLocalTime(), 2), (info.IsBackup, info.Readable, info.LastBackupAt, info.PhotoCount));
        // Custom names replace reported ones, so the list reads Ann's phone and iPhone.
        Assert.Equal(["Ann's phone", "iPhone"], info.Devices);
    }

    [Theory]
    [InlineData("{}", false, true)]        // photos are counted only when asked
    [InlineData("{ not json", true, false)] // records that can't be read
    public async Task WhatTheToolLeavesOut(string records, bool count, bool readable)
    {
        var info = await People.ReadLibraryInfoAsync(Found(records, "1.jpg"), count);

        Assert.NotNull(info);
        // Valid empty records with counting off read fine and give a null PhotoCount. Broken JSON
        // still counts as a backup but is unreadable, while its single file is still counted.
        Assert.Equal((true, readable, count ? 1 : (int?)null), (info.IsBackup, info.Readable, info.PhotoCount));
    }
}
