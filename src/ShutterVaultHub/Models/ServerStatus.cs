/*
 * Names the states reported for the backup server; Offline is the default value.
 */
namespace ShutterVaultHub.Models
{
    public enum ServerStatus { Offline, Online, Starting, Stopping, Unknown }
}
