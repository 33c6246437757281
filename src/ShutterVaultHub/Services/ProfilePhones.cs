using ShutterVaultHub.Localization;

namespace ShutterVaultHub.Services;

/// <summary>
/// Pure logic for a profile's phones. Keeps no state of its own - every input is handed
/// in - so a caller can exercise a case without building a hub.
/// </summary>
public static class ProfilePhones
{
    /// <summary>
    /// How long a name that failed to write waits before it is tried again.
    /// </summary>
    public static readonly TimeSpan CarryAgainAfter = TimeSpan.FromMinutes(10);

    /// <summary>
    /// A phone with neither date sorts as the oldest, so any dated entry for the same tag beats it.
    /// </summary>
    static DateTime Seen(PairedPhone p) => p.LastSeenAt ?? p.CreatedAt ?? DateTime.MinValue;

    /// <summary>Which profile displays each phone: a phone tag listed by several profiles
    /// is shown only by the profile that saw it most recently. A profile whose list is null
    /// stays null, but its last known list still counts when picking the latest.</summary>
    public static Dictionary<string, List<PairedPhone>> Shown(
        IReadOnlyDictionary<string, List<PairedPhone>> read,
        IReadOnlyDictionary<string, List<PairedPhone>>? lastKnown = null)
    {
        var latest = new Dictionary<string, (string Profile, DateTime Seen)>();
        foreach (var (profile, phones) in read)
        {
            // A null list falls back to the profile's last known list, so a profile whose read
            // came back null still claims the phones it last listed.
            var list = phones ?? (lastKnown is not null && lastKnown.TryGetValue(profile, out var cached) ? cached : null);
            if (list is null) continue;
            foreach (var p in list)
                if (!string.IsNullOrEmpty(p.PhoneTag) &&
                    (!latest.TryGetValue(p.PhoneTag, out var best) || Seen(p) > best.Seen))
                    latest[p.PhoneTag] = (profile, Seen(p));
        }

        var shown = new Dictionary<string, List<PairedPhone>>();
        foreach (var (profile, phones) in read)
            shown[profile] = phones?
                .Where(p => string.IsNullOrEmpty(p.PhoneTag) || latest[p.PhoneTag].Profile == profile)
                .ToList();
        return shown;
    }

    /// <summary>
    /// The names to carry over: a phone a profile shows without a custom name gets the
    /// newest custom name any profile knows it by.
    /// </summary>
    /// <returns>Profile name, phone id and name.</returns>
    public static List<(string Profile, string PhoneId, string Name)> NamesToCarry(
        IReadOnlyDictionary<string, List<PairedPhone>> everPaired,
        IReadOnlyDictionary<string, List<PairedPhone>> shown)
    {
        var newest = new Dictionary<string, (string Name, DateTime Seen)>();
        foreach (var phones in everPaired.Values)
        {
            if (phones is null) continue;
            foreach (var p in phones)
                if (!string.IsNullOrEmpty(p.PhoneTag) && p.HasCustomName && !string.IsNullOrWhiteSpace(p.Name) &&
                    (!newest.TryGetValue(p.PhoneTag, out var best) || Seen(p) > best.Seen))
                    newest[p.PhoneTag] = (p.Name!, Seen(p));
        }

        var carry = new List<(string Profile, string PhoneId, string Name)>();
        foreach (var (profile, phones) in shown)
        {
            if (phones is null) continue;
            foreach (var p in phones)
                if (!p.HasCustomName && !string.IsNullOrEmpty(p.PhoneTag) && newest.TryGetValue(p.PhoneTag, out var name))
                    carry.Add((profile, p.Id, name.Name));
        }
        return carry;
    }

    /// <summary>
    /// <paramref name="rename"/> writes the name to the profile and returns whether that
    /// worked. <paramref name="failedAt"/> remembers what failed to write, and when; such a
    /// name isn't tried again until <see cref="CarryAgainAfter"/> has passed.
    /// </summary>
    /// <returns>How many names were carried.</returns>
    public static async Task<int> CarryNamesAsync(
        IReadOnlyDictionary<string, List<PairedPhone>> everPaired,
        IReadOnlyDictionary<string, List<PairedPhone>> shown,
        Func<string, string, string, Task<bool>> rename,
        IDictionary<string, DateTime> failedAt, DateTime now)
    {
        int carried = 0;
        foreach (var (profile, phoneId, name) in NamesToCarry(everPaired, shown))
        {
            var key = profile + "/" + phoneId;
            // A failure at 12:00 skips this pair until 12:10; a new failure restarts the wait.
            if (failedAt.TryGetValue(key, out var at) && now - at < CarryAgainAfter) continue;
            if (!await rename(profile, phoneId, name))
            {
                failedAt[key] = now;
                continue;
            }
            failedAt.Remove(key);
            // Every pair came from shown[profile], so First finds it. Updating the phone in place
            // means a later call won't offer the same name again.
            var phone = shown[profile].First(p => p.Id == phoneId);
            phone.Name = name;
            phone.HasCustomName = true;
            carried++;
        }
        return carried;
    }

    /// <summary>
    /// Sorted by when each one was connected - oldest first - with a phone that doesn't
    /// say when sorted last. Ties keep whatever order they arrived in, and an
    /// empty list stays empty.
    /// </summary>
    public static List<PairedPhone> InOrderAdded(IEnumerable<PairedPhone> phones) =>
        phones.OrderBy(p => p.CreatedAt ?? DateTime.MaxValue).ToList();

    /// <summary>
    /// The profiles summary line, fitted to the width left on that line: all the names
    /// while they fit, then as many of them as do with "… and N more", never cut mid-word -
    /// a name too wide to fit on its own is shortened and gets an ellipsis at the end
    /// instead. No names give an empty line.
    /// </summary>
    public static string Line(IReadOnlyList<string> names, Func<string, double> widthOf, double room)
    {
        int n = names.Count;
        // With all k shown this gives "A, B and C"; with fewer it gives "A, B and 2 more".
        string Said(int k)
        {
            var shown = names.Take(k).ToList();
            return k == n
                ? n == 1 ? shown[0] : string.Join(", ", shown.Take(n - 1)) + Loc.T(" and ") + shown[n - 1]
                : string.Join(", ", shown) + Loc.F(" and {0} more", n - k);
        }

        if (n == 0) return string.Empty;

        // Counting down from all names, the first text that fits is the one naming the most names.
        for (int k = n; k >= 1; k--)
            if (widthOf(Said(k)) <= room) return Said(k);

        var more = n == 1 ? string.Empty : Loc.F(" and {0} more", n - 1);
        var whole = names[0];
        // This stops at one character, so a single letter plus the ellipsis and suffix may still
        // be wider than room.
        while (whole.Length > 1 && widthOf(whole + "…" + more) > room)
            whole = whole[..^1];
        // Trailing spaces are trimmed off before the "…" is added.
        return whole.TrimEnd() + "…" + more;
    }
}
