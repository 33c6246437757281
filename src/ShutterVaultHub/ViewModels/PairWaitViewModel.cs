/*
 * Shows the pairing address and token for one person and watches the local gallery service until a
 * phone pairs with that person's key. StartAsync reads the key from the person's folder, builds
 * the address from the chosen host and the configured port, records when the screen was shown,
 * then polls once at once and again on every 2-second timer tick. The first successful poll
 * becomes the baseline. A device in it created since just before the screen was shown, or one that
 * later appears or changes its key tag, calls MarkConnected. MarkConnected stops the timer, fills
 * in the title, flips IsConnected and raises Connected.
 */
namespace ShutterVaultHub.ViewModels;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Threading;
using Services;
using ShutterVaultHub.Localization;
using ShutterVaultHub.Models;

/// <summary>
/// The wait screen: shows the pairing address and the person's token, and watches for the
/// phone to connect.
/// </summary>
public sealed class PairWaitViewModel : BaseViewModel, IDisposable
{
    private readonly IConfigurationService _config;

    private readonly IPeopleService _people;

    private readonly PersonSettings _person;

    /// <summary>
    /// Ticks run on the dispatcher thread that created the timer; the timer is started only by
    /// StartAsync and stopped by MarkConnected or Dispose.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };

    /// <summary>
    /// Device id to key tag, taken from the first successful poll; it stays null while polls fail,
    /// so the next success becomes the baseline.
    /// </summary>
    private Dictionary<string, string>? _baseline;

    /// <summary>
    /// Set just before polling starts; devices created up to 2 seconds before this count as the
    /// phone that just arrived.
    /// </summary>
    private DateTime _shownUtc;

    /// <summary>
    /// Null until StartAsync reads it, and PollAsync does nothing while it is null.
    /// </summary>
    private string? _key;

    private string _pairUrl = string.Empty;

    private string _pairUrls = string.Empty;

    private string _pairToken = string.Empty;

    private bool _connected;

    private string _connectedTitle = string.Empty;

    private string _status = Loc.T("Waiting for the phone…");

    public PairWaitViewModel(IConfigurationService config, IPeopleService people, PersonSettings person, string heading)
    {
        _config = config;
        _people = people;
        _person = person;
        Heading = heading;
        // PollAsync catches request and parse errors itself, so a failed tick only skips that
        // round.
        _timer.Tick += async (_, _) => await PollAsync();
    }

    public string Heading { get; }

    public string Instruction
        => Loc.T("Open Shutter Vault on the phone, tap Scan QR Code and point the camera here.");

    public string PairUrl
    {
        get => _pairUrl;
        private set => SetProperty(ref _pairUrl, value);
    }

    public string PairUrls
    {
        get => _pairUrls;
        private set => SetProperty(ref _pairUrls, value);
    }

    public string PairToken
    {
        get => _pairToken;
        private set => SetProperty(ref _pairToken, value);
    }

    public bool IsConnected
    {
        get => _connected;
        private set
        {
            // IsWaiting is derived from _connected, so it is notified only when SetProperty
            // reports a real change.
            if (SetProperty(ref _connected, value))
            {
                OnPropertyChanged(nameof(IsWaiting));
            }
        }
    }

    public bool IsWaiting => !_connected;

    public string ConnectedTitle
    {
        get => _connectedTitle;
        private set => SetProperty(ref _connectedTitle, value);
    }

    public string ConnectedBody
        => Loc.F("It backs up into {0} whenever it's charging on home Wi-Fi.", _person.Folder);

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    /// <summary>Raised once the phone is confirmed.</summary>
    public event EventHandler? Connected;

