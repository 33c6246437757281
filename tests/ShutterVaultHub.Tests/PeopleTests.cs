/*
 * Tests PeopleService's add, rename, move and remove against settings saved in a temporary hub,
 * checking that the saved profile list, libraries.json beside the server and the .env stay in
 * step. Each test builds a fresh HubSettings, a ConfigurationService from it, and a PeopleService
 * over a ProcessManagerService; the config is disposed before the hub. The first profile's folder
 * and key are expected to become the computer's own UploadDirectory and ApiToken.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using ShutterVaultHub.Models;
using ShutterVaultHub.Services;
using Xunit;

namespace ShutterVaultHub.Tests;

public sealed class PeopleTests : IAsyncLifetime
{
    private readonly HubSettings _hub = new();
    private ConfigurationService _config = null!;
    private PeopleService _people = null!;

    public async Task InitializeAsync()
    {
        _config = await _hub.ConfigAsync();
        _people = new PeopleService(NullLogger<PeopleService>.Instance, _config,
            new ProcessManagerService(NullLogger<ProcessManagerService>.Instance, _config));
    }

    public Task DisposeAsync()
    {
        _config.Dispose();
        _hub.Dispose();
        return Task.CompletedTask;
    }

    private Task<PersonSettings> Add(string name, string? keyIfNone = null) =>
        _people.AddPersonAsync(name, _hub.Root[name], keyIfNone);

    /// <summary>
    /// Reads the settings back through a separate ConfigurationService, so assertions see what a
    /// fresh instance loads and not only the shared one.
    /// </summary>
    private static AppSettings Saved()
    {
        using var config = new ConfigurationService(NullLogger<ConfigurationService>.Instance);
        return config.GetSettings();
    }

    /// <summary>
    /// Reads apiToken from server-secrets.json in the given data folder, which is .shuttervault
    /// unless another is named.
    /// </summary>
    private static string? Key(string folder, string dataDir = ".shuttervault")
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, dataDir, "server-secrets.json")));
        return doc.RootElement.GetProperty("apiToken").GetString();
    }

    private void Touch(string relative)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_hub.Root[relative])!);
        File.WriteAllText(_hub.Root[relative], "");
    }

    /// <summary>The saved profiles' names, once libraries.json is seen to list the same profiles.</summary>
    private string[] SavedAndListed()
    {
        var saved = Saved().People;
        using var doc = JsonDocument.Parse(File.ReadAllText(_hub.Server["libraries.json"]));
        var libraries = doc.RootElement.GetProperty("libraries").EnumerateArray()
            .Select(l => (l.GetProperty("id").GetString(), l.GetProperty("name").GetString(),
                          l.GetProperty("folder").GetString(), l.GetProperty("port").GetInt32()));
        // Order matters here: libraries.json must list the same id, name, folder and port for each
        // profile, in the saved order.
        Assert.Equal(saved.Select(p => ((string?)p.Id, (string?)p.Name, (string?)p.Folder, p.Port)), libraries);
        return saved.Select(p => p.Name).ToArray();
    }

    [Fact]
    public async Task AddingProfilesGivesEachAFolderKeyAndPortAndTheFirstIsTheComputers()
    {
        var ann = await Add("Ann");
        var bob = await Add("Bob");

        Assert.Equal(new[] { "Ann", "Bob" }, SavedAndListed());
        var saved = Saved();
        Assert.NotEqual(Key(ann.Folder), Key(bob.Folder));
        // Ann, Bob and the computer's own setting must hold three different ports.
        Assert.Equal(3, new[] { saved.Port, ann.Port, bob.Port }.Distinct().Count());
        Assert.Equal((ann.Folder, Key(ann.Folder)), (saved.UploadDirectory, saved.ApiToken));
        Assert.Contains($"UPLOAD_DIR={ann.Folder}", File.ReadAllLines(_hub.Server[".env"]));
    }

    [Theory]
    [InlineData(".shuttervault")]
    [InlineData(".homevault")]
    [InlineData("")]
    public async Task AddingKeepsAKeyAlreadyInTheFolder(string dataDir)
    {
        Directory.CreateDirectory(_hub.Root[Path.Combine("Ann", dataDir)]);
        // With an empty dataDir the secrets file lies directly in Ann's folder; in each of the
        // three places the token already there must survive adding.
        File.WriteAllText(_hub.Root[Path.Combine("Ann", dataDir, "server-secrets.json")], "{\"apiToken\":\"kept\"}");

        await Add("Ann");

        Assert.Equal("kept", Saved().ApiToken);
    }

    [Fact]
    public async Task AKeyGivenForAnOldDatabaseGoesBesideIt()
    {
        Touch("Ann/.homevault/app.db");

        // The given key is only a fallback for when no key exists, and here it must end up in
        // .homevault's secrets beside the old app.db.
        await Add("Ann", keyIfNone: "given");

        Assert.Equal("given", Key(_hub.Root["Ann"], ".homevault"));
    }

    [Fact]
    public async Task AProfileSkipsAPortInUse()
    {
        // The listener keeps GetPort() + 101 busy, and the added profile must not be given that
        // port.
        var busy = new TcpListener(IPAddress.Any, _config.GetPort() + 101);
        busy.Start();
        try
        {
            Assert.NotEqual(_config.GetPort() + 101, (await Add("Ann")).Port);
        }
        finally { busy.Stop(); }
    }

    [Fact]
    public async Task RenameMoveAndRemoveChangeTheSettingsAndTheLibrariesFile()
    {
        var ann = await Add("Ann");
        var bob = await Add("Bob");
        var cy = await Add("Cy");

        await _people.RenamePersonAsync(bob.Id, "Bea");
        Assert.Equal(new[] { "Ann", "Bea", "Cy" }, SavedAndListed());
        // Moving Cy to index 0 makes Cy first, which is why Cy later takes over the computer's
        // folder and key when Ann is removed.
        await _people.MoveAsync(cy.Id, 0);
        Assert.Equal(new[] { "Cy", "Ann", "Bea" }, SavedAndListed());
        await _people.RemovePersonAsync(ann.Id); // the computer's folder and key pass to the first left
        Assert.Equal(new[] { "Cy", "Bea" }, SavedAndListed());

        var saved = Saved();
        Assert.Equal((cy.Folder, Key(cy.Folder)), (saved.UploadDirectory, saved.ApiToken));
        Assert.Contains($"UPLOAD_DIR={cy.Folder}", File.ReadAllLines(_hub.Server[".env"]));
    }

}
