using ShutterVaultHub.Localization;

namespace ShutterVaultHub.Models;

/// <summary>
/// How much of the shared library the hub holds, passed in by whoever knows it.
/// When the totals are not known, the texts show a dash rather than invented numbers.
/// </summary>
public class LibrarySummary
{
    /// <summary>False means unknown, which shows as a dash instead of "0".</summary>
    public bool IsKnown { get; set; }

    /// <summary>Photos and videos in the library.</summary>
    public long MediaCount { get; set; }

    /// <summary>Bytes the library takes up on the hub's disk.</summary>
    public long TotalBytes { get; set; }

    /// <summary>How many devices the library covers, shown under the two stats.</summary>
    public int DeviceCount { get; set; }

    /// <summary>How many phones are paired to this hub; a negative value means unknown.</summary>
    public int PairedDeviceCount { get; set; }

    /// <summary>
    /// True when the summary is known and no phone is paired, whatever the file count says.
    /// </summary>
    public bool NoPhonesPaired => IsKnown && PairedDeviceCount == 0;

    /// <summary>Whether PairedDeviceCount holds a real count rather than a negative "unknown".</summary>
    public bool PairedCountKnown => PairedDeviceCount >= 0;

    /// <summary>The media count, or a dash when unknown.</summary>
    public string MediaCountText => !IsKnown ? "—" : MediaCount.ToString("N0");

    /// <summary>How many phones the library comes from, or nothing when unknown.</summary>
    public string DeviceCountText => !IsKnown ? string.Empty
        : DeviceCount != 1 ? Loc.F("from {0} phones", DeviceCount) : "from 1 phone";

    public string TotalBytesText
    {
        get
        {
            if (!IsKnown) return "—";
            double size = TotalBytes;
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int unit = 0;
            // The units step by 1000, not 1024, and stop at TB. Example: 1,500,000,000 bytes gives
            // "1.5 GB", and anything beyond that range still shows in TB.
            while (size >= 1000 && unit < units.Length - 1)
            {
                size /= 1000;
                unit++;
            }

            // B, KB and MB show whole numbers, for example 1,400,000 bytes as "1 MB". GB and TB
            // keep one decimal, and a trailing ".0" is dropped.
            return unit >= 3 ? $"{size:0.#} {units[unit]}" : $"{size:0} {units[unit]}";
        }
    }

    /// <summary>
    /// This gives dashes for media and size and no device text.
    /// </summary>
    public static LibrarySummary Unknown => new() { IsKnown = false };
}
