using ShutterVaultHub.Localization;

namespace ShutterVaultHub.ViewModels
{
    /// <summary>
    /// The empty-state line for the activity feed: checking until the feed has been read.
    /// </summary>
    public static class ActivityEmpty
    {
        public static string Checking => Loc.T("Checking…");
        public static string Nothing => Loc.T("Nothing yet. Backups show up here as they arrive.");

        /// <summary>
        /// Until the feed is read, empty means unknown, so show Checking rather than Nothing.
        /// </summary>
        public static string Text(bool read) => read ? Nothing : Checking;
    }
}
