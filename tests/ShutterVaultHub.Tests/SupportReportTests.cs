/*
 * Tests SupportReportService by writing support-errors.json summaries for the server's log folder
 * and for the desktop's settings folder, then checking the text that Build returns. Report turns
 * every line ending into "\n", so the expected blocks match on any platform. The last theory
 * covers how ResolveLogDirectory chooses between a configured folder, the data folder under
 * uploads and older folder layouts.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ShutterVaultHub.Services;
using Xunit;

namespace ShutterVaultHub.Tests;

public sealed class SupportReportTests : IDisposable
{
    // SVHUB_SETTINGS_DIR: the desktop's rows are kept there.
    private readonly HubSettings _hub = new();

    public void Dispose() => _hub.Dispose();

    /// <summary>
    /// UTC calendar day counted back from today, so Day(0) is today and Day(27) is 27 days earlier,
    /// both formatted as yyyy-MM-dd.
    /// </summary>
    private static string Day(int daysAgo) => DateTime.UtcNow.Date.AddDays(-daysAgo).ToString("yyyy-MM-dd");

    /// <summary>
    /// Writes a summary in the file's layout, with version 1 and historyIncomplete false, turning
    /// each tuple into a row with a day, source, kind and count.
    /// </summary>
    private static string Summary(params (int daysAgo, string source, string kind, int count)[] rows) =>
        JsonSerializer.Serialize(new
        {
            version = 1, historyIncomplete = false,
            rows = rows.Select(r => new { day = Day(r.daysAgo), source = r.source, kind = r.kind, count = r.count })
        });

    private static string Report(string? logDirectory) => SupportReportService.Build(logDirectory).ReplaceLineEndings("\n");

    [Fact]
    public void TheReportListsTheRetainedRowsOfTheServerAndTheDesktop()
    {
        // With nothing configured and no folders yet, this resolves to photos/.shuttervault/.logs,
        // as the first case of the last theory shows.
        var logs = SupportReportService.ResolveLogDirectory(null, _hub.Root["photos"], _hub.Server.Path);
        Directory.CreateDirectory(logs);
        // Only the rows from 0 and 27 days ago are expected, in that order. The 28-day-old row,
        // the printer row and the meltdown row do not appear in the block.
        File.WriteAllText(Path.Combine(logs, "support-errors.json"), Summary(
            (0, "upload", "timeout", 3), (27, "gallery", "error", 2),
            (28, "upload", "error", 5), (1, "printer", "error", 6), (1, "server", "meltdown", 7)));
        // The desktop's summary sits directly in the settings folder and not in the server's log
        // folder.
        File.WriteAllText(_hub.Root["support-errors.json"], Summary((0, "desktop", "error", 4)));

        var report = Report(logs);

        Assert.Contains($"Backup service: Available\n{Day(0)} | upload | timeout | count 3\n{Day(27)} | gallery | error | count 2\n\n", report);
        Assert.Contains($"Desktop app: Available\n{Day(0)} | desktop | error | count 4\n\n", report);
    }

    [Fact]
    public void WarningsTheDesktopLogsAreCounted()
    {
        // The report is built only after the provider has been disposed. The warning and the error
        // each add one to today's desktop count, giving 2, and the information line adds nothing.
        using (var provider = new SupportLoggerProvider())
        {
            var logger = provider.CreateLogger("Test");
            logger.LogWarning("one");
            logger.LogError("two");
            logger.LogInformation("not counted");
        }

        // A null log folder still reports the desktop rows.
        Assert.Contains($"Desktop app: Available\n{Day(0)} | desktop | error | count 2\n\n", Report(null));
    }

    [Theory]
    [InlineData(null, "No retained summaries yet")]
    [InlineData("{\"historyIncomplete\":true,\"rows\":[]}", "Some earlier history was unavailable")]
    [InlineData("{ not json", "Summary unavailable")]
    public void TheReportSaysWhyTheServerShowsNoRows(string? file, string state)
    {
        var logs = _hub.Root["logs"];
        Directory.CreateDirectory(logs);
        if (file is not null) File.WriteAllText(Path.Combine(logs, "support-errors.json"), file);

        // All three states, whether the file is missing, holds no rows with history marked
        // incomplete, or can't be parsed, are followed by the same disclaimer line.
        Assert.Contains($"Backup service: {state}\nNo retained error summaries. This does not prove no errors occurred.\n", Report(logs));
    }

    [Theory]
    [InlineData(null, "", ".shuttervault/.logs")]                                    // nothing yet
    [InlineData(null, ".logs", ".logs")]                                             // only the old place at the root
    [InlineData(null, ".homevault/.logs|.shuttervault/.logs", ".homevault/.logs")]   // not moved over yet
    [InlineData(null, ".homevault/.logs|.shuttervault/.logs|.shuttervault/app.db", ".shuttervault/.logs")] // moved over
    [InlineData(".logs", ".logs|.shuttervault/.logs", ".shuttervault/.logs")]       // a default place named: the data folder's first
    [InlineData("elsewhere", ".shuttervault/.logs", "elsewhere")]                    // a folder of one's own
    public void TheLogFolderIsTheDataFoldersUnlessAnotherIsChosen(string? configured, string existing, string expected)
    {
        var upload = _hub.Root["photos"];
        foreach (var entry in existing.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var path = Path.Combine(upload, entry);
            // Entries ending in .db are created as empty files, and an app.db in .shuttervault
            // marks the data as moved over. Every other entry becomes a directory.
            if (entry.EndsWith(".db")) File.WriteAllText(path, "");
            else Directory.CreateDirectory(path);
        }

        // A configured folder is given as an absolute path under the upload folder.
        var found = SupportReportService.ResolveLogDirectory(
            configured is null ? null : Path.Combine(upload, configured), upload, _hub.Server.Path);

        // The result is compared as a full path, so it must come back fully resolved.
        Assert.Equal(Path.GetFullPath(Path.Combine(upload, expected)), found);
    }
}
