/*
 * Declares the settings contract the app's services depend on: reading and saving settings with a
 * change event, writing the server's environment file, and working out the port, host addresses,
 * gallery link and keep-awake flag.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ShutterVaultHub.Models;

namespace ShutterVaultHub.Services
{
    public interface IConfigurationService
    {
        event EventHandler? SettingsChanged;
        bool SettingsFileExists { get; }
        AppSettings GetSettings();
        Task SaveSettingsAsync(AppSettings settings);
        Task UpdateEnvironmentFileAsync(int port, string uploadDirectory, string host);
        int GetPort();
        string GetConnectHost();
        string? GetLanIPv4();
        IReadOnlyList<string> GetAllLanIPv4();
        string GetGalleryUrl(bool withKey);
        void WriteKeepAwakeFlag();
    }
}
