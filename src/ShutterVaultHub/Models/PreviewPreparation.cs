/*
 * Holds how many photo previews are still to be made and whether making them is automatic or
 * stopped by a full disk. Parse builds the record from the server's JSON, and Text turns it into
 * one status line.
 */
using ShutterVaultHub.Localization;

namespace ShutterVaultHub.Models;

/// <summary>
/// How many photo previews are still to be prepared on the hub, and why they may wait.
/// </summary>
public sealed record PreviewPreparation(long Remaining, bool Automatic, bool DiskFull)
{
    public const string Explanation = "Smaller images for browsing on your phone and in the gallery. This is separate from copying photos from your phone. The count refreshes about every 30 seconds.";

    /// <summary>
    /// Zero or a negative count hides the line.
    /// </summary>
    public bool IsVisible => Remaining > 0;

    /// <summary>
    /// DiskFull is checked before Automatic, so a full disk shows the paused message even when
    /// previews are automatic.
    /// </summary>
    public string Text => !IsVisible ? string.Empty
        : DiskFull ? Loc.F("Photo previews paused: low disk space · {0} remaining", Remaining.ToString("N0"))
        : Automatic ? Loc.F("Preparing photo previews · {0} remaining", Remaining.ToString("N0"))
        : Loc.F("Photo previews waiting · {0} remaining", Remaining.ToString("N0"));

    /// <summary>Reads the server's <c>{"remaining", "automatic", "disk_full"}</c>; null when it can't.</summary>
    public static PreviewPreparation? Parse(string json)
    {
        // Only JsonException is turned into null here.
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Without a "remaining" number that fits an Int64, nothing is returned.
            if (!root.TryGetProperty("remaining", out var remaining) || !remaining.TryGetInt64(out var count)) return null;
            // Only a JSON literal true sets a flag. A missing field, the string "true" or 1 all
            // give false.
            return new PreviewPreparation(count,
                root.TryGetProperty("automatic", out var a) && a.ValueKind == System.Text.Json.JsonValueKind.True,
                root.TryGetProperty("disk_full", out var d) && d.ValueKind == System.Text.Json.JsonValueKind.True);
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
