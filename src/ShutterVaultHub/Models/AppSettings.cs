using System.Collections.Generic;

namespace ShutterVaultHub.Models
{
    /// <summary>
    /// Each initializer below is the default for that setting.
    /// </summary>
    public class AppSettings
    {
        public bool AutoStartServer { get; set; } = false;
        public int Port { get; set; } = 3000;
        public string UploadDirectory { get; set; } = "uploads";
        public string ServerPath { get; set; } = "Server\\server.js";
        public string ProcessName { get; set; } = "shuttervaulthub";
        public bool KeepAwakeWhenPluggedIn { get; set; } = true;
        public string Host { get; set; } = "0.0.0.0"; // Default Host 0.0.0.0
        public string? ApiToken { get; set; } = null; // Optional API token

        // Whether the first-run setup has been completed.
        public bool SetupCompleted { get; set; } = false;

        // Where node.exe is. Null means not known yet.
        public string? NodePath { get; set; } = null;

        /// <summary>
        /// Off unless set, while every day flag below defaults to on.
        /// </summary>
        public bool ScheduleEnabled { get; set; }

        // Null until a folder has been opened.
        public string? LastProfileParent { get; set; } = null;

        // When the activity list was last cleared, if it has been.
        public System.DateTime? ActivityClearedAt { get; set; } = null;

        /// <summary>
        /// Starts as an empty list, never null.
        /// </summary>
        public List<PersonSettings> People { get; set; } = new();

        /// <summary>
        /// Kept as hour-and-minute text. The defaults put the start after the stop.
        /// </summary>
        public string ScheduleStartTime { get; set; } = "23:00";
        public string ScheduleStopTime { get; set; } = "07:00";

        public bool ScheduleMonday { get; set; } = true;
        public bool ScheduleTuesday { get; set; } = true;
        public bool ScheduleWednesday { get; set; } = true;
        public bool ScheduleThursday { get; set; } = true;
        public bool ScheduleFriday { get; set; } = true;
        public bool ScheduleSaturday { get; set; } = true;
        public bool ScheduleSunday { get; set; } = true;
public string Language { get; set; } = "auto";  // "en", "es", "auto"

        public bool AutoCheckForUpdates { get; set; } = true;

        /// <summary>
        /// Applies only while AutoCheckForUpdates is on, because the update loop returns before
        /// installing when checking is off.
        /// </summary>
        public bool AutoInstallUpdates { get; set; } = false;

        // An alternative address for the update feed; empty means the default one.
        public string? UpdateFeedUrl { get; set; }
    }

    
    
    public class PersonSettings
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Folder { get; set; } = "";
        public int Port { get; set; } = 0; // Local port for this person's profile
        public System.DateTime? ActivityClearedAt { get; set; } = null;
    }

/// <summary>
/// Holds the same defaults as AppSettings, except that the port here is text.
/// </summary>
public class ServerConfiguration
    {
        public string DefaultPort { get; set; } = "3000";
        public string DefaultUploadDirectory { get; set; } = "uploads";
        public string ServerPath { get; set; } = "Server\\server.js";
        public string ProcessName { get; set; } = "shuttervaulthub";
        public string HealthCheckEndpoint { get; set; } = "/health";
        public string FilesEndpoint { get; set; } = "/files";
    }
}
