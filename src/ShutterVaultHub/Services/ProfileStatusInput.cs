namespace ShutterVaultHub.Services;

/// <summary>
/// Why a profile isn't in good shape: a key naming the problem, its title and description,
/// since when it's been going on, and - where there is a one-click fix - the text and the
/// action for it.
/// </summary>
public sealed record ProfileProblem(
    string Key, string Title, string Description,
    DateTime? Since = null, string? ActionText = null, string? Action = null);

/// <summary>
/// What to say about a profile: the problems it has and its one status line.
/// </summary>
/// <param name="StateKind">Which kind of state the status line describes.</param>
/// <param name="StateIsLastBackup">Whether the status line describes the profile's last backup.</param>
public sealed record ProfileStatusResult(
    IReadOnlyList<ProfileProblem> Problems, string StateText, string StateKind, bool StateIsLastBackup);

/// <summary>
/// The facts about a profile its status is worked out from: its setup, its phones (now,
/// and every device it ever had), its recent backups, and how its folder and its backup
/// drive look.
/// </summary>
public sealed class ProfileStatusInput
{
    public string Name { get; init; } = "";
    public string Folder { get; init; } = "";
    /// <summary>
    /// These three have no default, so each stays null unless it is set when the input is built.
    /// </summary>
    public IReadOnlyList<PairedPhone> Phones { get; init; }
    public IReadOnlyList<PairedPhone> EverPaired { get; init; }
    public IReadOnlyList<BackupRun> Runs { get; init; }

    /// <summary>Whether the PC's connection is up.</summary>
    public bool Online { get; init; } = true;
    /// <summary>
    /// This defaults to local time, taken when the input is built. Set it to work the status out
    /// for a fixed moment.
    /// </summary>
    public DateTime Now { get; init; } = DateTime.Now;

    /// <summary>Whether the drive holding the folder is connected...</summary>
    public bool Available { get; init; } = true;
    /// <summary>...and how much of it is left and how big it is.</summary>
    public long? DriveFreeBytes { get; init; }
    /// <summary>
    /// Null for either of these means the size wasn't given. Both are in bytes.
    /// </summary>
    public long? DriveTotalBytes { get; init; }

    /// <summary>Which of this profile's saved copies are damaged.</summary>
    public DamagedCopies? Damaged { get; init; }
}
