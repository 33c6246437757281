// Stand-in for Hardcodet.NotifyIcon.Wpf, which TrayService names but no registry here serves.
// Only what TrayService calls; the tray icon itself is H.NotifyIcon.Wpf's.
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon { Info }

    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        // An icon made from code, not placed in XAML, appears only once it is created.
        public TaskbarIcon() => ForceCreate(enablesEfficiencyMode: false);

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol) =>
            ShowNotification(title, message, NotificationIcon.Info);
    }
}
