/*
 * Keeps small per-day error counts in JSON files and turns them into a plain-text support report.
 * ResolveLogDirectory picks the folder that holds the backup service's summary. ValidateRows
 * reduces any loaded rows to a fixed shape and a 28-day window. Read and WriteDesktop load and
 * replace a file, passing a state string between them. RecordDesktop, PruneDesktop and the desktop
 * section of Build take the Gate lock around each read-modify-write. SupportLoggerProvider calls
 * RecordDesktop on warning-level and higher log entries and prunes every hour.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShutterVaultHub.Services;

public static class SupportReportService
{
    /// <summary>
    /// Serializes read-modify-write of the summary files within this process, so concurrent log
    /// calls don't lose increments.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// ValidateRows drops any row whose source or kind is not in these lists.
    /// </summary>
    private static readonly string[] Sources = { "server", "upload", "media", "gallery", "auth", "backfill", "integrity", "reverify", "runtime", "desktop" };
    private static readonly string[] Kinds = { "error", "timeout", "storage-full", "integrity", "authorization", "unavailable" };
    /// <summary>
    /// Read reports files larger than 512 KiB as unavailable instead of parsing them.
    /// </summary>
    private const int MaxBytes = 512 * 1024;

    /// <summary>
    /// A non-blank SVHUB_SETTINGS_DIR replaces the LocalApplicationData ShutterVaultHub folder; the
    /// supervisor file follows it, because it is placed in the same directory.
    /// </summary>
    private static string DesktopPath => Path.Combine(string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SVHUB_SETTINGS_DIR")) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ShutterVaultHub") : Environment.GetEnvironmentVariable("SVHUB_SETTINGS_DIR")!, "support-errors.json");
    private static string SupervisorPath => Path.Combine(Path.GetDirectoryName(DesktopPath)!, "supervisor-support-errors.json");

    /// <summary>
    /// An explicit setting wins unless it names one of the three known log folders; those fall
    /// through to the existence checks. Relative paths resolve against serverDirectory, so "logs"
    /// becomes serverDirectory/logs. With nothing on disk the result is
    /// uploads/.shuttervault/.logs, which may not exist yet.
    /// </summary>
    public static string ResolveLogDirectory(string? configured, string uploadDirectory, string serverDirectory)
    {
        string Abs(string value) => Path.GetFullPath(Path.IsPathRooted(value) ? value : Path.Combine(serverDirectory, value));
        bool Same(string? a, string? b) => string.Equals(a?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), b?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        string upload = Abs(string.IsNullOrWhiteSpace(uploadDirectory) ? "uploads" : uploadDirectory);
        string before = Path.Combine(upload, ".logs"), dataFolder = Path.Combine(upload, ".shuttervault"), currentLogs = Path.Combine(dataFolder, ".logs");
        string oldDataFolder = Path.Combine(upload, ".homevault"), oldLogs = Path.Combine(oldDataFolder, ".logs");
        string? explicitPath = string.IsNullOrWhiteSpace(configured) ? null : Abs(configured.Trim().Trim('"', '\''));
        if (explicitPath is not null && !Same(explicitPath, before) && !Same(explicitPath, currentLogs) && !Same(explicitPath, oldLogs)) return explicitPath;
        // The .homevault logs are chosen first only while .shuttervault holds neither app.db nor
        // db.sqlite.
        if (Directory.Exists(oldDataFolder) && !File.Exists(Path.Combine(dataFolder, "app.db")) && !File.Exists(Path.Combine(dataFolder, "db.sqlite")) && Directory.Exists(oldLogs)) return oldLogs;
        if (Directory.Exists(currentLogs)) return currentLogs;
        if (Directory.Exists(oldLogs)) return oldLogs;
        if (Directory.Exists(before)) return before;
        return currentLogs;
    }

    /// <summary>
    /// Returns an empty array for non-array input and examines at most the first 2048 entries. Each
    /// accepted row is rebuilt with only day, source, kind and count, so extra fields never reach a
    /// file or the report.
    /// </summary>
    public static JArray ValidateRows(JToken? input, DateTime today)
    {
        var rows = new JArray();
        if (input is not JArray a) return rows;
        foreach (var token in a.Take(2048))
        {
            if (token is not JObject r) continue;
            var day = r["day"]?.Type == JTokenType.String ? (string?)r["day"] : null;
            var source = r["source"]?.Type == JTokenType.String ? (string?)r["source"] : null;
            var kind = r["kind"]?.Type == JTokenType.String ? (string?)r["kind"] : null;
            // A day is accepted only from today-27 through today, which is 28 days inclusive.
            // Count must be a JSON integer from 1 to the cap, so 0, negatives, "5" and 5.0 are all
            // rejected.
            if (Sources.Contains(source) && Kinds.Contains(kind) && DateTime.TryParseExact(day, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date) && date >= today.Date.AddDays(-27) && date <= today.Date && (r["count"]?.Type == JTokenType.Integer) && long.TryParse(r["count"]!.ToString(), out var n) && n > 0 && n <= 9007199254740991L)
                rows.Add(new JObject { ["day"] = day, ["source"] = source, ["kind"] = kind, ["count"] = n });
        }
        return rows;
    }

    /// <summary>
    /// Never throws: any failure returns an empty array, and state explains the reason in the
    /// report. Because validation uses UtcNow, expired days are dropped, so a read followed by a
    /// write prunes the file.
    /// </summary>
    private static JArray Read(string file, out string state)
    {
        state = "Available";
        try
        {
            var fi = new FileInfo(file);
            if (!fi.Exists) { state = "No retained summaries yet"; return new JArray(); }
            if (fi.Length > MaxBytes) { state = "Summary unavailable"; return new JArray(); }
            var o = JObject.Parse(File.ReadAllText(file));
            if (o["historyIncomplete"]?.Type == JTokenType.Boolean && (bool)o["historyIncomplete"]!) state = "Some earlier history was unavailable";
            return ValidateRows(o["rows"], DateTime.UtcNow);
        }
        catch { state = "Summary unavailable"; return new JArray(); }
    }

    /// <summary>
    /// Adds one to today's UTC count. It matches on day only, so the first row for today is
    /// incremented whatever its source or kind. Errors are swallowed, so a failed write never
    /// escapes a logging call.
    /// </summary>
    public static void RecordDesktop(bool supervisor = false)
    {
        lock (Gate) try
        {
            var file = supervisor ? SupervisorPath : DesktopPath;
            var rows = Read(file, out var state);
            var day = DateTime.UtcNow.ToString("yyyy-MM-dd");
            var current = rows.FirstOrDefault(r => (string?)r["day"] == day);
            if (current is null) rows.Add(new JObject { ["day"] = day, ["source"] = "desktop", ["kind"] = "error", ["count"] = 1L });
            else current["count"] = Math.Min(9007199254740991L, (long)current["count"]! + 1L);
            WriteDesktop(rows, file, state);
        }
        catch { }
    }

    /// <summary>
    /// Writes a .tmp file and then moves it over the target, so readers never see a half-written
    /// file. After a failed read, rows is empty and earlier days are gone; historyIncomplete
    /// records that loss in the file.
    /// </summary>
    private static void WriteDesktop(JArray rows, string? file = null, string state = "Available")
    {
        file ??= DesktopPath;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temp = file + ".tmp";
        File.WriteAllText(temp, new JObject { ["version"] = 1, ["historyIncomplete"] = state is "Summary unavailable" or "Some earlier history was unavailable", ["rows"] = rows }.ToString(Formatting.None));
        File.Move(temp, file, true);
    }

    public static void PruneDesktop(bool supervisor = false)
    {
        // Reading drops days outside the window, and rewriting saves the trimmed list. A missing
        // file is not created.
        lock (Gate) try { var file = supervisor ? SupervisorPath : DesktopPath; if (File.Exists(file)) WriteDesktop(Read(file, out var state), file, state); } catch { }
    }

    /// <summary>
    /// Builds three sections in fixed order. The service file is only read. The desktop file is
    /// read and rewritten under Gate, which prunes it. The supervisor file is read without the lock
    /// and left unchanged.
    /// </summary>
    public static string Build(string? logDirectory)
    {
        var text = new StringBuilder("Shutter Vault Hub support report\nFormat: 1\nRetention: last 28 UTC calendar days, bounded daily error counts.\nOnly category, day and count are included. No raw logs, names, addresses, filenames, identifiers, credentials or photo data.\nCounts are logged events, not affected photos. No data is sent automatically.\n\n");
        void Append(string label, JArray rows, string state)
        {
            text.AppendLine(label + ": " + state);
            foreach (JObject r in rows) text.AppendLine($"{r["day"]} | {r["source"]} | {r["kind"]} | count {r["count"]}");
            if (rows.Count() == 0) text.AppendLine("No retained error summaries. This does not prove no errors occurred.");
            text.AppendLine();
        }
        if (string.IsNullOrWhiteSpace(logDirectory)) Append("Backup service", new JArray(), "Summary location unavailable");
        else { var serverRows = Read(Path.Combine(logDirectory, "support-errors.json"), out var serverState); Append("Backup service", serverRows, serverState); }
        lock (Gate) { var r = Read(DesktopPath, out var s); Append("Desktop app", r, s); try { WriteDesktop(r, null, s); } catch { } }
        var supervisorRows = Read(SupervisorPath, out var supervisorState); Append("Background supervisor", supervisorRows, supervisorState);
        return text.ToString();
    }
}

public sealed class SupportLoggerProvider : Microsoft.Extensions.Logging.ILoggerProvider
{
    /// <summary>
    /// Fires at once and then hourly, so old desktop rows are removed even when nothing is logged.
    /// </summary>
    private readonly System.Threading.Timer timer = new(_ => SupportReportService.PruneDesktop(), null, TimeSpan.Zero, TimeSpan.FromHours(1));
    public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName) => new SupportLogger();
    public void Dispose() => timer.Dispose();
    private sealed class SupportLogger : Microsoft.Extensions.Logging.ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Warning, Error and Critical pass; None is excluded even though it compares highest.
        /// </summary>
        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel level) => level >= Microsoft.Extensions.Logging.LogLevel.Warning && level != Microsoft.Extensions.Logging.LogLevel.None;
        public void Log<TState>(Microsoft.Extensions.Logging.LogLevel level, Microsoft.Extensions.Logging.EventId id, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Counts only the fact that an event happened; message, state and exception are
            // discarded.
            if (IsEnabled(level)) SupportReportService.RecordDesktop();
        }
    }
}
