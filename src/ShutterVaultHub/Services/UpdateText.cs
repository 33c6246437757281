using ShutterVaultHub.Localization;

namespace ShutterVaultHub.Services;

// The wording the updates section shows, held in the model rather than where it
// is drawn so it can be pinned down without a window - every string goes
// through the catalog so a translation is only ever in one place.
public static class UpdateText
{
    public static string Heading => Loc.T("Updates");
    public static string Check => Loc.T("Check for Updates");
    public static string Install => Loc.T("Install Update");
    public static string AutoCheck => Loc.T("Automatically check for updates");
    public static string AutoInstall => Loc.T("Automatically install updates");

    /// <summary>
    /// Available and WaitingForBackup need the offered version; without it, they and any unlisted
    /// state give an empty string.
    /// </summary>
    public static string Status(UpdateState state, Version? offered) => state switch
    {
        UpdateState.Checking           => Loc.T("Checking for updates…"),
        UpdateState.UpToDate           => Loc.T("You're up to date"),
        UpdateState.Available          => offered == null ? "" : Loc.F("Version {0} is available", UpdateFeed.Display(offered)),
        UpdateState.Installing         => Loc.T("Installing update…"),
        UpdateState.WaitingForBackup   => offered == null ? "" : Loc.F("Version {0} will install when the backup finishes", UpdateFeed.Display(offered)),
        UpdateState.CouldntCheck       => Loc.T("Couldn't check for updates"),
        UpdateState.CouldntInstall     => Loc.T("Couldn't install the update"),
        _                              => "",
    };

    // Which color the status is drawn in.
    public static string Kind(UpdateState state) => state switch
    {
        UpdateState.UpToDate => "good",
        UpdateState.CouldntCheck or UpdateState.CouldntInstall => "warn",
        _ => "",
    };

    // The button each state offers.
    public static bool ShowCheck(UpdateState state) => state switch
    {
        UpdateState.None or UpdateState.UpToDate or UpdateState.CouldntCheck or UpdateState.CouldntInstall => true,
        _ => false,
    };
    /// <summary>
    /// Shown only in the one state where ShowCheck is false, so the two buttons never appear
    /// together.
    /// </summary>
    public static bool ShowInstall(UpdateState state) => state == UpdateState.Available;

    /// <summary>
    /// Uses Display, so a zero revision is dropped here too.
    /// </summary>
    public static string VersionLine(Version current) => Loc.F("Version {0}", UpdateFeed.Display(current));
}
