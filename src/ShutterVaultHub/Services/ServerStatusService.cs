using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ShutterVaultHub.Services;

/// <summary>
/// Talks to the ShutterVault Server over its LAN API: a reachability ping, the library
/// summary, the paired phones, recent backups and damaged copies.
/// </summary>
public class ServerStatusService : IServerStatusService
{
    private readonly ILogger<ServerStatusService> _logger;
    private readonly IConfigurationService _configService;
    private readonly HttpClient _httpClient;

    public ServerStatusService(ILogger<ServerStatusService> logger, IConfigurationService configService)
    {
        _logger = logger;
        _configService = configService;
        // The client lives as long as this service and is released in Dispose. Every call below
        // shares the 10-second timeout, and a timed-out call throws into that method's catch.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>
    /// Reads per-device stats and adds them up into one summary. Any failure gives
    /// LibrarySummary.Unknown.
    /// </summary>
    public async Task<Models.LibrarySummary> GetLibrarySummaryAsync(HubTarget? target = null)
    {
        try
        {
            var t = Resolve(target);
            var port = t.Port;
            var host = t.Host;

            using var request = new HttpRequestMessage(HttpMethod.Get, $"http://{host}:{port}/gallery/devices/stats");
            var token = t.Token;
            // A blank or missing token sends no Authorization header at all.
            if (!string.IsNullOrWhiteSpace(token))
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogDebug("devices/stats returned {Code}", response.StatusCode);
                return Models.LibrarySummary.Unknown;
            }

            var stats = JsonSerializer.Deserialize<DeviceStatRow[]>(
                await response.Content.ReadAsStringAsync(), _jsonOptions);

            // A body of the JSON literal null deserializes to null. An empty array instead gives a
            // known summary with zero devices.
            if (stats == null)
                return Models.LibrarySummary.Unknown;

            var summary = new Models.LibrarySummary { IsKnown = true, DeviceCount = stats.Length };
            foreach (var row in stats)
            {
                // photo_count is preferred per row, and media_count is used only when it is
                // absent. For example, rows {photo_count 40, media_count 50} and {media_count 12}
                // add up to 52.
                summary.MediaCount += row.photo_count ?? row.media_count;
                summary.TotalBytes += row.total_bytes;
            }

            // the paired count comes from the device list rather than the stats rows
            summary.PairedDeviceCount = await CountPairedDevicesAsync(host, port, token);

            // PairedDeviceCount can be -1 here while IsKnown stays true. A failed device-list call
            // does not turn the summary into Unknown.
            return summary;
        }
        catch (Exception ex)
        {
            // Timeouts, refused connections and malformed JSON all end here.
            _logger.LogDebug(ex, "Could not read the library summary");
            return Models.LibrarySummary.Unknown;
        }
    }

    /// <summary>How far the server has got preparing previews. Null when it cannot be read.</summary>
    public async Task<Models.PreviewPreparation?> GetPreviewPreparationAsync(HubTarget? target = null)
    {
        try
        {
            var t = Resolve(target);
            using var request = new HttpRequestMessage(
                HttpMethod.Get, $"http://{t.Host}:{t.Port}/gallery/preview-status");
            var token = t.Token;
            if (!string.IsNullOrWhiteSpace(token))
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using var response = await _httpClient.SendAsync(request);
            return response.IsSuccessStatusCode
                ? Models.PreviewPreparation.Parse(await response.Content.ReadAsStringAsync())
                : null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read preview preparation status");
            return null;
        }
    }

