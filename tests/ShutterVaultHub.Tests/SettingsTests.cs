/*
 * Tests that ConfigurationService keeps the Hub's settings in the folder named by
 * SVHUB_SETTINGS_DIR, which HubSettings points at a temporary folder. They check that a fresh
 * service instance reads the saved values back, that the bind host is reset on load, and that the
 * server's .env file and keep-awake flag are written beside the server.js named in the settings.
 * Each test creates its HubSettings before any ConfigurationService, because the service finds its
 * folder through that process-wide variable.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ShutterVaultHub.Models;
using ShutterVaultHub.Services;
using Xunit;

namespace ShutterVaultHub.Tests;

public class SettingsTests
{
    [Fact]
    public async Task SavedSettingsComeBackOnTheNextLoad()
    {
        using var hub = new HubSettings();
        // The returned service is disposed at once by the empty block, so the values checked below
        // come only from what the second instance reads off disk.
        using (await hub.ConfigAsync(s =>
        {
            s.Port = 3456;
            s.ApiToken = "key-1";
            s.AutoCheckForUpdates = false;
            s.People.Add(new PersonSettings { Id = "p1", Name = "Ann", Folder = hub.Root["Ann"], Port = 3557 });
        })) { }

        using var next = new ConfigurationService(NullLogger<ConfigurationService>.Instance);
        var loaded = next.GetSettings();

        Assert.True(next.SettingsFileExists);
        // ServerPath is expected to be the server.js that ConfigAsync put into the settings before
        // saving.
        Assert.Equal((3456, "key-1", false, hub.Server["server.js"]),
                     (loaded.Port, loaded.ApiToken, loaded.AutoCheckForUpdates, loaded.ServerPath));
        var person = Assert.Single(loaded.People);
        Assert.Equal(("p1", "Ann", 3557), (person.Id, person.Name, person.Port));
    }

    [Theory]
    [InlineData("{\"Host\":\"127.0.0.1\",\"Port\":4000}", 4000)] // another bind host is reset
    [InlineData("{ not json", 3000)]                              // unreadable: the defaults
    public void StoredSettingsLoadWithTheWildcardBindHost(string stored, int port)
    {
        using var hub = new HubSettings();
        File.WriteAllText(hub.Root["settings.json"], stored);

        using var config = new ConfigurationService(NullLogger<ConfigurationService>.Instance);

        Assert.Equal((port, "0.0.0.0"), (config.GetPort(), config.GetSettings().Host));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)] // a relative upload folder is the server folder's
    public async Task TheEnvironmentFileTellsTheServerItsPortFoldersAndKey(bool relativeUploads)
    {
        using var hub = new HubSettings();
        using var config = await hub.ConfigAsync(s => { s.Port = 3100; s.ApiToken = "key-2"; });
        var upload = relativeUploads ? "photos" : hub.Root["photos"];
        // Path.Combine returns an absolute second path unchanged, so only the relative "photos"
        // ends up under the server folder.
        var full = Path.GetFullPath(Path.Combine(hub.Server.Path, upload));
        var data = full + "/.shuttervault";

        await config.UpdateEnvironmentFileAsync(3100, upload, "0.0.0.0");

        // Assert.Equal on arrays also checks order, so the lines must be written in exactly this
        // sequence, with every data path under the upload folder's .shuttervault.
        Assert.Equal(new[]
        {
            "PORT=3100", "HOST=127.0.0.1", $"UPLOAD_DIR={full}", $"LOG_DIR={data}/.logs", $"DB_PATH={data}/app.db",
            $"PARTS_DIR={data}/.parts", $"UPLOADS_TMP_DIR={data}/.staging", "API_TOKEN=key-2"
        }, File.ReadAllLines(hub.Server[".env"]));
        // The log folder must be created, not only named.
        Assert.True(Directory.Exists(data + "/.logs"));
    }

    [Theory]
    [InlineData(true, "1")]
    [InlineData(false, "0")]
    public async Task TheKeepAwakeFlagLiesBesideTheEnvironmentFile(bool keepAwake, string flag)
    {
        using var hub = new HubSettings();
        using var config = await hub.ConfigAsync(s => s.KeepAwakeWhenPluggedIn = keepAwake);

        config.WriteKeepAwakeFlag();

        // The whole file is compared, so it holds just "1" or "0" with no line break.
        Assert.Equal(flag, File.ReadAllText(hub.Server["keep-awake.flag"]));
    }
}
