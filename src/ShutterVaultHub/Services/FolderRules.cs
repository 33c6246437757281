using ShutterVaultHub.Localization;
using ShutterVaultHub.Models;

namespace ShutterVaultHub.Services;

/// <summary>What a folder chosen for a profile turns out to be (see <see cref="FolderRules.Check"/>).</summary>
public sealed record FolderCheck(
    FolderKind Kind,
    string? UseFolder = null,
    string? InsideBackup = null,
    string? NewFolderIfNo = null,
    bool InsideMatchesName = false,
    string? Message = null);

/// <summary>
/// Decides what a folder chosen for a profile becomes, from the folder, the profile's name and
/// the other profiles. The rules about other profiles' folders are PeopleService's.
/// </summary>
public static class FolderRules
{
    public static FolderCheck Check(string folder, string name, IReadOnlyList<PersonSettings> people, string? exceptId)
    {
        var problem = PeopleService.FolderProblem(folder, people, exceptId);
        if (problem is not null) return new FolderCheck(FolderKind.Problem, Message: problem);

        var full = PeopleService.Normalize(folder);
        if (PeopleService.IsBackupFolder(full)) return new FolderCheck(FolderKind.IsBackup, full);

        string[] subfolders;
        try
        {
            if (!Directory.Exists(full) || !Directory.EnumerateFileSystemEntries(full).Any())
                return new FolderCheck(FolderKind.New, full);
            subfolders = Directory.GetDirectories(full);
        }
        catch (Exception)
        {
            return new FolderCheck(FolderKind.Problem, Message: Loc.T("Couldn't open that folder. Choose another folder."));
        }

        var named = PeopleService.FolderNameFor(name);
        var fresh = FreeFolder(full, named);

        var backups = subfolders.Where(PeopleService.IsBackupFolder).ToList();
        if (backups.Count > 0)
        {
            var inside = backups.FirstOrDefault(b => IsNamed(b, named)) ?? backups[0];
            return new FolderCheck(FolderKind.BackupInside, InsideBackup: PeopleService.Normalize(inside),
                                   NewFolderIfNo: fresh, InsideMatchesName: IsNamed(inside, named));
        }

        return new FolderCheck(FolderKind.NewInside, fresh,
            Message: Loc.F("This folder has other things in it, so the photos go in a new folder inside it: {0}", fresh));
    }

    private static bool IsNamed(string folder, string name)
        => string.Equals(Path.GetFileName(PeopleService.Normalize(folder)), name, StringComparison.OrdinalIgnoreCase);

    /// <summary>A folder inside <paramref name="parent"/> named for the person that isn't there yet.</summary>
    private static string FreeFolder(string parent, string name)
    {
        var path = Path.Combine(parent, name);
        for (var i = 2; Directory.Exists(path) || File.Exists(path); i++) path = Path.Combine(parent, $"{name} {i}");
        return path;
    }
}
