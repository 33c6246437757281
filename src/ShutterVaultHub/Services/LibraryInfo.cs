namespace ShutterVaultHub.Services;

/// <summary>A Shutter Vault or HomeVault backup folder found inside another folder.</summary>
public sealed class FoundBackup
{
    public string Folder { get; init; } = "";
    public string SuggestedName { get; init; } = "";
    /// <summary>The profile that already uses it, if any.</summary>
    public string? AddedAs { get; init; }
}

/// <summary>What the server's library-info tool says a library holds.</summary>
public sealed class LibraryInfo
{
    public bool IsBackup { get; init; }
    public List<string> Devices { get; init; } = new();
    public DateTime? LastBackupAt { get; init; }
    public int? PhotoCount { get; init; }
    public bool Readable { get; init; } = true;
}
