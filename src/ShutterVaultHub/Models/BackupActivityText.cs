/*
 * Builds the one-line sentence shown for a backup run from its photo and video counts, phone name,
 * Outcome and Detail. Describe first works out shared pieces: the counted items, a lead that says
 * what was copied, and notes for pending and failed items. It then picks an ending by Outcome,
 * often refined by Detail. Endings that say why a run stopped go through the local Ended function.
 * Count, SkipReason and InterruptReason turn numbers and codes into text, and show unknown codes
 * as they are.
 */
using ShutterVaultHub.Localization;
using ShutterVaultHub.Services;

namespace ShutterVaultHub.Models;

/// <summary>
/// Turns a backup run record into the sentence the app shows. Pure and stateless so it
/// is testable without a UI, and so every kind of run reads the same way everywhere.
/// </summary>
public static class BackupActivityText
{
    public static string Describe(BackupRun b)
    {
        // The total only chooses between the "Backed up …" and "Nothing backed up …" leads; the
        // wording of what was moved comes from the next line.
        int moved = b.Photos + b.Videos;
        // Three photos and one video give "3 photos and 1 video". Only videos give the video
        // count, and every other case gives the photo count, so a run with nothing moved reads "0
        // photos".
        string what = b.Photos > 0 && b.Videos > 0
            ? Loc.F("{0} and {1}", Count(b.Photos, "photo", "photos"), Count(b.Videos, "video", "videos"))
            : b.Videos > 0 ? Count(b.Videos, "video", "videos") : Count(b.Photos, "photo", "photos");
        var phone = b.PhoneName;

        if (!b.IsReport)
            return Loc.F("Backed up {0} from {1}", what, phone);            // still under way

        // Only a positive DailyLimit counts as a cap. A limit_reached run without one leaves out
        // the limit phrase.
        bool capped = b.DailyLimit > 0;
        string more = b.StillPending > 0 ? Loc.F(" · {0:N0} still to back up", b.StillPending) : "";
        // This note starts with " · " so it can follow an ending that has no closing period.
        string failedNote = b.Failed > 0
            ? Loc.F(" · {0} couldn't be read and will be tried again", Count(b.Failed, "photo", "photos"))
            : "";
        // This tail is a full sentence with a leading space, added after the period that Ended
        // writes.
        string failedTail = b.Failed > 0
            ? Loc.F(" {0} couldn't be read and will be tried again.", Count(b.Failed, "photo", "photos"))
            : "";
        // What actually happened before it ended (or didn't) leads every ending.
        string lead = moved > 0
            ? Loc.F("Backed up {0} from {1}", what, phone)
            : Loc.F("Nothing backed up from {0}", phone);
        // The failed_items case adds no failed text, because its reason already gives the count.
        // The fallback case shows a non-blank Detail in brackets.
        return b.Outcome switch
        {
            "skipped" => Loc.F("Didn't back up from {0}: {1}", phone, SkipReason(b.Detail)),
            "done" => lead + failedNote,
            "caught_up" => Loc.F("{0} · everything is backed up", lead) + failedNote,
            "limit_reached" => capped
                ? Loc.F("{0} · reached today's limit of {1:N0}{2}", lead, b.DailyLimit, more) + failedNote
                : lead + more + failedNote,
            // The run was cut off by its own clock; the sentence leads with what happened.
            "time_up" => Ended(Loc.T("iOS ended the run early"), Loc.T("The rest goes next time.")) + failedTail,
            "interrupted" => InterruptReason(b.Detail) switch { var (reason, then) => Ended(reason, then) } + failedTail,
            "failed_items" => Ended(Loc.F("{0} couldn't be read", Count(b.Failed, "photo", "photos")),
                                    Loc.T("They'll be tried again.")),
            "more_to_check" => Loc.F("{0} · still checking older photos. It carries on next time", lead),
            // Paused or stopped on the phone is the user's own doing, so its ending is neutral.
            "stopped" when b.Detail == "paused" =>
                Loc.F("{0} · paused on the phone", lead) + failedNote,
            "stopped" when b.Detail == "by_user" =>
                Loc.F("{0} · stopped on the phone", lead) + more + failedNote,
            _ => Loc.F("{0} · stopped", lead) + (string.IsNullOrWhiteSpace(b.Detail) ? "" : " (" + b.Detail + ")") + failedNote
        };

        // With 2 photos moved this gives "Backed up 2 photos from X, then it stopped because R."
        // With nothing moved it gives "Nothing backed up from X because R." A non-empty then
        // follows after a space.
        string Ended(string reason, string then = "") =>
            (moved > 0
                ? Loc.F("{0}, then it stopped because {1}.", lead, reason)
                : Loc.F("{0} because {1}.", lead, reason))
            + (then.Length > 0 ? " " + then : "");
    }

    /// <summary>
    /// Only n == 1 uses the singular word; 1200 is formatted with N0 digit grouping and the plural
    /// word.
    /// </summary>
    private static string Count(int n, string one, string many) => n == 1 ? Loc.F("1 {0}", Loc.T(one)) : Loc.F("{0:N0} {1}", n, Loc.T(many));

    /// <summary>
    /// An unknown code that isn't blank is shown word for word as the reason.
    /// </summary>
    private static string SkipReason(string code) => code switch
    {
        "not_on_wifi" => Loc.T("it wasn't on Wi-Fi"),
        "network_unknown" => Loc.T("it had no network"),
        "no_photo_access" => Loc.T("Shutter Vault can't see the photo library"),
        "not_paired" => Loc.T("it isn't paired"),
        "no_address" => Loc.T("it doesn't have this computer's address"),
        "auto_backup_off" => Loc.T("automatic backup is off"),
        "low_data_mode" => Loc.T("Low Data Mode was on"),
        _ => string.IsNullOrWhiteSpace(code) ? Loc.T("no reason given") : code
    };

    /// <summary>
    /// Every Then value here is empty, so interrupted endings end at the reason and any failed
    /// tail.
    /// </summary>
    private static (string Reason, string Then) InterruptReason(string code) => code switch
    {
        "server_unreachable" => (Loc.T("it couldn't reach this computer"), ""),
        "disk_full" => (Loc.T("this computer's disk is full"), ""),
        "unauthorized" => (Loc.T("this computer refused its access key"), ""),
        "server_error" => (Loc.T("the backup service here ran into a problem"), ""),
        "unexpected_response" => (Loc.T("this computer gave an answer the phone didn't expect"), ""),
        "mobile_data" => (Loc.T("it was on mobile data (backups use Wi-Fi only)"), ""),
        "low_data_mode" => (Loc.T("Low Data Mode was on"), ""),
        _ => (string.IsNullOrWhiteSpace(code) ? Loc.T("something went wrong") : code, "")
    };
}
