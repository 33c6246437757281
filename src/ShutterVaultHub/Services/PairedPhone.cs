/*
 * Stores one phone's id, names, creation and last-seen times, media count and backup state as
 * plain settable properties. The nullable dates and pending count start null, so null means
 * nothing has been recorded yet.
 */
using System;

namespace ShutterVaultHub.Services;

/// <summary>
/// One phone, as the computer knows it.
/// </summary>
public sealed class PairedPhone
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool HasCustomName { get; set; } = false;
    public string? PhoneTag { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? LastSeenAt { get; set; }
    public int MediaCount { get; set; } = 0;
    public string ReportedName { get; set; } = "";
    // Backup state
    public int? StillPending { get; set; } = null;
    public DateTime? PendingAt { get; set; } = null;
    public DateTime? LastBackupAt { get; set; } = null;
    public bool BackupOverdue { get; set; } = false;
    public DateTime? MovedAt { get; set; } = null;
}
