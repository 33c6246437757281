namespace ShutterVaultHub.Services;

/// <summary>
/// How many damaged copies are still waiting and how many are gone.
/// </summary>
public sealed record DamagedCopies(int Waiting, int Gone);
