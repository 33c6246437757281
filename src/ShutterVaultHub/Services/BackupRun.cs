/*
 * Carries the timing, photo and video counts, failure count and result text of one backup run as
 * plain settable properties; every string except ProfileId starts empty, so readers need no null
 * checks on them.
 */
using System;

namespace ShutterVaultHub.Services;

/// <summary>
/// One backup, finished or not.
/// </summary>
public sealed class BackupRun
{
    public string? ProfileId { get; set; }
    public string ProfileName { get; set; } = "";
    public string PhoneName { get; set; } = "";
    public DateTime StartedAt { get; set; }
    public DateTime EndedAt { get; set; }
    public int Photos { get; set; }
    public int Videos { get; set; }
    public int Failed { get; set; }
    public string Trigger { get; set; } = "";
    public string Outcome { get; set; } = "";
    public string Detail { get; set; } = "";
    public bool IsReport { get; set; }
    public int DailyLimit { get; set; } = 0;
    public int AddedToday { get; set; }
    public int StillPending { get; set; }
}
