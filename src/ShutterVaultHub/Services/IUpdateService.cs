/*
 * Declares the self-update flow. UpdateState runs from checking through available and installing,
 * plus a backup wait and two failure states. The service exposes the current version, any offer, a
 * Changed event, check, install and start calls, and a window-open hook.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace ShutterVaultHub.Services
{
    public enum UpdateState
    {
        None, Checking, UpToDate, Available, Installing,
        WaitingForBackup,
        CouldntCheck,
        CouldntInstall
    }

    public interface IUpdateService
    {
        UpdateState  State   { get; }
        Version      Current { get; }
        UpdateOffer? Offer   { get; }
        event EventHandler? Changed;
        Task CheckAsync();
        Task InstallAsync();
        void Start();
        Func<bool>?  WindowIsOpen { get; set; }
    }
}
