using ShutterVaultHub.Localization;

namespace ShutterVaultHub.Models;

/// <summary>
/// The status word and colour of a backup activity entry, from what actually
/// happened: a problem word when something went wrong (no connection, PC disk full,
/// failed items), and no word for normal endings such as a pause on the phone.
/// Pure, so it is testable without a UI.
/// </summary>
public static class BackupActivityStatus
{
    /// <summary>
    /// Whether reports of this kind are worth listing. A normal ending with nothing
    /// copied and nothing failed carries no information, so it is left out.
    /// </summary>
    public static bool ShouldList(bool isReport, string outcome, string detail, int failed, int copied)
        => !isReport || copied > 0 || failed > 0 || For(isReport, outcome, detail, failed).Text.Length > 0;

    /// <summary>
    /// Tone is always "info" or "warn". An empty Text means nothing went wrong worth naming.
    /// </summary>
    public static (string Text, string Tone) For(bool isReport, string outcome, string detail, int failed)
    {
        // For a finished report, a known problem detail wins over the outcome. It turns the entry
        // into "warn" whatever the outcome says.
        string problem = detail switch
        {
            "server_unreachable" => Loc.T("No connection"),
            "disk_full" => Loc.T("PC disk full"),
            "unauthorized" => Loc.T("Needs pairing"),
            "server_error" or "unexpected_response" => Loc.T("Hub problem"),
            "no_photo_access" => Loc.T("No photo access"),
            "not_paired" => Loc.T("Not paired"),
            "no_address" => Loc.T("No address"),
            "network_unknown" => Loc.T("No network"),
            _ => ""
        };

        // Any outcome or outcome-and-detail pair not listed falls through to "Check backup" with
        // "warn". Every new server outcome needs its own row here, or it shows as a problem.
        var (word, tone) = !isReport ? ("", "info")     // a run that is still under way
            : problem.Length > 0 ? (problem, "warn")    // it ended because of this
            : outcome switch
            {
                // Ending for one of these is normal: the limit or the time is up,
                // everything is here, or the run was paused on the phone.
                "limit_reached" or "more_to_check" or "caught_up" or "done" or "time_up" => ("", "info"),
                "stopped" when detail is "paused" or "by_user" => ("", "info"),
                "failed_items" => (failed > 0 ? Unreadable(failed) : Loc.T("Unreadable files"), "warn"),
                "interrupted" when detail == "mobile_data" => (Loc.T("On mobile data"), "info"),
                "interrupted" when detail == "low_data_mode" => (Loc.T("Low Data Mode"), "info"),
                "skipped" when detail == "not_on_wifi" => (Loc.T("Not on Wi-Fi"), "info"),
                "skipped" when detail == "low_data_mode" => (Loc.T("Low Data Mode"), "info"),
                "skipped" when detail == "auto_backup_off" => ("", "info"),
                _ => (Loc.T("Check backup"), "warn")
            };

        // The unreadable count is appended to any word unless failed_items has already named it.
        // Example: outcome "done" with failed 3 gives "3 unreadable" and "warn". The same count is
        // not repeated as "3 unreadable · 3 unreadable".
        if (failed > 0 && !(isReport && outcome == "failed_items" && problem.Length == 0))
        {
            string note = Unreadable(failed);
            word = word.Length == 0 ? note : word + " · " + note;
            return (word, "warn");
        }
        return (word, tone);
    }

    /// <summary>A short note such as "8 unreadable".</summary>
    private static string Unreadable(int count) => $"{count:N0} unreadable";
}
