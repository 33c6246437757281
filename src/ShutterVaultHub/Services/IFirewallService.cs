/*
 * Declares the firewall operations the app uses: test, open and close a port, check a program's
 * access on a port as a FirewallCheck, and allow a program, with an optional callback on approval.
 */
using System;
using System.Security.Principal;
using System.Threading.Tasks;

namespace ShutterVaultHub.Services
{
    public enum FirewallAccess { Allowed, Blocked, Missing, Unknown }

    public interface IFirewallService
    {
        Task<bool> IsPortOpenAsync(int port);
        Task<bool> OpenFirewallPortAsync(int port);
        Task<bool> CloseFirewallPortAsync(int port);
        Task<FirewallCheck> CheckAppAccessAsync(string programPath, int port);
        Task<bool> AllowAppAsync(string programPath, Action? onApproved = null);
    }
}
