/*
 * Exercises FolderRules.Check on folders built in a temporary directory, always with the name Ann
 * and no other profiles. The cases are a folder that is itself a backup, a folder that holds
 * backups, and a folder that is missing or empty.
 */
using ShutterVaultHub.Models;
using ShutterVaultHub.Services;
using Xunit;

namespace ShutterVaultHub.Tests;

// Problem and NewInside carry a message made by Loc (WPF), so those kinds cannot be checked here.
public sealed class FolderRulesTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    private static FolderCheck Check(string folder, string name = "Ann") => FolderRules.Check(folder, name, [], null);

    [Fact]
    public void AFolderHoldingABackupIsUsedAsItIs()
    {
        var folder = _dir["Photos"];
        Directory.CreateDirectory(Path.Combine(folder, ".shuttervault"));
        File.WriteAllText(Path.Combine(folder, ".shuttervault", "server-secrets.json"), "{}");
        File.WriteAllText(Path.Combine(folder, "1.jpg"), "");

        // The trailing slash must come back normalized away, and the photo beside the data folder
        // doesn't turn a backup into NewInside.
        Assert.Equal(new FolderCheck(FolderKind.IsBackup, folder), Check(folder + "/"));
    }

    [Theory]
    [InlineData("Old", "Old", false, "Ann")]        // another name: a new folder would be named for her
    [InlineData("Album,Ann", "Ann", true, "Ann 2")] // hers wins; a new one needs a free name
    public void AnOlderBackupInsideIsOffered(string backups, string offered, bool matches, string newFolder)
    {
        foreach (var name in backups.Split(','))
        {
            Directory.CreateDirectory(_dir[$"{name}/.homevault"]);
            File.WriteAllText(_dir[$"{name}/.homevault/app.db"], "{}");
        }
        Directory.CreateDirectory(_dir["Music"]);

        // With Album and Ann both holding .homevault backups, the one named Ann is offered and
        // matches. Since Ann is taken, the free name for a new folder becomes Ann 2. Music, which
        // holds no backup, plays no part.
        Assert.Equal(new FolderCheck(FolderKind.BackupInside, InsideBackup: _dir[offered], NewFolderIfNo: _dir[newFolder],
                                     InsideMatchesName: matches), Check(_dir.Path));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AMissingOrEmptyFolderIsNew(bool exists)
    {
        var folder = _dir["Ann"];
        if (exists) Directory.CreateDirectory(folder);

        // Missing and existing-but-empty both count as New, with the given path as the folder to
        // use.
        Assert.Equal(new FolderCheck(FolderKind.New, folder), Check(folder));
    }

    [Fact]
    public void AFolderOnADriveIsInsideThatDrivesRoot()
    {
        var root = Path.GetPathRoot(_dir.Path)!;

        // A path below the drive root is inside it, but the root is not inside itself.
        Assert.True(PeopleService.IsInside(_dir.Path, root));
        Assert.False(PeopleService.IsInside(root, root));
    }
}
