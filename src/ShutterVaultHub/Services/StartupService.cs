/*
 * Turns launch-at-login on and off for the current Windows user through one value under the
 * per-user Run registry key. EnableStartup writes the quoted executable path with a --minimized
 * flag, DisableStartup deletes the value, and IsStartupEnabled only checks that it exists. Each
 * method catches failures and returns false instead of throwing.
 */
using Microsoft.Extensions.Logging;

namespace ShutterVaultHub.Services;

public class StartupService : IStartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "HomeVaultHub";

    private readonly ILogger<StartupService> _logger;

    public StartupService(ILogger<StartupService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Path of the running executable (single-file safe: ProcessPath gives the actual exe).
    /// </summary>
    private static string GetExecutablePath()
    {
        // ProcessPath can be null, so the fallback assumes the exe sits in the base directory
        // under this fixed name.
        return Environment.ProcessPath
            ?? Path.Combine(AppContext.BaseDirectory, "ShutterVaultHub.exe");
    }

    public bool EnableStartup()
    {
        try
        {
            var exePath = GetExecutablePath();
            // CreateSubKey handles a missing Run key and opens it writable.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
                            ?? Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKeyPath);
            // --minimized so it starts hidden.
            key.SetValue(ValueName, $"\"{exePath}\" --minimized");
            _logger.LogInformation("Enabled startup via HKCU Run key ({Exe})", exePath);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to enable startup via HKCU Run key");
            return false;
        }
    }

    /// <summary>
    /// Removes the Run-key entry.
    /// </summary>
    public bool DisableStartup()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            // A missing key or value is not an error, so disabling twice still returns true.
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
            _logger.LogInformation("Disabled startup (HKCU Run key entry removed)");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to disable startup via HKCU Run key");
            return false;
        }
    }

    public bool IsStartupEnabled()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            // Any stored value counts as enabled, even one pointing at a different executable
            // path.
            return key?.GetValue(ValueName) != null;
        }
        catch
        {
            return false;
        }
    }
}