    /// <summary>
    /// Reads this person's pairing key and starts watching for the phone.
    /// </summary>
    public async Task StartAsync()
    {
        // On a blank key the timer is never started, and the screen keeps this message in place of
        // the waiting text.
        _key = await _people.ReadFolderKeyAsync(_person.Folder);
        if (string.IsNullOrWhiteSpace(_key))
        {
            Status = Loc.F(
                "Couldn't read the pairing code from {0}. If it's on a drive that has been unplugged, plug it back in.",
                _person.Folder);
            return;
        }

        var host = _config.GetLanIPv4();
        if (string.IsNullOrWhiteSpace(host))
        {
            host = _config.GetConnectHost();
        }

        var port = _config.GetPort();
        PairUrl = $"http://{host}:{port}";

        // Every other address this PC answers on, as one comma-separated string.
        PairUrls = string.Join(",", _config.GetAllLanIPv4()
            .Select(ip => $"http://{ip}:{port}")
            .Where(u => !string.Equals(u, PairUrl, StringComparison.OrdinalIgnoreCase)));

        PairToken = _key;

        _shownUtc = DateTime.UtcNow;
        _timer.Start();
        // Polling once now spares the user the first 2-second wait.
        await PollAsync();
    }

    /// <summary>
    /// The 4-second timeout is longer than the 2-second tick, so a slow request can still be
    /// running when the next poll starts.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(4) };

    /// <summary>
    /// Asks the local gallery service for this person's paired devices, using the person's key,
    /// and reports a device that is new or re-keyed since the first reading.
    /// </summary>
    private async Task PollAsync()
    {
        if (IsConnected || _key is null)
        {
            return;
        }

        Dictionary<string, (string Name, string KeyTag, DateTime? CreatedUtc)> current;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                $"http://127.0.0.1:{_person.Port}/gallery/devices/pairing");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _key);

            using var response = await Http.SendAsync(request);
            // A non-success reply skips this round without setting the baseline.
            if (!response.IsSuccessStatusCode)
            {
                return;
            }

            // The body must be a JSON array whose items hold id, name and key_tag; a missing
            // property or a different shape throws, and the catch below treats it as a failed
            // round.
            using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            current = new Dictionary<string, (string Name, string KeyTag, DateTime? CreatedUtc)>();
            foreach (var device in doc.RootElement.EnumerateArray())
            {
                var id = device.GetProperty("id").GetString() ?? "";
                // created_at is optional and read as UTC; when it is missing, not a string or
                // unparseable, the device is never taken as newly arrived.
                DateTime? created = device.TryGetProperty("created_at", out var c)
                                    && c.ValueKind == System.Text.Json.JsonValueKind.String
                                    && DateTime.TryParse(
                                        c.GetString(),
                                        CultureInfo.InvariantCulture,
                                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                                        out var parsed)
                    ? parsed
                    : null;
                // If an id repeats, the later entry overwrites the earlier one; a null name falls
                // back to the localized word for phone.
                current[id] = (
                    device.GetProperty("name").GetString() ?? Loc.T("phone"),
                    device.GetProperty("key_tag").GetString() ?? "",
                    created);
            }
        }
        catch
        {
            // Not up yet, or mid-restart; the next tick tries again.
            return;
        }

        // Example: shown at 12:00:10, a device created at 12:00:09 is at or after 12:00:08, so it
        // is reported; one created at 11:59:00 joins the baseline silently.
        if (_baseline is null)
        {
            // First reading is the list this person already has. A recent sign-in is
            // the phone arriving moments after this window opened — report it.
            string? newest = current
                .Where(kv => kv.Value.CreatedUtc is { } seen && seen >= _shownUtc.AddSeconds(-2))
                .Select(kv => kv.Value.Name)
                .FirstOrDefault();
            _baseline = current.ToDictionary(kv => kv.Key, kv => kv.Value.KeyTag);
            if (newest is not null)
            {
                MarkConnected(newest);
            }

            return;
        }

        // Once the baseline exists, a new id or a changed key tag counts as the phone connecting;
        // devices that disappear are ignored, and the first match ends the scan.
        foreach (var (id, device) in current)
        {
            if (!_baseline.TryGetValue(id, out var before) || before != device.KeyTag)
            {
                MarkConnected(device.Name);
                return;
            }
        }
    }

    private void MarkConnected(string phone)
    {
        if (IsConnected) return;    // an earlier poll that was still under way found it first
        // Stopping first keeps further ticks from starting more polls.
        _timer.Stop();
        ConnectedTitle = Loc.F(
            "{0} {1} is connected",
            PersonText.Possessive(_person.Name),
            phone);
        IsConnected = true;
        // The guard above ensures this is raised at most once per instance.
        Connected?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => _timer.Stop();
}
