/*
 * Starting first probes the health endpoint and returns at once if it answers. Otherwise it
 * resolves Node.js and the script, launches through PM2 or as a recorded child, and polls health
 * until it answers, the child exits or 20 seconds pass. Stopping stops a running PM2 entry, kills
 * any recorded child's process tree and removes the pid file. Status merges the health probe with
 * PM2's jlist or the child's process data. Log reads follow the newest *.log file and a byte
 * offset, and failures go through Fail, which fills LastErrorMessage; start, stop and PM2 install
 * clear that message first.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using ShutterVaultHub.Localization;
using ShutterVaultHub.Models;

namespace ShutterVaultHub.Services;

/// <summary>
/// Starts, stops and watches the backup server (node server.js in the server folder): under PM2
/// when it is installed, otherwise as a child process whose id is kept in server.pid beside the
/// settings, so another copy of the app (e.g. --stop-server) can find it.
/// </summary>
public class ProcessManagerService : IProcessManagerService
{
    /// <summary>
    /// Used by every health probe; the 3-second timeout bounds each probe, so one round of the
    /// start-up poll can take about 3.5 seconds with its 500 ms pause.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// StartServerAsync's timeout message names 20 seconds, so that text and this budget change
    /// together.
    /// </summary>
    private static readonly TimeSpan StartBudget = TimeSpan.FromSeconds(20);

    private readonly ILogger<ProcessManagerService> _logger;
    private readonly IConfigurationService _config;
    /// <summary>
    /// Null until PM2 has been probed; InstallPM2Async clears it so that the next use probes again.
    /// </summary>
    private bool? _pm2;
    /// <summary>
    /// The log file a session is reading and the byte position reached in it; GetSessionLogsAsync
    /// returns only text past that position and then advances it.
    /// </summary>
    private string? _sessionFile;
    private long _sessionOffset;

    public ProcessManagerService(ILogger<ProcessManagerService> logger, IConfigurationService config)
    {
        _logger = logger;
        _config = config;
    }

    public string? LastErrorMessage { get; private set; }

    private static string BundledNode => Path.Combine(AppContext.BaseDirectory, "node", "node.exe");

    /// <summary>
    /// Uses SVHUB_SETTINGS_DIR when it is set and not blank, and otherwise the HomeVaultHub folder
    /// under roaming application data. The file holds the pid and the child's UTC start time,
    /// separated by one space.
    /// </summary>
    private static string PidFile => Path.Combine(
        string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SVHUB_SETTINGS_DIR"))
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HomeVaultHub")
            : Environment.GetEnvironmentVariable("SVHUB_SETTINGS_DIR")!,
        "server.pid");

    private string ProcessName => _config.GetSettings().ProcessName;

    /// <summary>
    /// A blank ServerPath means the default server folder. Otherwise backslashes become slashes and
    /// a relative path is resolved against the app's own folder.
    /// </summary>
    private string ScriptPath
    {
        get
        {
            var path = _config.GetSettings().ServerPath;
            return string.IsNullOrWhiteSpace(path)
                ? Path.Combine(BackgroundServer.DefaultServerDirectory, "server.js")
                : Path.GetFullPath(path.Replace('\\', '/'), AppContext.BaseDirectory);
        }
    }

    public string ServerDirectory => Path.GetDirectoryName(ScriptPath)!;

    public bool IsPackagedInstall =>
        File.Exists(BundledNode) && File.Exists(Path.Combine(BackgroundServer.DefaultServerDirectory, "server.js"));

    /// <summary>
    /// Search order: a configured NodePath that exists, then the bundled node.exe, then the first
    /// PATH folder (quotes trimmed) holding node.exe on Windows or node elsewhere. Returns null
    /// when none is found.
    /// </summary>
    public string? NodeExecutableFullPath
    {
        get
        {
            var configured = _config.GetSettings().NodePath;
            if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
            if (File.Exists(BundledNode)) return BundledNode;
            var name = OperatingSystem.IsWindows() ? "node.exe" : "node";
            return (Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Select(dir => Path.Combine(dir.Trim('"'), name))
                .FirstOrDefault(File.Exists);
        }
    }

    public Task<bool> IsNodeInstalledAsync() => Task.FromResult(NodeExecutableFullPath is not null);

    public async Task<bool> IsPM2InstalledAsync() => (_pm2 = (await RunAsync("pm2", "--version")).Ok).Value;

    private async Task<bool> UsePm2Async() => _pm2 ??= await IsPM2InstalledAsync();

    public async Task<bool> InstallPM2Async()
    {
        LastErrorMessage = null;
        _pm2 = null;
        // Allows npm up to 300 seconds. On failure, Fail stores the message and the whole
        // expression yields false.
        return (await RunAsync("npm", "install -g pm2", 300)).Ok || Fail("npm couldn't install PM2.");
    }

    public async Task<bool> StartServerAsync()
    {
        LastErrorMessage = null;
        try
        {
            // A server that already answers is left alone, so no second copy is launched over it.
            if (await IsHealthyAsync()) return true;

            var node = NodeExecutableFullPath;
            if (node is null) return Fail("Node.js isn't installed on this computer.");
            var script = ScriptPath;
            if (!File.Exists(script)) return Fail("The backup service's files are missing.");

            // Looked up before branching, so that the wait loop can notice an earlier child
            // exiting; under PM2 this is whatever live child the pid file still names.
            var child = FindChild();
            if (await UsePm2Async())
            {
                // Its result is ignored, so a missing entry of that name doesn't stop the start.
                await RunAsync("pm2", $"delete {ProcessName}");
                if (!(await RunAsync("pm2", $"start \"{script}\" --name {ProcessName} --interpreter \"{node}\" --cwd \"{ServerDirectory}\"")).Ok)
                    return Fail("PM2 couldn't start it.");
            }
            else if (child is null)
            {
                // Reached only without PM2 and with no live child; a child that runs but isn't
                // healthy yet is only waited for. ArgumentList quotes the script path itself.
                var psi = new ProcessStartInfo(node) { WorkingDirectory = ServerDirectory, UseShellExecute = false, CreateNoWindow = true };
                psi.ArgumentList.Add(script);
                child = Process.Start(psi)!;
                Directory.CreateDirectory(Path.GetDirectoryName(PidFile)!);
                // The start time is stored in round-trip UTC form so FindChild can reject an
                // unrelated process that later reuses the same id.
                File.WriteAllText(PidFile, $"{child.Id} {child.StartTime.ToUniversalTime():o}");
                _logger.LogInformation("Started the backup service (pid {Pid})", child.Id);
            }

            // Polls every 500 ms. Under PM2 with no recorded child, only the deadline ends a start
            // that never becomes healthy.
            var deadline = DateTime.UtcNow + StartBudget;
            while (DateTime.UtcNow < deadline)
            {
                if (await IsHealthyAsync()) return true;
                if (child is { HasExited: true }) return Fail("It stopped right after it started. The log may say why.");
                await Task.Delay(500);
            }
            return Fail("It didn't respond within 20 seconds.");
        }
        catch (Exception ex)
        {
            return Fail("It couldn't be started.", ex);
        }
    }

    public async Task<bool> StopServerAsync()
    {
        LastErrorMessage = null;
        try
        {
            // PM2 is asked to stop only when its entry is online or launching, and only a failed
            // stop command aborts. A child from the pid file is then stopped as well.
            if (await UsePm2Async() && await GetPm2InfoAsync() is { Status: "online" or "launching" }
                && !(await RunAsync("pm2", $"stop {ProcessName}")).Ok)
                return Fail("PM2 couldn't stop it.");

            if (FindChild() is { } process)
            {
                // After the kill it waits up to 10 seconds; a timeout throws and ends in the catch
                // as a failure.
                process.Kill(entireProcessTree: true);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await process.WaitForExitAsync(cts.Token);
                _logger.LogInformation("Stopped the backup service (pid {Pid})", process.Id);
            }
            File.Delete(PidFile);
            return true;
        }
        catch (Exception ex)
        {
            return Fail("It's still running and couldn't be stopped.", ex);
        }
    }

    /// <summary>
    /// Start runs only if stop succeeded; otherwise the stop's failure message remains.
    /// </summary>
    public async Task<bool> RestartServerAsync() => await StopServerAsync() && await StartServerAsync();

    public async Task<ServerInfo> GetServerStatusAsync()
    {
        try
        {
            var info = new ServerInfo { IsReachable = await IsHealthyAsync(), LastUpdated = DateTime.Now };
            if (await UsePm2Async() && await GetPm2InfoAsync() is { Status: "online" or "launching" } pm2)
            {
                info.ProcessId = pm2.ProcessId;
                info.Uptime = DateTime.Now - pm2.StartTime;
                info.MemoryUsage = pm2.Memory;
            }
            else if (FindChild() is { } process)
            {
                info.ProcessId = process.Id;
                info.Uptime = DateTime.Now - process.StartTime;
                info.MemoryUsage = process.WorkingSet64;
                process.Dispose();
            }
            // Health decides Online. Without health, a known process means Starting and none means
            // Offline. For example, a PM2 entry that is online while /health fails reports
            // Starting.
            info.Status = info.IsReachable ? ServerStatus.Online
                : info.ProcessId is null ? ServerStatus.Offline : ServerStatus.Starting;
            return info;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Couldn't read the backup service's status");
            return new ServerInfo { Status = ServerStatus.Offline };
        }
    }

    public Task<bool> EnableStartupAsync() => Pm2CommandAsync("startup");

    public Task<bool> DisableStartupAsync() => Pm2CommandAsync("unstartup");

    public Task<bool> SavePM2ProcessesAsync() => Pm2CommandAsync("save");

    private async Task<bool> Pm2CommandAsync(string command) => (await RunAsync("pm2", command)).Ok;

    public string GetLogDirectory()
    {
        var dir = ServerDirectory;
        string? configured = null;
        try
        {
            // Takes the first trimmed line starting with LOG_DIR= and drops those eight
            // characters, so "LOG_DIR=D:\logs" gives "D:\logs". A missing .env throws an
            // IOException and leaves the value null.
            configured = File.ReadLines(Path.Combine(dir, ".env")).Select(l => l.Trim())
                .FirstOrDefault(l => l.StartsWith("LOG_DIR=", StringComparison.Ordinal))?.Substring(8);
        }
        catch (IOException) { }
        return SupportReportService.ResolveLogDirectory(configured, _config.GetSettings().UploadDirectory, dir);
    }

    public void BeginLogSession()
    {
        _sessionFile = NewestLog();
        // Starting at the newest log's current length means the session reports only lines written
        // afterwards; with no log yet the offset is 0.
        _sessionOffset = _sessionFile is null ? 0 : new FileInfo(_sessionFile).Length;
    }

    public void ResetLogSession() => BeginLogSession();

    public async Task<string> GetSessionLogsAsync()
    {
        try
        {
            var file = NewestLog();
            if (file is null) return string.Empty;
            // When a newer log file has appeared, the session moves to it and reads from its
            // start.
            if (file != _sessionFile) (_sessionFile, _sessionOffset) = (file, 0);
            (var text, _sessionOffset) = await ReadFromAsync(file, _sessionOffset);
            return text;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Couldn't read the server log");
            return string.Empty;
        }
    }

    public async Task<string> GetLogsAsync()
    {
        var file = NewestLog();
        if (file is null) return string.Empty;
        var (text, _) = await ReadFromAsync(file, 0);
        return string.Join('\n', text.Split('\n').TakeLast(200));
    }

    public async Task<string> ReadAllServerLogsAsync()
    {
        var all = new List<string>();
        foreach (var file in LogFiles()) all.Add((await ReadFromAsync(file, 0)).Text);
        return string.Join('\n', all);
    }

    private IEnumerable<string> LogFiles()
    {
        var dir = GetLogDirectory();
        // Sorted by last write time, oldest first, so NewestLog takes the last file; a missing
        // folder gives no files.
        return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.log").OrderBy(File.GetLastWriteTimeUtc) : [];
    }

    private string? NewestLog() => LogFiles().LastOrDefault();

    private static async Task<(string Text, long End)> ReadFromAsync(string file, long offset)
    {
        // Shared read, write and delete access lets the server keep writing to or rotating the
        // file while it is read.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // An offset past the end means the file shrank or was replaced, so reading starts over
        // from 0.
        stream.Seek(offset > stream.Length ? 0 : offset, SeekOrigin.Begin);
        using var reader = new StreamReader(stream);
        var text = await reader.ReadToEndAsync();
        // Trailing line breaks are trimmed from the text only; the returned end is the stream
        // position, so the next read resumes right after the bytes already read.
        return (text.TrimEnd('\r', '\n'), stream.Position);
    }

    private async Task<bool> IsHealthyAsync()
    {
        try
        {
            // A body containing "ok" or "true" counts as healthy; any error or the 3-second
            // timeout counts as not.
            var body = await Http.GetStringAsync($"http://{_config.GetConnectHost()}:{_config.GetPort()}/health");
            return body.Contains("ok") || body.Contains("true");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The child process this app started, if it still runs (its start time guards against a reused id).</summary>
    private static Process? FindChild()
    {
        try
        {
            // A missing file, a bad format or a vanished process lands in the catch and yields
            // null.
            var parts = File.ReadAllText(PidFile).Split(' ');
            var process = Process.GetProcessById(int.Parse(parts[0], CultureInfo.InvariantCulture));
            var started = DateTime.Parse(parts[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            // Accepted only while it runs and if it started within 2 seconds of the recorded time;
            // the returned process is left for the caller to dispose.
            if (!process.HasExited && Math.Abs((process.StartTime.ToUniversalTime() - started).TotalSeconds) < 2) return process;
            process.Dispose();
        }
        catch
        {
        }
        return null;
    }

    private async Task<PM2ProcessInfo?> GetPm2InfoAsync()
    {
        var (ok, output) = await RunAsync("pm2", "jlist");
        if (!ok) return null;
        try
        {
            // jlist prints a JSON array; the first entry whose name equals ProcessName is used,
            // and absent fields fall back to empty or zero.
            var app = JArray.Parse(output).FirstOrDefault(a => (string?)a["name"] == ProcessName);
            if (app is null) return null;
            return new PM2ProcessInfo
            {
                Name = ProcessName,
                Status = (string?)app["pm2_env"]?["status"] ?? string.Empty,
                ProcessId = (int?)app["pid"] ?? 0,
                StartTime = DateTimeOffset.FromUnixTimeMilliseconds((long?)app["pm2_env"]?["pm_uptime"] ?? 0).LocalDateTime,
                Memory = (long?)app["monit"]?["memory"] ?? 0,
            };
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "pm2 jlist wasn't readable");
            return null;
        }
    }

    /// <summary>Runs a command-line tool (through cmd on Windows, where pm2 and npm are .cmd files).</summary>
    private async Task<(bool Ok, string Output)> RunAsync(string tool, string arguments, int seconds = 30)
    {
        try
        {
            var psi = OperatingSystem.IsWindows()
                ? new ProcessStartInfo("cmd.exe", $"/c {tool} {arguments}")
                : new ProcessStartInfo(tool, arguments);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using var process = Process.Start(psi)!;
            // Both streams are drained at once so that a full pipe can't block the tool; error
            // output is read and discarded.
            var output = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            try
            {
                await process.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                // On timeout the whole tree is killed, and the run counts as failed with no
                // output.
                process.Kill(entireProcessTree: true);
                _logger.LogWarning("{Tool} {Arguments} took longer than {Seconds} s", tool, arguments, seconds);
                return (false, string.Empty);
            }
            return (process.ExitCode == 0, await output);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "{Tool} {Arguments} couldn't run", tool, arguments);
            return (false, string.Empty);
        }
    }

    /// <summary>
    /// Logs the English reason, stores its translation in LastErrorMessage, and returns false so
    /// callers can return its result directly.
    /// </summary>
    private bool Fail(string english, Exception? ex = null)
    {
        _logger.LogWarning(ex, "Backup service: {Reason}", english);
        LastErrorMessage = Loc.T(english);
        return false;
    }
}
