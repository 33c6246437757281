/*
 * Declares the store of people and their folders. It offers an ordered read-only list, lookup by
 * id, and name and folder checks that return an optional string and can leave one person's id out.
 * It also offers a suggested folder, a space check, async add, rename, remove, reorder and save,
 * backup discovery, library info, and a PeopleChanged event.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ShutterVaultHub.Models;

namespace ShutterVaultHub.Services
{
    public enum FolderKind { Problem, IsBackup, BackupInside, NewInside, New }

    public interface IPeopleService
    {
        IReadOnlyList<PersonSettings> People { get; }
        bool HasPeople { get; }
        PersonSettings? Find(string id);
        string ReadFolderKey(string folder);
        Task<string?> ReadFolderKeyAsync(string folder);
        string? NameProblem(string name, string? exceptId = null);
        string? FolderProblem(string folder, string? exceptId = null);
        string? SuggestedFolder(string name);
        SpaceCheck CheckSpace(string folder);
        Task<PersonSettings> AddPersonAsync(string name, string folder, string? keyIfNone = null);
        Task RenamePersonAsync(string id, string name);
        Task RemovePersonAsync(string id);
        Task MoveAsync(string id, int newIndex);
        Task SaveAsync();
        Task WriteLibrariesFileAsync();
        List<FoundBackup> FindBackups(string folder);
        Task<LibraryInfo?> ReadLibraryInfoAsync(string folder, bool count = false);
        string LibrariesFilePath { get; }
        event EventHandler? PeopleChanged;
    }
}
