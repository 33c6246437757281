namespace ShutterVaultHub.Services;

/// <summary>
/// Where a gateway hub can be reached, and the key that goes with it.
/// </summary>
public sealed record HubTarget(
    string Host,
    int Port,
    string Token);
