/*
 * Manages the list of profiles kept in the shared settings, where each profile is a folder with
 * its own access key and port. Validation helpers (NameProblem, FolderProblem, CheckSpace) run
 * first, and then AddPersonAsync creates the folder's key file and picks a port. Every change to
 * the list saves the settings, rewrites the libraries file the server reads, and raises
 * PeopleChanged, in that order. Adding or removing a profile also rewrites the environment file,
 * because the first profile in the list supplies the main upload folder and token. Key files are
 * only read from or created in the folders and are never copied into the libraries file.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using ShutterVaultHub.Localization;
using ShutterVaultHub.Models;
using Microsoft.Extensions.Logging;

namespace ShutterVaultHub.Services;

/// <summary>
/// Looks after the people: it makes their folder and its access key, keeps the settings up to date,
/// and writes the libraries file the server reads.
/// </summary>
public sealed class PeopleService : IPeopleService
{
    /// <summary>
    /// Places searched for server-secrets.json, in this order: two hidden data folders, then the
    /// folder itself, since Path.Combine skips the empty entry. The first readable key found wins.
    /// </summary>
    private static readonly string[] KeyLocations = new[] { ".shuttervault", ".homevault", "" };

    /// <summary>
    /// 100 GB in decimal units; drives with less free space than this get a warning from
    /// CheckSpace.
    /// </summary>
    private const long RecommendBelowBytes = 100_000_000_000L;

    private readonly ILogger<PeopleService> _logger;
    private readonly IConfigurationService _config;
    private readonly IProcessManagerService _processManager;

    public PeopleService(
        ILogger<PeopleService> logger,
        IConfigurationService config,
        IProcessManagerService processManager)
    {
        _logger = logger;
        _config = config;
        _processManager = processManager;
    }

    /// <summary>Raised after the people change.</summary>
    public event EventHandler? PeopleChanged;

    /// <summary>
    /// Returns the list held inside the settings object, not a copy, so MoveAsync and
    /// AddPersonAsync change it in place. If the list is null, the getter also stores a new empty
    /// list into the settings.
    /// </summary>
    public IReadOnlyList<PersonSettings> People => _config.GetSettings().People ??= new List<PersonSettings>();

    public bool HasPeople => People.Count > 0;

    public PersonSettings? Find(string id) => People.FirstOrDefault(p => p.Id == id);

    public string LibrariesFilePath => Path.Combine(ServerDirectory, "libraries.json");

    private string ServerDirectory => _processManager.ServerDirectory ?? BackgroundServer.DefaultServerDirectory;

    /// <summary>
    /// Gives one form to compare folders by: an absolute path with no trailing separator. When
    /// GetFullPath throws, for example on bad characters, the trimmed input comes back as it is, so
    /// callers still get a value to compare.
    /// </summary>
    public static string Normalize(string folder)
    {
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder.Trim())); }
        catch { return folder.Trim(); }
    }

    /// <summary>
    /// Case-insensitive, so "C:\Photos" and "c:\photos\" count as the same folder.
    /// </summary>
    public static bool SameFolder(string a, string b) =>
        string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True only when inner is strictly below outer. A separator is added to both so that
    /// "C:\PhotosOld\" does not match "C:\Photos\". "C:\Photos\Ann\" is longer than "C:\Photos\"
    /// and starts with it, so it matches. The same folder has equal length and gives false.
    /// </summary>
    public static bool IsInside(string inner, string outer)
    {
        var child = Normalize(inner).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var parent = Normalize(outer).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return child.Length > parent.Length
            && child.StartsWith(parent, StringComparison.OrdinalIgnoreCase);
    }

    public string? ReadFolderKey(string folder)
    {
        // Same lookup as ReadKey, but a file that fails to read or parse is logged as a warning
        // instead of being passed over silently.
        return ReadKey(folder, (ex, file) =>
            _logger.LogWarning(ex, "Could not read the access key stored with {Path}", file));
    }

    /// <summary>The access key stored in a folder, where the server keeps it.</summary>
    public static string? ReadKey(string folder, Action<Exception, string>? onError = null)
    {
        // A blank folder would otherwise resolve the relative paths against the current directory.
        if (string.IsNullOrWhiteSpace(folder)) return null;

        foreach (var dir in KeyLocations)
        {
            var file = Path.Combine(folder, dir, "server-secrets.json");
            try
            {
                // A missing file is normal and moves on to the next location without counting as
                // an error.
                if (!File.Exists(file)) continue;

                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                // Only a non-blank string apiToken counts. A file with another type or an empty
                // value is passed over like a missing one.
                if (doc.RootElement.TryGetProperty("apiToken", out var token)
                    && token.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(token.GetString()))
                {
                    return token.GetString();
                }
            }
            catch (Exception ex)
            {
                // A locked or malformed file does not stop the search; the remaining locations are
                // still tried.
                onError?.Invoke(ex, file);
            }
        }

        return null;
    }

    /// <summary>
    /// Runs the synchronous file reads on the thread pool, so a slow or sleeping drive does not
    /// block the caller.
    /// </summary>
    public Task<string?> ReadFolderKeyAsync(string folder) => Task.Run(() => ReadFolderKey(folder));

    /// <summary>
    /// Whether a folder holds a Shutter Vault or HomeVault backup.
    /// </summary>
    public static bool IsBackupFolder(string folder)
    {
        try
        {
            // A key file or app.db inside either hidden data folder is enough to count as a
            // backup.
            foreach (var dir in new[] { ".shuttervault", ".homevault" })
            {
                var dataDir = Path.Combine(folder, dir);
                if (File.Exists(Path.Combine(dataDir, "server-secrets.json"))
                    || File.Exists(Path.Combine(dataDir, "app.db")))
                {
                    return true;
                }
            }

            // In the folder itself the rule is stricter: the key file and a database must both be
            // present, so a stray key file alone does not count.
            return File.Exists(Path.Combine(folder, "server-secrets.json"))
                   && (File.Exists(Path.Combine(folder, "app.db"))
                       || File.Exists(Path.Combine(folder, "db.sqlite")));
        }
        catch
        {
            // Unreadable or invalid paths are treated as "not a backup" rather than failing the
            // scan.
            return false;
        }
    }

    /// <summary>Why a name won't work, as words, or null when it will.</summary>
    public string? NameProblem(string name, string? exceptId = null)
    {
        // The limit and the duplicate check both use the trimmed name, so spaces around a name
        // neither count toward the 40 nor make a duplicate look different.
        var wanted = (name ?? "").Trim();
        if (wanted.Length == 0) return Loc.T("Type a name.");
        if (wanted.Length > 40) return Loc.T("That name is too long. Use 40 letters or fewer.");

        // Passing the profile's own id as exceptId lets a rename keep the same name or only change
        // its case.
        var taken = People.FirstOrDefault(p => p.Id != exceptId
                                               && string.Equals(p.Name.Trim(), wanted, StringComparison.OrdinalIgnoreCase));
        if (taken is not null)
        {
            return Loc.F("{0} already has a profile. Use another name, or add a phone from {1} page instead.", taken.Name, PersonText.Possessive(taken.Name));
        }

        return null;
    }

    /// <summary>Why a folder won't work, as words, or null when it will.</summary>
    public string? FolderProblem(string folder, string? exceptId = null) => FolderProblem(folder, People, exceptId);

    public static string? FolderProblem(string folder, IReadOnlyList<PersonSettings> people, string? exceptId = null)
    {
        // Checks run in order and the first problem found is returned, so the user sees one
        // message at a time.
        if (string.IsNullOrWhiteSpace(folder)) return Loc.T("Choose a folder.");
        // Relative paths are refused because they would resolve against whatever the current
        // directory happens to be.
        if (!Path.IsPathRooted(folder)) return Loc.T("Choose a whole folder path, starting with a drive letter.");

        foreach (var person in people)
        {
            if (person.Id == exceptId) continue;

            // Three ways two profiles could share files: the same folder, the new one inside
            // another's, or another's inside the new one. Each gets its own message.
            if (SameFolder(folder, person.Folder))
            {
                return Loc.F("That's {0} folder. Each profile has its own, so pick another folder.", PersonText.Possessive(person.Name));
            }

            if (IsInside(folder, person.Folder))
            {
                return Loc.F("That folder is inside {0} folder. Pick a folder outside it.", PersonText.Possessive(person.Name));
            }

            if (IsInside(person.Folder, folder))
            {
                return Loc.F("{0} folder is inside that one. Pick a folder that doesn't hold another profile's folder.", PersonText.Possessive(person.Name));
            }
        }

        try
        {
            // Also refuses the program's own folder and anything under it. Any error from this
            // check is ignored, so the folder is accepted.
            if (IsInside(folder, AppContext.BaseDirectory) || SameFolder(folder, AppContext.BaseDirectory))
            {
                return Loc.T("That's inside Shutter Vault Hub's own program folder, which updates replace. Pick another folder.");
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Turns a name into a folder name. Characters not allowed in file names become spaces, and
    /// trailing dots are removed. For example, "Ann/Bob." becomes "Ann Bob". A name left empty
    /// falls back to a fixed default.
    /// </summary>
    public static string FolderNameFor(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string((name ?? "").Trim().Select(c => invalid.Contains(c) ? ' ' : c).ToArray()).Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(cleaned) ? "Shutter Vault" : cleaned;
    }

    public string SuggestedFolder(string name)
    {
        var settings = _config.GetSettings();
        // Uses the remembered parent first, then the parent of the last profile's folder, and
        // otherwise a folder under the user's Pictures.
        var parent = SuggestedParent(settings.LastProfileParent, People,
                                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                                  "Pictures", "Shutter Vault"));
        return Path.Combine(parent, FolderNameFor(name));
    }

    /// <summary>
    /// Where the next profile's folder should go: where the last one went, else a sibling of the
    /// last one, else <paramref name="first"/>.
    /// </summary>
    public static string SuggestedParent(string? last, IReadOnlyList<PersonSettings> people, string first)
    {
        // The parent saved when the last profile was added takes precedence over the list itself.
        if (!string.IsNullOrWhiteSpace(last)) return last!;

        var previous = people.LastOrDefault();
        if (previous is not null)
        {
            // A profile at a drive root has no parent directory, so the fixed default is used
            // instead.
            var parent = Path.GetDirectoryName(Normalize(previous.Folder));
            if (!string.IsNullOrEmpty(parent)) return parent!;
        }

        return first;
    }

    /// <summary>
    /// The first two values of the result report whether the drive can be used and whether its free
    /// space is below the recommended amount. The text is the message shown to the user.
    /// </summary>
    public SpaceCheck CheckSpace(string folder)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            if (string.IsNullOrWhiteSpace(root))
            {
                return new SpaceCheck(false, false, Loc.T("Choose a folder on a drive."));
            }

            // DriveInfo needs the root such as "D:\", not the full folder path. The folder itself
            // does not have to exist yet.
            var drive = new DriveInfo(root);
            if (!drive.IsReady)
            {
                // The trailing backslash is removed so the message reads "D:" instead of "D:\".
                return new SpaceCheck(false, false, Loc.F("The {0} drive isn't available. Plug it in, or choose another folder.", root.TrimEnd('\\')));
            }

            var free = drive.AvailableFreeSpace;
            var size = FormatSize(free);
            return free < RecommendBelowBytes
                ? new SpaceCheck(true, true, Loc.F("{0} free on this drive. We recommend a drive with more room.", size))
                : new SpaceCheck(true, false, Loc.F("{0} free on this drive.", size));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Free space check failed for {Folder}", folder);
            return new SpaceCheck(false, false, Loc.T("Couldn't check the space on that drive. Choose another folder."));
        }
    }

    /// <summary>
    /// Decimal units. Examples: 1_500_000_000_000 bytes gives 1500 GB, shown as "1.5 TB". 250e9
    /// gives "250 GB", 5_430_000_000 gives "5.4 GB", and 500_000_000 gives "500 MB". The decimal
    /// separator follows the current culture.
    /// </summary>
    public static string FormatSize(long bytes)
    {
        var gb = bytes / 1_000_000_000d;
        if (gb >= 1000) return $"{gb / 1000d:0.#} TB";
        if (gb >= 100) return $"{gb:0} GB";
        if (gb >= 1) return $"{gb:0.#} GB";
        return $"{bytes / 1_000_000d:0} MB";
    }

    /// <summary>
    /// Makes sure a folder has an access key, and returns it.
    /// </summary>
    public static string EnsureFolderKey(string folder, string? keyIfNone)
    {
        // An existing key is always kept. keyIfNone is only used when no key file can be read
        // anywhere.
        string? existingKey = ReadKey(folder);
        if (existingKey is not null) return existingKey;

        // Lists which key and database files already exist across all three locations, so the code
        // can tell a truly empty folder from one that has data.
        var everything = KeyLocations
            .SelectMany(d => new[] { Path.Combine(folder, d, "server-secrets.json"),
                                     Path.Combine(folder, d, "app.db"),
                                     Path.Combine(folder, d, "db.sqlite") })
            .Where(File.Exists)
            .ToList();

        // Any key file found here could not be read by ReadKey just before. Writing a new key next
        // to it could split the folder's data, so the method stops and asks the user to retry,
        // since a waking drive may be the cause.
        var unreadable = everything.Where(t => t.EndsWith("server-secrets.json", StringComparison.OrdinalIgnoreCase)).ToList();
        if (unreadable.Count > 0)
        {
            throw new InvalidOperationException(Loc.F(
                "Couldn't read the pairing key in {0}. If the drive is waking up, try again in a moment.",
                unreadable[0]));
        }

        // After the check above, this list holds only database files. A database without a key can
        // only be adopted when the caller supplies the key it belongs to.
        var hasDatabase = everything.Count > 0;
        if (hasDatabase && string.IsNullOrWhiteSpace(keyIfNone))
        {
            throw new InvalidOperationException(Loc.T("This folder has a Shutter Vault database but no pairing key, so it can't be added as it is. Choose another folder."));
        }

        // The key is placed beside an existing database so the server finds both together. An
        // empty folder gets the first hidden data folder.
        var dataDir = KeyLocations
            .FirstOrDefault(d => File.Exists(Path.Combine(folder, d, "app.db"))
                                 || File.Exists(Path.Combine(folder, d, "db.sqlite"))) ?? ".shuttervault";

        var dir = Path.Combine(folder, dataDir);
        Directory.CreateDirectory(dir);
        // Only the subfolder is hidden, never the chosen folder itself. Hiding is best effort.
        if (dataDir.Length > 0)
        {
            try { new DirectoryInfo(dir).Attributes |= FileAttributes.Hidden; } catch { }
        }

        // The apiToken is the caller's key or a new one. The authSecret is 32 random bytes written
        // as 64 lowercase hex characters.
        var contents = JsonSerializer.Serialize(new
        {
            apiToken = string.IsNullOrWhiteSpace(keyIfNone) ? TokenGenerator.GenerateToken() : keyIfNone,
            authSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant()
        }, new JsonSerializerOptions { WriteIndented = true });

        var file = Path.Combine(dir, "server-secrets.json");
        try
        {
            // CreateNew never overwrites: if another writer made the file first, the IOException
            // is swallowed and that writer's key is kept.
            using var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write);
            var bytes = Encoding.UTF8.GetBytes(contents);
            stream.Write(bytes, 0, bytes.Length);
        }
        catch (IOException) when (File.Exists(file))
        {
        }

        // Re-reading from disk returns the key that actually won, whether it was written here or
        // by someone else.
        return ReadKey(folder) ?? throw new InvalidOperationException(Loc.F("Couldn't save the pairing key in {0}.", folder));
    }

    /// <summary>A port nobody in the group is using, counting up from the main one.</summary>
    private int NextFreePort()
    {
        var settings = _config.GetSettings();
        // The main port and every profile's port are reserved even when nothing is listening on
        // them right now.
        var taken = new HashSet<int>(People.Select(p => p.Port)) { settings.Port };

        // Searches a fixed window above the main port. For a main port of 3000, it tries 3101
        // through 3399 and stops below 65535.
        for (var port = settings.Port + 101; port < settings.Port + 400 && port < 65535; port++)
        {
            if (taken.Contains(port)) continue;

            try
            {
                // Briefly binding on all interfaces checks that no other program holds the port. A
                // SocketException means it is taken, and the search moves to the next port.
                var listener = new TcpListener(System.Net.IPAddress.Any, port);
                listener.Start();
                listener.Stop();
                return port;
            }
            catch (SocketException)
            {
            }
        }

        throw new InvalidOperationException(Loc.T("No free port for this profile's folder."));
    }

    public async Task<PersonSettings> AddPersonAsync(string name, string folder, string? keyIfNone = null)
    {
        // The name is checked before the folder, so only the first problem found is reported.
        var nameProblem = NameProblem(name) ?? FolderProblem(folder);
        if (nameProblem is not null) throw new InvalidOperationException(nameProblem);

        var full = Normalize(folder);

        // The folder and key are created before the profile is added. If the key can't be secured,
        // an exception is thrown and the settings stay unchanged.
        var key = await Task.Run(() =>
        {
            Directory.CreateDirectory(full);
            return EnsureFolderKey(full, keyIfNone);
        });

        var settings = _config.GetSettings();
        // The id is "p" followed by 8 lowercase hex characters from 4 random bytes.
        var person = new PersonSettings
        {
            Id = "p" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant(),
            Name = name.Trim(),
            Folder = full,
            Port = NextFreePort()
        };

        (settings.People ??= new()).Add(person);
        // Remembered so SuggestedParent offers the same parent for the next profile.
        settings.LastProfileParent = Path.GetDirectoryName(full);

        // The first profile becomes the main upload folder and token, which
        // UpdateEnvironmentFileAsync then writes out.
        if (settings.People.Count == 1)
        {
            settings.UploadDirectory = full;
            settings.ApiToken = key;
        }

        // Settings are saved first, then the libraries file is written from the same list, then
        // the environment file.
        await _config.SaveSettingsAsync(settings);
        await WriteLibrariesFileAsync();
        await _config.UpdateEnvironmentFileAsync(settings.Port, settings.UploadDirectory, settings.Host);

        _logger.LogInformation("Added person {Id} on port {Port}", person.Id, person.Port);
        PeopleChanged?.Invoke(this, EventArgs.Empty);
        return person;
    }

    public async Task RenamePersonAsync(string id, string name)
    {
        var problem = NameProblem(name, id);
        if (problem is not null) throw new InvalidOperationException(problem);

        // The name is checked before the lookup, with this profile's id excluded from the
        // duplicate check.
        var person = Find(id) ?? throw new InvalidOperationException(Loc.T("That profile isn't set up."));
        person.Name = name.Trim();

        await _config.SaveSettingsAsync(_config.GetSettings());
        await WriteLibrariesFileAsync();
        PeopleChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task RemovePersonAsync(string id)
    {
        var settings = _config.GetSettings();
        var person = settings.People?.FirstOrDefault(p => p.Id == id);
        // Removing an unknown id does nothing and raises no event.
        if (person is null) return;

        settings.People!.Remove(person);

        // The new first profile takes over as the main upload folder. If its key can't be read, or
        // no profiles are left, the previous upload folder and token stay as they are.
        var first = settings.People.FirstOrDefault();
        if (first is not null)
        {
            var key = await ReadFolderKeyAsync(first.Folder);
            if (key is not null)
            {
                settings.UploadDirectory = first.Folder;
                settings.ApiToken = key;
            }
        }

        await _config.SaveSettingsAsync(settings);
        await WriteLibrariesFileAsync();
        await _config.UpdateEnvironmentFileAsync(settings.Port, settings.UploadDirectory, settings.Host);
        PeopleChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task MoveAsync(string id, int newIndex)
    {
        var list = _config.GetSettings().People;
        var person = list?.FirstOrDefault(x => x.Id == id);
        if (list is null || person is null) return;

        var currentIndex = list.IndexOf(person);
        // An out-of-range index is clamped to the list. With 3 profiles, an index of 10 moves the
        // profile to position 2, and -1 moves it to position 0.
        newIndex = Math.Clamp(newIndex, 0, list.Count - 1);
        if (currentIndex == newIndex) return;

        // Removing the item before inserting it makes the given index its final position.
        list.RemoveAt(currentIndex);
        list.Insert(newIndex, person);

        await _config.SaveSettingsAsync(_config.GetSettings());
        await WriteLibrariesFileAsync();
        PeopleChanged?.Invoke(this, EventArgs.Empty);
    }

    public Task SaveAsync() => _config.SaveSettingsAsync(_config.GetSettings());

    /// <summary>
    /// The small list the server reads at startup: each profile's folder and the port it answers
    /// on. Nothing secret is in it, since the keys stay in the folders.
    /// </summary>
    public async Task WriteLibrariesFileAsync()
    {
        var path = LibrariesFilePath;

        var contents = JsonSerializer.Serialize(new
        {
            version = 1,
            note = "Written by Shutter Vault Hub. Each profile's folder and the port it answers on; the access keys stay in the folders.",
            libraries = People.Select(p => new { id = p.Id, name = p.Name, folder = p.Folder, port = p.Port }).ToArray()
        }, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

        // The server directory may not exist yet on first run.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a temporary file and then moving it over the real one means the server never
        // reads a half-written list.
        var tmp = path + ".tmp";
        // Written as UTF-8 without a byte-order mark. The relaxed encoder keeps non-ASCII names
        // readable instead of escaping them.
        await File.WriteAllTextAsync(tmp, contents, new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>The Shutter Vault and HomeVault folders sitting inside another folder.</summary>
    public List<FoundBackup> FindBackups(string folder)
    {
        var found = new List<FoundBackup>();
        // The chosen folder itself is always a candidate, even if listing its subfolders fails.
        var candidates = new List<string> { folder };

        try
        {
            foreach (var entry in new DirectoryInfo(folder).EnumerateDirectories())
            {
                // Only direct subfolders are checked. System folders and names starting with "."
                // or "$" are skipped.
                if ((entry.Attributes & FileAttributes.System) == 0
                    && !entry.Name.StartsWith(".")
                    && !entry.Name.StartsWith("$"))
                {
                    candidates.Add(entry.FullName);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not list {Folder}", folder);
        }

        foreach (var candidate in candidates)
        {
            if (!IsBackupFolder(candidate)) continue;

            // Backups already used by a profile are still listed, with AddedAs set to that
            // profile's name.
            var already = People.FirstOrDefault(p => SameFolder(p.Folder, candidate));
            // The folder's last path segment is offered as the profile name. A drive root has
            // none, so the suggestion is empty.
            var leaf = Path.GetFileName(Normalize(candidate));

            found.Add(new FoundBackup
            {
                Folder = Normalize(candidate),
                SuggestedName = string.IsNullOrWhiteSpace(leaf) ? "" : leaf,
                AddedAs = already?.Name
            });
        }

        return found;
    }

    /// <summary>
    /// Asks the server's node tool what is inside a library.
    /// </summary>
    public async Task<LibraryInfo?> ReadLibraryInfoAsync(string folder, bool count = false)
    {
        var node = _processManager.NodeExecutableFullPath;
        var script = Path.Combine(ServerDirectory, "tools", "library-info.js");
        // Returns null when the script runner or its script is missing, the same as any other
        // failure, so callers see "no information".
        if (node is null || !File.Exists(script)) return null;

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = node,
                WorkingDirectory = Path.GetTempPath(),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            psi.ArgumentList.Add(script);
            psi.ArgumentList.Add(folder);
            if (count) psi.ArgumentList.Add("--count");

            // Never run the server's own tool against the wrong library.
            foreach (var name in new[] { "UPLOAD_DIR", "DB_PATH", "LOG_DIR", "API_TOKEN" })
            {
                psi.Environment.Remove(name);
            }

            using var p = Process.Start(psi)!;
            var output = p.StandardOutput.ReadToEndAsync();
            // Standard error is read and thrown away so a full error pipe cannot stall the child
            // process.
            _ = p.StandardError.ReadToEndAsync();

            // Counting photos gets 120 seconds and a plain read gets 30. A process that runs
            // longer is killed together with its child processes, and null is returned.
            var finished = await Task.Run(() => p.WaitForExit(count ? 120_000 : 30_000));
            if (!finished)
            {
                try { p.Kill(true); } catch { }
                return null;
            }

            using var doc = JsonDocument.Parse(await output);
            var root = doc.RootElement;

            var devices = new List<string>();
            if (root.TryGetProperty("devices", out var deviceList) && deviceList.ValueKind == JsonValueKind.Array)
            {
                foreach (var device in deviceList.EnumerateArray())
                {
                    // Devices without a string name are skipped.
                    if (device.TryGetProperty("name", out var n) && n.GetString() is { } name) devices.Add(name);
                }
            }

            DateTime? last = null;
            // A timestamp with no zone is taken as UTC and then shown in local time. A value that
            // can't be parsed leaves the time null.
            if (root.TryGetProperty("lastBackupAt", out var at) && at.ValueKind == JsonValueKind.String
                && DateTime.TryParse(at.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc))
            {
                last = utc.ToLocalTime();
            }

            // A photo count that is missing or not a 32-bit integer leaves the count null.
            int? photos = root.TryGetProperty("photoCount", out var photoCount) && photoCount.TryGetInt32(out var v) ? v : null;

            return new LibraryInfo
            {
                IsBackup = root.TryGetProperty("isBackup", out var b) && b.ValueKind == JsonValueKind.True,
                Devices = devices,
                LastBackupAt = last,
                PhotoCount = photos,
                Readable = !root.TryGetProperty("readError", out _)
            };
        }
        catch (Exception ex)
        {
            // Failures in starting the process or parsing its output are logged at debug level and
            // give null, the same as a timeout.
            _logger.LogDebug(ex, "Could not read library info for {Folder}", folder);
            return null;
        }
    }
}
