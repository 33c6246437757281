/*
 * Builds the status line and the problem list for one profile from a single input record. Compute
 * first gathers problems in a fixed order (service stopped, folder unreachable, phone reports,
 * drive space, damaged files), then picks the status text, a style key and a flag from the phones'
 * pending and backup data. The problem list is shared by every branch, so each returned result
 * carries whatever was found before it. Day and Times turn timestamps and counts into the wording
 * that those problems and the status line use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ShutterVaultHub.Localization;
using ShutterVaultHub.ViewModels;

namespace ShutterVaultHub.Services;

/// <summary>
/// Works out a profile's status line and the problems to show with it.
/// A pure function of its input, so the page that displays it can't disagree with it.
/// </summary>
public static class ProfileStatus
{
    public static ProfileStatusResult Compute(ProfileStatusInput i)
    {
        var problems = new List<ProfileProblem>();

        if (!i.Online)
            problems.Add(new ProfileProblem(
                "paused", Loc.T("Backups paused"),
                Loc.T("The backup service on this computer is stopped, so phones can't back up. Start it again in Settings > Advanced.")));

        // An unreachable folder ends the work at once, with an empty plain status line, so the
        // later checks never run for it.
        if (!i.Available)
        {
            problems.Add(new ProfileProblem(
                "unavailable", Loc.T("Folder not available"),
                Loc.F("{0} can't be reached. If it's on a drive that has been unplugged, plug it back in.", i.Folder)));
            return new ProfileStatusResult(problems, string.Empty, "plain", false);
        }

        // Nullable lists are normalised once rather than null-forgiven at each use.
        var phones = i.Phones ?? Array.Empty<PairedPhone>();
        // When no ever-paired list is given, the current phones stand in, so the success time and
        // the last-backup fallback still have data.
        var everPaired = i.EverPaired ?? phones;
        var runs = i.Runs ?? Array.Empty<BackupRun>();

        // The latest moment any phone was seen or backed up. With no dates it is
        // DateTime.MinValue, so every report counts.
        var success = everPaired
            .SelectMany(p => new[] { p.LastSeenAt, p.LastBackupAt })
            .Where(d => d.HasValue)
            .Select(d => d!.Value)
            .DefaultIfEmpty(DateTime.MinValue)
            .Max();
        // Only reports that ended strictly after that moment are kept. A report ending at 10:00 is
        // dropped once a phone was seen at 10:05, since contact has resumed.
        var after = runs.Where(r => r.IsReport && r.EndedAt > success).ToList();
        // The most recently seen phone is the one the wording names.
        var phone = phones.OrderByDescending(p => p.LastSeenAt ?? DateTime.MinValue).FirstOrDefault()?.Name
                    ?? Loc.T("the phone");

        // Adds at most one problem per detail. It is dated by the earliest matching report and
        // counts all of them, so reports at 9:00, 10:00 and 11:00 read as three times since 9:00.
        void Reported(string detail, string key, Func<int, DateTime, string> describe,
                      string title, string? actionText = null, string? action = null)
        {
            var matches = after.Where(r => r.Detail == detail).OrderBy(r => r.EndedAt).ToList();
            if (matches.Count == 0) return;
            problems.Add(new ProfileProblem(key, title, describe(matches.Count, matches[0].EndedAt),
                matches[0].EndedAt, actionText, action));
        }

        Reported("unauthorized", "pair",
            (n, at) => Loc.F("This computer refused {0} {1} {2} since {3}. Show the code and scan it with the phone.",
                PersonText.Possessive(i.Name), phone, Times(n), Day(at, i.Now)),
            Loc.T("Needs pairing"), Loc.T("Show Pairing QR Code"), "show-code");

        Reported("no_photo_access", "photos",
            (n, at) => Loc.F("Shutter Vault on {0} can't see the photo library. On the phone, open Settings > Shutter Vault > Photos and allow access.", phone),
            Loc.T("No photo access"));

        Reported("disk_full", "disk",
            (n, at) => Loc.F("The drive with {0} folder filled up, so backups stopped {1} since {2}. Make room on it, or move the folder to a bigger drive.",
                PersonText.Possessive(i.Name), Times(n), Day(at, i.Now)),
            Loc.T("Computer disk full"), Loc.T("Open folder"), "open-folder");

        // Runs only when both sizes are known and the total is positive, which keeps the
        // percentage from dividing by zero.
        if (i.DriveFreeBytes is { } free && i.DriveTotalBytes is { } total && total > 0)
        {
            // Under 2 GiB free is full whatever the drive size. Otherwise 5 GiB free of 100 GiB is
            // 5%, which is below 10% and counts as almost full.
            if (free < 2147483648L)
                problems.Add(new ProfileProblem(
                    "drive", Loc.T("Drive full"),
                    Loc.F("The drive with {0} folder has {1} free, so it can't take more photos.", PersonText.Possessive(i.Name), PeopleService.FormatSize(free)),
                    ActionText: Loc.T("Open folder"), Action: "open-folder"));
            else if (free * 100.0 / total < 10)
                problems.Add(new ProfileProblem(
                    "drive", Loc.T("Drive almost full"),
                    Loc.F("The drive with {0} folder has {1} free.", PersonText.Possessive(i.Name), PeopleService.FormatSize(free)),
                    ActionText: Loc.T("Open folder"), Action: "open-folder"));
        }

        if (i.Damaged is { } damaged && damaged.Waiting + damaged.Gone > 0)
            problems.Add(new ProfileProblem(
                "damaged", Loc.F("{0:N0} damaged", damaged.Waiting + damaged.Gone),
                MainWindowViewModel.DamagedText(damaged.Waiting, damaged.Gone)));

        if (phones.Count == 0)
        {
            // Max over nullable dates skips nulls and gives null for an empty sequence, which
            // selects the no-phone wording.
            var last = everPaired.Where(p => p.LastBackupAt is not null).Select(p => p.LastBackupAt).Max();
            return last is null
                ? new ProfileStatusResult(problems, Loc.T("No phone yet"), "plain", false)
                : new ProfileStatusResult(problems, Loc.T("Last backup ") + Day(last.Value, i.Now), "plain", true);
        }

        // Pending counts older than seven days are stale and don't drive the main status.
        var needs   = phones.Where(p => p.StillPending is not null && p.PendingAt is { } seen
                                        && i.Now - seen < TimeSpan.FromDays(7)).ToList();
        var pending = needs.Sum(p => p.StillPending!.Value);
        var lastRun = phones.Select(p => p.LastBackupAt).Where(x => x is not null).Max();

        // The checks run in order: fresh pending work, then fresh reports of nothing pending, then
        // any past backup, then nothing yet.
        if (pending > 0) return new ProfileStatusResult(problems, Loc.F("{0:N0} to go", pending), "go", false);
        if (needs.Count > 0) return new ProfileStatusResult(problems, Loc.T("Backed up"), "ok", false);
        if (lastRun is not null)
        {
            // Every phone here is stale, so any pending count it last gave is shown without the go
            // style.
            var unreachablePending = phones.Where(p => p.StillPending is not null).Sum(p => p.StillPending!.Value);
            return new ProfileStatusResult(problems,
                unreachablePending > 0 ? Loc.F("{0:N0} to go", unreachablePending) : "", "plain", false);
        }
        return new ProfileStatusResult(problems, Loc.T("Nothing backed up yet"), "plain", false);
    }

    public static string Day(DateTime at, DateTime now)
    {
        var span = now - at;
        // A time in the future, for example from clock skew, reads as just now.
        if (span < TimeSpan.Zero) return Loc.T("just now");
        if (span.TotalMinutes < 1) return Loc.T("just now");
        if (span.TotalMinutes < 60) return Loc.F("{0} minute{1} ago", (int)span.TotalMinutes, (int)span.TotalMinutes == 1 ? "" : "s");
        // Hours are used only within the same calendar day. From 09:00 to 11:30 is 150 minutes,
        // which gives 2 hours ago.
        if (at.Date == now.Date) return Loc.F("{0} hour{1} ago", (int)span.TotalHours, (int)span.TotalHours == 1 ? "" : "s");
        if (at.Date == now.Date.AddDays(-1)) return Loc.T("yesterday");
        return at.ToString(at.Year == now.Year ? Loc.T("MMM d") : Loc.T("MMM d, yyyy"), Loc.Culture);
    }

    internal static string Times(int n)
    {
        // Counts are capped so the wording stays short: 75 reads as at least 60 times.
        if (n >= 60)
            return Loc.T("at least 60 times");
        return n == 1 ? Loc.T("once") : Loc.F("{0} times", n);
    }
}
