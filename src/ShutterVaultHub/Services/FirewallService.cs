namespace ShutterVaultHub.Services;

public record FirewallCheck(FirewallAccess Access, bool OnPublicNetwork);
