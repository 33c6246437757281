/*
 * Declares the notification-area icon: set up with Initialize, show messages, and release through
 * Dispose.
 */
using System;
using System.Windows;
using Hardcodet.Wpf.TaskbarNotification;
using WinWindow = System.Windows.Window;

namespace ShutterVaultHub.Services
{
    public interface ITrayService : IDisposable
    {
        void Initialize();
        void ShowNotification(string title, string message);
    }
}
