using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ShutterVaultHub.Services
{
    /// <summary>Everything UpdateService needs from the outside world, behind one seam.</summary>
    public interface IUpdateWorld
    {
        Task<string?> FetchFeedAsync(string address);
        Task<bool> DownloadAsync(UpdateOffer offer, string toFile);
        /// <summary>
        /// The nullable bool gives three outcomes: true, false and null.
        /// </summary>
        Task<bool?> IsBackingUpAsync();
        bool RunInstaller(string file, bool showWindowAfter);
        Task DelayAsync(TimeSpan time);
        /// <summary>
        /// Time and delays come through this seam, as do network and installer calls.
        /// </summary>
        DateTime UtcNow { get; }
    }
}
