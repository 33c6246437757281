using ShutterVaultHub.Localization;

namespace ShutterVaultHub.Services;

/// <summary>
/// The keep-awake flag the server reads beside its .env: "1" keeps this PC awake while it is
/// plugged in, so phones can back up at night; "0" lets it sleep as Windows decides.
/// </summary>
public static class KeepAwake
{
    public const string FlagFileName = "keep-awake.flag";

    public static void WriteEnabled(string folder, bool enabled)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, FlagFileName), enabled ? "1" : "0");
    }

    /// <summary>Whether this PC runs on a battery, so "plugged in" means something.</summary>
    public static bool HasBattery() =>
        System.Windows.Forms.SystemInformation.PowerStatus.BatteryChargeStatus != System.Windows.Forms.BatteryChargeStatus.NoSystemBattery;
}

public static class KeepAwakeText
{
    public static string Switch => Loc.T("Keep this computer awake when plugged in");

    public static string Note(bool hasBattery) => hasBattery
        ? Loc.T("Phones back up at night. This computer stays awake while it's plugged in, and sleeps as usual on battery.")
        : Loc.T("Phones back up at night. This computer stays awake so they can reach it.");
}
