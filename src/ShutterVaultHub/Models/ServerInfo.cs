using ShutterVaultHub.Localization;

namespace ShutterVaultHub.Models
{
    /// <summary>
    /// Server status and metrics information
    /// </summary>
    public class ServerInfo
    {
        /// <summary>
        /// Current server status
        /// </summary>
        public ServerStatus Status { get; set; }
        
        /// <summary>
        /// Process ID of the running server
        /// </summary>
        public int? ProcessId { get; set; }
        
        /// <summary>
        /// Server uptime
        /// </summary>
        public TimeSpan? Uptime { get; set; }
        
        /// <summary>
        /// Memory usage in bytes
        /// </summary>
        public long? MemoryUsage { get; set; }
        
        /// <summary>
        /// Server version
        /// </summary>
        public string? Version { get; set; }
        
        /// <summary>
        /// Whether server is reachable via HTTP
        /// </summary>
        public bool IsReachable { get; set; }
        
        /// <summary>
        /// Last status update timestamp
        /// </summary>
        public DateTime? LastUpdated { get; set; } = DateTime.Now;
        
        /// <summary>
        /// Error message if any
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Status as display string
        /// </summary>
        public string StatusDisplayText => Status switch
        {
            ServerStatus.Online => Loc.T("Online"),
            ServerStatus.Offline => Loc.T("Offline"),
            ServerStatus.Starting => Loc.T("Starting…"),
            ServerStatus.Stopping => Loc.T("Stopping…"),
            _ => Loc.T("Unknown")
        };

        /// <summary>
        /// Uptime as formatted string
        /// </summary>
        public string UptimeDisplayText => Uptime is { } u ? $@"{(int)u.TotalHours:00}:{u:mm\:ss}" : "N/A";

        /// <summary>
        /// Memory usage as formatted string
        /// </summary>
        public string MemoryDisplayText => MemoryUsage.HasValue 
            ? $"{MemoryUsage.Value / 1024.0 / 1024.0:F1} MB"
            : "N/A";

        /// <summary>
        /// Process ID as display string
        /// </summary>
        public string ProcessDisplayText => ProcessId?.ToString() ?? "N/A";
    }

    /// <summary>
    /// PM2 process information
    /// </summary>
    public class PM2ProcessInfo
    {
        /// <summary>
        /// Process name
        /// </summary>
        public string Name { get; set; } = string.Empty;
        
        /// <summary>
        /// Process status
        /// </summary>
        public string Status { get; set; } = string.Empty;
        
        /// <summary>
        /// Process ID
        /// </summary>
        public int ProcessId { get; set; }
        
        /// <summary>
        /// Process start time
        /// </summary>
        public DateTime StartTime { get; set; }
        
        /// <summary>
        /// Memory usage in bytes
        /// </summary>
        public long Memory { get; set; }
        
        /// <summary>
        /// CPU usage percentage
        /// </summary>
        public double Cpu { get; set; }
        
        /// <summary>
        /// Restart count
        /// </summary>
        public int Restarts { get; set; }
    }
}
