using Microsoft.Extensions.Logging.Abstractions;

namespace ShutterVaultHub.Services;

/// <summary>
/// The console commands the app runs instead of opening (--start-server, --stop-server), with
/// the saved settings, and where the server shipped with the app lives.
/// </summary>
public static class BackgroundServer
{
    public static string DefaultServerDirectory => Path.Combine(AppContext.BaseDirectory, "Server");

    /// <summary>Null for an ordinary start; otherwise the exit code of the command it ran (0 done, 1 not).</summary>
    public static async Task<int?> TryRunCommandAsync(string[] args)
    {
        var start = args.Contains("--start-server", StringComparer.OrdinalIgnoreCase);
        if (!start && !args.Contains("--stop-server", StringComparer.OrdinalIgnoreCase)) return null;

        using var config = new ConfigurationService(NullLogger<ConfigurationService>.Instance);
        var manager = new ProcessManagerService(NullLogger<ProcessManagerService>.Instance, config);
        var ok = start ? await manager.StartServerAsync() : await manager.StopServerAsync();
        Console.WriteLine(ok
            ? (start ? "The backup service is running." : "The backup service has stopped.")
            : (start ? "The backup service didn't start: " : "The backup service didn't stop: ") + manager.LastErrorMessage);
        if (!ok) SupportReportService.RecordDesktop(supervisor: true);
        return ok ? 0 : 1;
    }
}
