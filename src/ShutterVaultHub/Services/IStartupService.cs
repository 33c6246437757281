/*
 * Declares enabling, disabling and checking start-at-login, each returning a bool.
 */
using Microsoft.Win32;

namespace ShutterVaultHub.Services
{
    public interface IStartupService
    {
        bool EnableStartup();
        bool DisableStartup();
        bool IsStartupEnabled();
    }
}
