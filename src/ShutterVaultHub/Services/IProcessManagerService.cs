/*
 * Declares how the app controls and watches the backup server process. It covers locating Node.js
 * and the server folder, PM2 probing and install, start, stop, restart and status, and
 * start-at-login through PM2. It also covers log reads, including a session that returns only text
 * written since it began. Operations report success as a bool, and LastErrorMessage holds the
 * reason for a failure.
 */
using System.Net.Http;
using System.Threading.Tasks;
using ShutterVaultHub.Models;

namespace ShutterVaultHub.Services
{
    public interface IProcessManagerService
    {
        bool IsPackagedInstall { get; }
        string? NodeExecutableFullPath { get; }
        string ServerDirectory { get; }
        string GetLogDirectory();
        Task<bool> IsPM2InstalledAsync();
        Task<bool> IsNodeInstalledAsync();
        Task<bool> InstallPM2Async();
        Task<ServerInfo> GetServerStatusAsync();
        Task<bool> StartServerAsync();
        Task<bool> StopServerAsync();
        Task<bool> RestartServerAsync();
        Task<bool> EnableStartupAsync();
        Task<bool> DisableStartupAsync();
        Task<string> GetLogsAsync();
        Task<string> ReadAllServerLogsAsync();
        void BeginLogSession();
        void ResetLogSession();
        Task<string> GetSessionLogsAsync();
        Task<bool> SavePM2ProcessesAsync();
        string? LastErrorMessage { get; }
    }
}
