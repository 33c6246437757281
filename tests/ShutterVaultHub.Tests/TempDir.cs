using Microsoft.Extensions.Logging.Abstractions;
using ShutterVaultHub.Models;
using ShutterVaultHub.Services;
using Xunit;

// SVHUB_SETTINGS_DIR is process-wide, and the Hub writes beside the stand-in server in the
// test output: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShutterVaultHub.Tests;

/// <summary>A folder of its own, deleted afterwards.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; }

    public TempDir(string? under = null)
    {
        // The name is "svhub-test-" plus the first 10 of the Guid's 32 hex digits.
        Path = System.IO.Path.Combine(under ?? System.IO.Path.GetTempPath(), "svhub-test-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(Path);
    }

    public string this[string relative] => System.IO.Path.Combine(Path, relative);

    public void Dispose()
    {
        // Failures to delete are swallowed, so a file still held open cannot fail a test on
        // disposal.
        try { Directory.Delete(Path, true); } catch { }
    }
}

/// <summary>
/// The Hub's settings under a temporary SVHUB_SETTINGS_DIR, and a server folder inside the
/// workspace (ConfigurationService writes .env beside a server outside it to the workspace's own).
/// </summary>
public sealed class HubSettings : IDisposable
{
    public TempDir Root { get; } = new();
    /// <summary>
    /// It is under the test output folder so the server lies inside the workspace and .env is
    /// written beside it.
    /// </summary>
    public TempDir Server { get; } = new(AppContext.BaseDirectory);

    /// <summary>
    /// The variable is process-wide. Each test must build its HubSettings before any
    /// ConfigurationService.
    /// </summary>
    public HubSettings() => Environment.SetEnvironmentVariable("SVHUB_SETTINGS_DIR", Root.Path);

    /// <summary>A ConfigurationService whose saved settings name <see cref="Server"/>'s server.js.</summary>
    public async Task<ConfigurationService> ConfigAsync(Action<AppSettings>? change = null)
    {
        var config = new ConfigurationService(NullLogger<ConfigurationService>.Instance);
        var settings = config.GetSettings();
        // Set before the change callback, so a test may still replace it.
        settings.ServerPath = Server["server.js"];
        change?.Invoke(settings);
        await config.SaveSettingsAsync(settings);
        return config;
    }

    public void Dispose()
    {
        // Cleared before the folders go, so no later service reads a deleted folder.
        Environment.SetEnvironmentVariable("SVHUB_SETTINGS_DIR", null);
        Root.Dispose();
        Server.Dispose();
    }
}