    /// <summary>The server's copy of the device list - -1 when it cannot be read.</summary>
    private async Task<int> CountPairedDevicesAsync(string host, int port, string? token)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"http://{host}:{port}/gallery/devices");
            if (!string.IsNullOrWhiteSpace(token))
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                return -1;
            var rows = JsonSerializer.Deserialize<PairedDeviceRow[]>(
                await response.Content.ReadAsStringAsync(), _jsonOptions);
            // A JSON null body gives -1, but an empty array gives 0 paired devices.
            return rows?.Length ?? -1;
        }
        catch
        {
            // Failures here are not logged. The caller's summary simply carries -1.
            return -1;
        }
    }

    /// <summary>Parse an ISO timestamp the server reported, in UTC, as a local time.</summary>
    internal static DateTime? ToLocal(string? s)
    {
        // AssumeUniversal reads a string with no offset as UTC, and AdjustToUniversal converts one
        // with an offset to UTC. Either way the result has Kind Utc, so ToLocalTime really shifts
        // it. For example, 10:00 with no offset becomes 12:00 on a UTC+2 machine. Null or
        // unparseable input gives null.
        if (!DateTime.TryParse(s,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal
                | System.Globalization.DateTimeStyles.AssumeUniversal, out var t))
            return null;
        return t.ToLocalTime();
    }

    /// <summary>
    /// The library target for one call — a chosen library, or the one from this Hub's
    /// own configuration.
    /// </summary>
    private HubTarget Resolve(HubTarget? target) =>
        target ?? new HubTarget(
            _configService.GetConnectHost(),
            _configService.GetPort(),
            _configService.GetSettings()?.ApiToken);

    /// <summary>Every call on this API carries the Hub's own API token.</summary>
    private HttpRequestMessage Authed(HttpMethod method, string path, HubTarget? target = null)
    {
        // With no target, the host, port and token come from configuration. A null settings object
        // means no token.
        var t = Resolve(target);
        // The caller owns the returned request and must dispose it.
        var request = new HttpRequestMessage(method, $"http://{t.Host}:{t.Port}{path}");
        var token = t.Token;
        if (!string.IsNullOrWhiteSpace(token))
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    /// <summary>The server's paired-device list. Null when it cannot be read.</summary>
    public async Task<List<PairedPhone>?> GetPairedPhonesAsync(HubTarget? target = null)
    {
        try
        {
            using var request = Authed(HttpMethod.Get, "/gallery/devices", target);
            using var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                return null;

            // A null body becomes an empty list rather than null. Null is kept for "could not be
            // read", an empty list for "no phones".
            var rows = JsonSerializer.Deserialize<PairedDeviceRow[]>(
                await response.Content.ReadAsStringAsync(), _jsonOptions) ?? Array.Empty<PairedDeviceRow>();

            // the phone's device id is "id"; rows without one are skipped
            var phones = new List<PairedPhone>();
            foreach (var d in rows)
            {
                if (string.IsNullOrWhiteSpace(d.id))
                    continue;
                // A blank name shows as "Phone". A missing backup_overdue counts as not overdue,
                // and a missing media count as 0.
                phones.Add(new PairedPhone
                {
                    Id = d.id,
                    Name = string.IsNullOrWhiteSpace(d.name) ? "Phone" : d.name!,
                    ReportedName = !string.IsNullOrWhiteSpace(d.reported_name) ? d.reported_name! : d.name ?? "Phone",
                    HasCustomName = !string.IsNullOrWhiteSpace(d.custom_name),
                    PhoneTag = string.IsNullOrWhiteSpace(d.phone_tag) ? null : d.phone_tag,
                    CreatedAt = ToLocal(d.created_at),
                    LastSeenAt = ToLocal(d.last_seen_at),
                    // photo_count wins; media_count is the fall-back
                    MediaCount = d.photo_count ?? d.media_count ?? 0,
                    StillPending = d.still_pending,
                    PendingAt = ToLocal(d.pending_at),
                    LastBackupAt = ToLocal(d.last_backup_at),
                    BackupOverdue = d.backup_overdue == true,
                    MovedAt = ToLocal(d.moved_at),
                });
            }
            return phones;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read paired phones");
            return null;
        }
    }

    /// <summary>How many damaged copies are waiting and how many are gone.</summary>
    public async Task<DamagedCopies?> GetDamagedCopiesAsync(HubTarget? target = null)
    {
        try
        {
            using var request = Authed(HttpMethod.Get, "/gallery/damaged", target);
            using var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                return null;

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // A missing property, a non-number, or a number outside int range counts as 0. If the
            // root is not an object, TryGetProperty throws and the method returns null.
            int Count(string name) => doc.RootElement.TryGetProperty(name, out var e)
                                      && e.TryGetInt32(out var n) ? n : 0;
            return new DamagedCopies(Count("waiting"), Count("gone"));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read damaged copies");
            return null;
        }
    }

    /// <summary>
    /// The backups the phones ran over the last 30 days. Null when they cannot be read.
    /// </summary>
    public async Task<List<BackupRun>?> GetRecentBackupsAsync(HubTarget? target = null)
    {
        try
        {
            using var request = Authed(HttpMethod.Get, $"/gallery/activity?days=30", target);
            using var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                return null;

            // snake_case fields mapped by hand onto the UI's model
            var rows = JsonSerializer.Deserialize<BackupRunRow[]>(
                await response.Content.ReadAsStringAsync(), _jsonOptions) ?? Array.Empty<BackupRunRow>();
            var runs = new List<BackupRun>();
            foreach (var r in rows)
            {
                // Rows whose end time cannot be parsed are dropped, since the end time is the one
                // required field.
                if (!DateTime.TryParse(r.ended_at,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal
                        | System.Globalization.DateTimeStyles.AssumeUniversal, out var ended))
                    continue;

                // A missing or unparseable start time falls back to the end time, so that run
                // shows zero duration.
                var started = DateTime.TryParse(r.started_at,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal
                        | System.Globalization.DateTimeStyles.AssumeUniversal, out var s) ? s : ended;

                // a "run" row is a report; its counts come from added and added_videos
                var isReport = r.kind == "run";
                // Only kind exactly "run" is a report (case-sensitive). For a report with added 10
                // and added_videos 3, it shows 7 photos and 3 videos. If added_videos exceeds
                // added, photos clamp to 0. AddedToday falls back to added when the server omits
                // it.
                runs.Add(new BackupRun
                {
                    IsReport = isReport,
                    PhoneName = string.IsNullOrWhiteSpace(r.device_name) ? "a phone" : r.device_name!,
                    StartedAt = started.ToLocalTime(),
                    EndedAt = ended.ToLocalTime(),
                    // added_videos is the subset that were videos, so they are
                    // subtracted out of the photo count.
                    Photos = isReport ? Math.Max(0, r.added - r.added_videos) : r.photos,
                    Videos = isReport ? r.added_videos : r.videos,
                    Trigger = r.trigger ?? "",
                    Outcome = r.outcome ?? "",
                    Detail = r.detail ?? "",
                    Failed = r.failed,
                    DailyLimit = r.daily_limit ?? 0,
                    AddedToday = r.added_today ?? r.added,
                    StillPending = r.still_pending ?? 0,
                });
            }
            return runs;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read recent backups");
            return null;
        }
    }

    /// <summary>Renames a phone on the server.</summary>
    public async Task<bool> RenamePhoneAsync(string id, string name, HubTarget? target = null)
    {
        try
        {
            // Escaping keeps an id containing slashes or spaces a single path segment.
            using var request = Authed(HttpMethod.Patch,
                "/gallery/devices/" + Uri.EscapeDataString(id), target);
            request.Content = new StringContent(
                JsonSerializer.Serialize(new { name = name.Trim() }),
                System.Text.Encoding.UTF8, "application/json");
            using var response = await _httpClient.SendAsync(request);
            // Success is judged by status code alone. The response body is not read.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not rename phone {Id}", id);
            return false;
        }
    }

    /// <summary>
    /// Deletes the phone on the server. Returns true only on a success status, and false on any
    /// error.
    /// </summary>
    public async Task<bool> RemovePhoneAsync(string id, HubTarget? target = null)
    {
        try
        {
            using var request = Authed(HttpMethod.Delete,
                "/gallery/devices/" + Uri.EscapeDataString(id), target);
            using var response = await _httpClient.SendAsync(request);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not remove phone {Id}", id);
            return false;
        }
    }

    /// <summary>
    /// This always uses this Hub's own configuration and sends no token.
    /// </summary>
    public async Task<bool> IsServerReachableAsync()
    {
        try
        {
            var port = _configService.GetPort();
            var serverHost = _configService.GetConnectHost();

            using var response = await _httpClient.GetAsync($"http://{serverHost}:{port}/health");
            if (!response.IsSuccessStatusCode) return false;

            var body = await response.Content.ReadAsStringAsync();
            // Any success body containing "ok" or "true" counts as healthy (case-sensitive).
            return body.Contains("ok") || body.Contains("true");
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Server not reachable");
            return false;
        }
    }

    /// <summary>
    /// Get list of files from server
    /// </summary>
    public async Task<string[]> GetFileListAsync()
    {
        try
        {
            var port = _configService.GetPort();
            var serverHost = _configService.GetConnectHost();

            using var response = await _httpClient.GetAsync($"http://{serverHost}:{port}/files");
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                // These default options are case-sensitive, unlike _jsonOptions.
                var files = JsonSerializer.Deserialize<string[]>(json);
                return files ?? Array.Empty<string>();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get file list");
        }
        // Failures and an empty server list both come back as an empty array.
        return Array.Empty<string>();
    }

    public void Dispose()
    {
        _httpClient?.Dispose();
    }

    // the gallery endpoints are snake_case. Mapping is by property name, so the
    // row classes below name their properties the same way.
    private static readonly JsonSerializerOptions _jsonOptions =
        new() { PropertyNameCaseInsensitive = true };

    /// <summary>one /gallery/devices row - the phone's own id is "id".</summary>
    private sealed class PairedDeviceRow
    {
        public string? id { get; set; }
        public string? name { get; set; }
        public string? reported_name { get; set; }
        public string? custom_name { get; set; }
        public string? phone_tag { get; set; }
        public string? created_at { get; set; }
        public string? last_seen_at { get; set; }
        public int? media_count { get; set; }
        public int? photo_count { get; set; }
        public int? still_pending { get; set; }
        public string? pending_at { get; set; }
        public string? last_backup_at { get; set; }
        public bool? backup_overdue { get; set; }
        public string? moved_at { get; set; }
    }

    /// <summary>one /gallery/activity row</summary>
    private sealed class BackupRunRow
    {
        public string? kind { get; set; }
        public string? device_name { get; set; }
        public string? started_at { get; set; }
        public string? ended_at { get; set; }
        /// <summary>
        /// Missing fields stay 0. A JSON null here cannot be stored in int and throws, so the whole
        /// activity read returns null.
        /// </summary>
        public int photos { get; set; }
        public int videos { get; set; }
        public string? trigger { get; set; }
        public int added { get; set; }
        public int added_videos { get; set; }
        public int failed { get; set; }
        public int? daily_limit { get; set; }
        public int? added_today { get; set; }
        public int? still_pending { get; set; }
        public string? outcome { get; set; }
        public string? detail { get; set; }
    }

    /// <summary>one /gallery/devices/stats row</summary>
    private sealed class DeviceStatRow
    {
        public string? device_id { get; set; }
        /// <summary>
        /// A missing media_count reads as 0. It only matters when photo_count is absent.
        /// </summary>
        public long media_count { get; set; }
        public long? photo_count { get; set; }
        public long total_bytes { get; set; }
    }
}
