/*
 * Checks how BackupActivityFold.Fold merges backup reports that found nothing new. Runs are given
 * newest first. Alike reports from one profile's phone on one day fold into a row that carries the
 * newest run, the count, and the earliest time as From. Any field that differs keeps runs apart.
 */
using ShutterVaultHub.Models;
using ShutterVaultHub.Services;
using Xunit;

namespace ShutterVaultHub.Tests;

public class ActivityFoldTests
{
    private static readonly DateTime Day = new(2025, 6, 1);

    /// <summary>A report of a backup that found nothing new.</summary>
    private static BackupRun Empty(string profile, string phone, int hour) => new()
    {
        ProfileId = profile, ProfileName = profile, PhoneName = phone, IsReport = true, Outcome = "completed",
        StartedAt = Day.AddHours(hour), EndedAt = Day.AddHours(hour)
    };

    [Fact]
    public void AlikeEmptyReportsOfAPhoneOnADayFoldIntoOneLine()
    {
        var rows = BackupActivityFold.Fold(new[]
        {
            Empty("p1", "Pixel", 22), Empty("p2", "iPhone", 21), Empty("p1", "Pixel", 20), Empty("p1", "Pixel", 8)
        });

        // Pixel's 22, 20 and 8 o'clock reports become one row of 3 spanning 8 to 22, even with the
        // iPhone report between them, and the iPhone row stays single.
        Assert.Equal(new[] { ("Pixel", 22, 3, 8), ("iPhone", 21, 1, 21) },
                     rows.Select(r => (r.Latest.PhoneName, r.Latest.EndedAt.Hour, r.Count, r.From.Hour)));
    }

    [Theory]
    [InlineData("day")]
    [InlineData("profile")]
    [InlineData("phone")]
    [InlineData("outcome")]
    [InlineData("detail")]
    [InlineData("photos")]
    [InlineData("failed")]
    [InlineData("not a report")]
    public void RunsThatDifferStayApart(string difference)
    {
        var older = Empty("p1", "Pixel", 20);
        // Each case changes exactly one field of the 20 o'clock run, so every single difference on
        // its own must leave two rows.
        switch (difference)
        {
            case "day": older.EndedAt = older.EndedAt.AddDays(-1); break;
            case "profile": older.ProfileId = "p2"; break;
            case "phone": older.PhoneName = "iPhone"; break;
            case "outcome": older.Outcome = "interrupted"; break;
            case "detail": older.Detail = "Storage full"; break;
            case "photos": older.Photos = 1; break;
            case "failed": older.Failed = 1; break;
            default: older.IsReport = false; break;
        }

        Assert.Equal(2, BackupActivityFold.Fold(new[] { Empty("p1", "Pixel", 22), older }).Count);
    }

    [Fact]
    public void AnotherKindOfRunInBetweenEndsTheGroup()
    {
        var busy = Empty("p1", "Pixel", 21);
        busy.Photos = 5;

        // The 21 o'clock run has the same phone and day but 5 photos, so the 22 and 20 reports
        // can't join across it, giving three rows of one.
        Assert.Equal(new[] { 1, 1, 1 },
                     BackupActivityFold.Fold(new[] { Empty("p1", "Pixel", 22), busy, Empty("p1", "Pixel", 20) }).Select(r => r.Count));
    }
}
