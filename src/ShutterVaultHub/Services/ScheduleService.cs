/*
 * Runs a one-minute check of the local clock against the configured start time, stop time and
 * weekday flags. It starts the server when the window is open and the server is offline, and stops
 * it when the window is closed and the server is online. EvaluateNowAsync fetches settings on
 * every pass rather than caching them. IsTimeWithinWindow decides the window and asks
 * BuildNextEventText for a status line, and both results are published through properties that
 * raise ScheduleStateChanged.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ShutterVaultHub.Models;
using System.IO;
using System.Windows.Threading;

namespace ShutterVaultHub.Services;

/// <summary>
/// Schedule Monitor — periodically checks whether the current time falls within the configured
/// scheduled window and automatically starts or stops the backup server accordingly.
///
/// <para><b>Behaviour</b></para>
/// <list type="bullet">
///   <item>Checks every minute via a <see cref="DispatcherTimer"/> on the UI thread.</item>
///   <item>Does nothing when <see cref="AppSettings.ScheduleEnabled"/> is false.</item>
///   <item>Handles midnight-crossing windows (e.g. 22:00 → 06:00).</item>
///   <item>Only acts on state changes — never issues redundant start/stop calls.</item>
/// </list>
/// </summary>
public class ScheduleService : IScheduleService
{
    private readonly ILogger<ScheduleService> _logger;
    private readonly IConfigurationService    _configService;
    private readonly IProcessManagerService   _processManager;
    private readonly DispatcherTimer          _timer;

    private bool _isWithinSchedule;
    public bool IsWithinSchedule
    {
        get => _isWithinSchedule;
        private set
        {
            // Listeners are not notified when a tick produces the same state, but one evaluation
            // can still raise ScheduleStateChanged twice, once for each property that changed.
            if (_isWithinSchedule == value) return;
            _isWithinSchedule = value;
            ScheduleStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public string NextEventText
    {
        get => _nextEventText;
        private set
        {
            if (_nextEventText == value) return;
            _nextEventText = value;
            ScheduleStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public event EventHandler? ScheduleStateChanged;
    private string _nextEventText = string.Empty;

    public ScheduleService(
        ILogger<ScheduleService> logger,
        IConfigurationService configService,
        IProcessManagerService processManager)
    {
        _logger         = logger;
        _configService  = configService;
        _processManager = processManager;

        // DispatcherTimer ticks on the dispatcher of the thread that creates it. The first check
        // runs one minute after construction unless EvaluateNowAsync is called directly.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // Nothing awaits this async handler to observe failures, which is why EvaluateNowAsync
        // catches and logs every exception itself.
        _timer.Tick += async (_, _) => await EvaluateNowAsync();
        _timer.Start();
    }

    public async Task EvaluateNowAsync()
    {
        try
        {
            var settings = _configService.GetSettings();

            if (!settings.ScheduleEnabled)
            {
                IsWithinSchedule = false;
                NextEventText    = "Schedule disabled";
                return;
            }

            var now      = DateTime.Now;
            // The window is decided before the server status is fetched, so the properties update
            // even if the status call throws.
            bool within  = IsTimeWithinWindow(settings, now, out var nextEventText);
            IsWithinSchedule = within;
            NextEventText    = nextEventText;

            // Get current server status
            var serverInfo = await _processManager.GetServerStatusAsync();

            // Only Offline and Online lead to an action; any other status value leaves the server
            // alone until a later tick.
            if (within && serverInfo.Status == ServerStatus.Offline)
            {
                _logger.LogInformation("[Schedule] Window active — auto-starting server");
                AppendScheduleLog("auto_start", "Schedule window active — server was offline, starting");
                await _processManager.StartServerAsync();
            }
            else if (!within && serverInfo.Status == ServerStatus.Online)
            {
                _logger.LogInformation("[Schedule] Window ended – auto-stopping server");
                AppendScheduleLog("auto_stop", "Schedule window ended — server was online, stopping");
                await _processManager.StopServerAsync();
            }
        }
        catch (Exception ex)
        {
            // Logged and swallowed so that a failure in settings, status, start or stop does not
            // escape the timer handler; the next tick tries again.
            _logger.LogError(ex, "ScheduleService.EvaluateNowAsync failed");
        }
    }

    // ──────────────────────────────────────────────────────
    //  Window Evaluation
    // ──────────────────────────────────────────────────────

    private static bool IsTimeWithinWindow(AppSettings s, DateTime now, out string nextEventText)
    {
        // If either time fails to parse, the window is treated as closed, so EvaluateNowAsync will
        // stop a running server.
        if (!TryParseTime(s.ScheduleStartTime, out var start) ||
            !TryParseTime(s.ScheduleStopTime,  out var stop))
        {
            nextEventText = "Invalid schedule times";
            return false;
        }

        // Times are compared as minutes since midnight, e.g. 22:00 is 1320 and 06:00 is 360;
        // seconds are ignored.
        int current      = now.Hour * 60 + now.Minute;
        int startMinutes = start.Hours * 60 + start.Minutes;
        int stopMinutes  = stop.Hours * 60 + stop.Minutes;
        var dayToday    = now.DayOfWeek;
        // Day that the "overnight" part of yesterday's window falls on
        var dayYesterday = dayToday == DayOfWeek.Sunday ? DayOfWeek.Saturday
                                                        : (DayOfWeek)((int)dayToday - 1);

        bool todayScheduled     = IsDayScheduled(s, dayToday);
        bool yesterdayScheduled = IsDayScheduled(s, dayYesterday);

        bool within;

        if (startMinutes == stopMinutes)
        {
            // Always-on window
            within = todayScheduled;
        }
        else if (startMinutes < stopMinutes)
        {
            // Daytime window e.g. 07:00 → 08:00
            within = todayScheduled && current >= startMinutes && current < stopMinutes;
        }
        else
        {
            // Midnight-crossing window e.g. 22:00 → 06:00
            bool beforeMidnightPart = todayScheduled     && current >= startMinutes;
            // Past midnight, the open part belongs to the previous day's window, so this checks
            // yesterday's flag. At Tuesday 02:30 with a 22:00 to 06:00 window, current is 150,
            // which is below 360, so the result depends on Monday being scheduled.
            bool afterMidnightPart  = yesterdayScheduled && current <  stopMinutes;
            within = beforeMidnightPart || afterMidnightPart;
        }

        nextEventText = BuildNextEventText(s, now, within, startMinutes, stopMinutes);
        return within;
    }

    private static string BuildNextEventText(AppSettings s, DateTime now,
                                             bool within, int startMinutes, int stopMinutes)
    {
        if (within)
        {
            // Always local time, regardless of the hub's display timezone.
            var stop = TimeSpan.FromMinutes(stopMinutes);
            // The stop time is built on today's date, then moved a day ahead if it is not later
            // than now. At 23:00 with a 06:00 stop, 360 <= 1380, giving tomorrow at 06:00.
            var stopLocal = new DateTime(now.Year, now.Month, now.Day, stop.Hours, stop.Minutes, 0);
            if (stopMinutes <= now.Hour * 60 + now.Minute)
                stopLocal = stopLocal.AddDays(1);          // midnight-crossing window
            return $"Active · stops at {stopLocal:HH:mm}";
        }

        // Outside the window: find the next day + time that is scheduled.
        for (int offset = 0; offset < 8; offset++)
        {
            // Offsets 0 to 7 cover today plus a full week, so a day whose start time has already
            // passed today is still found at offset 7.
            var candidateDay  = now.AddDays(offset);
            var candidateDow  = candidateDay.DayOfWeek;

            if (!IsDayScheduled(s, candidateDow)) continue;

            var startDateTime = new DateTime(candidateDay.Year, candidateDay.Month, candidateDay.Day, startMinutes / 60, startMinutes % 60, 0);

            // Today counts only while its start time is still ahead; otherwise the loop moves on
            // to later days.
            if (offset == 0 && (now.Hour * 60 + now.Minute) < startMinutes)
                return $"Starts today at {startDateTime:HH:mm}";

            if (offset == 0) continue;

            if (offset == 1) return $"Starts tomorrow at {startDateTime:HH:mm}";

            // The weekday name follows the current culture. Example: on Wednesday at 09:00, with
            // only Wednesday scheduled and a 07:00 start, the loop reaches offset 7 and returns
            // Starts Wednesday at 07:00.
            var dayLabel = candidateDay.ToString("dddd");
            return $"Starts {dayLabel} at {startDateTime:HH:mm}";
        }

        return "No scheduled days selected";
    }

    private static bool TryParseTime(string value, out TimeSpan result)
    {
        result = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(value)) return false;
        // The exact hh:mm form is tried first, and the general TimeSpan parse then accepts forms
        // such as 7:05. Callers use only the Hours and Minutes parts, so any day or seconds part
        // is dropped.
        return TimeSpan.TryParseExact(value.Trim(), @"hh\:mm", null, out result)
            || TimeSpan.TryParse(value.Trim(), out result);
    }

    // ──────────────────────────────────────────────────────
    //  Schedule Log
    // ──────────────────────────────────────────────────────

    /// <summary>
    /// Appends a timestamped line to <c>%APPDATA%\HomeVaultHub\schedule.log</c>.
    /// Silently skips if the app-data folder is unreachable (logging is non-critical).
    /// </summary>
    private static void AppendScheduleLog(string eventType, string detail)
    {
        try
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HomeVaultHub");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "schedule.log");
            // Always local time: this local file is the user's own history.
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {eventType} | {detail}";
            // Each entry is one line holding the local timestamp, event type and detail, separated
            // by vertical bars.
            File.AppendAllText(path, line + Environment.NewLine);
        }
        catch { /* Non-critical — never throw from here */ }
    }

    private static bool IsDayScheduled(AppSettings s, DayOfWeek day) => day switch
    {
        DayOfWeek.Monday    => s.ScheduleMonday,
        DayOfWeek.Tuesday   => s.ScheduleTuesday,
        DayOfWeek.Wednesday => s.ScheduleWednesday,
        DayOfWeek.Thursday  => s.ScheduleThursday,
        DayOfWeek.Friday    => s.ScheduleFriday,
        DayOfWeek.Saturday  => s.ScheduleSaturday,
        DayOfWeek.Sunday    => s.ScheduleSunday,
        _                   => false
    };
}
