/*
 * Declares queries to the running backup server: reachability, file list, library summary, preview
 * preparation, paired phones (list, remove, rename), recent backup runs and damaged copies. Every
 * call except reachability and the file list takes an optional HubTarget.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using ShutterVaultHub.Models;

namespace ShutterVaultHub.Services
{
    public interface IServerStatusService
    {
        Task<bool> IsServerReachableAsync();
        Task<string[]> GetFileListAsync();
        Task<LibrarySummary?> GetLibrarySummaryAsync(HubTarget? target = null);
        Task<PreviewPreparation?> GetPreviewPreparationAsync(HubTarget? target = null);
        Task<System.Collections.Generic.List<PairedPhone>> GetPairedPhonesAsync(HubTarget? target = null);
        Task<bool> RemovePhoneAsync(string id, HubTarget? target = null);
        Task<bool> RenamePhoneAsync(string id, string name, HubTarget? target = null);
        Task<System.Collections.Generic.List<BackupRun>> GetRecentBackupsAsync(HubTarget? target = null);
        Task<DamagedCopies?> GetDamagedCopiesAsync(HubTarget? target = null);
    }
}
