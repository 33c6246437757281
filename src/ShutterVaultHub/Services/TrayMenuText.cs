/*
 * Builds the tray context menu in two stages. TrayMenuModel.Lines turns a TrayMenuState snapshot
 * into a flat list of TrayLine records, and TrayMenuText supplies the localized labels.
 * TrayMenuView.Fill then clears a WPF ContextMenu and rebuilds it from those lines, using styles
 * from the dictionary that Look returns. Clicks never act directly: each one passes its line's
 * Key, such as "quit" or "pair:<id>", to the run callback. Any change is therefore shown by
 * building lines from a fresh state and calling Fill again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ShutterVaultHub.Localization;
using ShutterVaultHub.Models;

namespace ShutterVaultHub.Services;

public static class TrayMenuText
{
    public static string Ready => Loc.T("Ready for backups");
    public static string StartingUp => Loc.T("Starting up…");
    public static string Stopping => Loc.T("Stopping…");
    public static string Paused => Loc.T("Backups are paused");
    public static string OpenHub => Loc.T("Open Shutter Vault Hub");
    public static string ShowPairing => Loc.T("Show Pairing QR Code");
    public static string OpenPhotos => Loc.T("Open Library");
    public static string OpenFolder => Loc.T("Open folder");
    public static string StopService => Loc.T("Stop Backup Service");
    public static string StartService => Loc.T("Start Backup Service");
    public static string StartAutomatically => Loc.T("Start automatically");
    public static string KeepAwake => Loc.T("Keep awake when plugged in");
    public static string CheckForUpdates => UpdateText.Check;
    public static string Quit => Loc.T("Quit Shutter Vault Hub");

    /// <summary>
    /// Any status other than Online, Starting or Stopping shows the paused text.
    /// </summary>
    public static string Status(ServerStatus status) => status switch
    {
        ServerStatus.Online => Ready,
        ServerStatus.Starting => StartingUp,
        ServerStatus.Stopping => Stopping,
        _ => Paused
    };
}

public enum TrayLineKind { Status, Action, Toggle, Names, Rule }
/// <summary>
/// Kind decides which fields matter. On drives the status tag and the toggle check mark, Strong
/// makes an item semibold, and Names is read only for Kind Names.
/// </summary>
public sealed class TrayLine
{
    public TrayLineKind Kind { get; init; }
    public string Text { get; init; } = "";
    public string Key { get; init; } = "";
    public bool Enabled { get; init; } = true;
    public bool On { get; init; }
    public bool Strong { get; init; }
    public IReadOnlyList<TrayLine> Names { get; init; } = [];
}

public sealed class TrayMenuState
{
    public ServerStatus Status { get; init; }
    public bool Busy { get; init; }
    public bool StartAtSignIn { get; init; }
    public bool KeepAwake { get; init; }
    public IReadOnlyList<(string Id, string Name)> Profiles { get; init; } = [];
}

public static class TrayMenuModel
{
    /// <summary>
    /// Order is fixed: status, open, per-profile actions, start/stop, toggles, updates and quit,
    /// with Rule lines between groups. Library is enabled only while the service is online; pairing
    /// and folder are always enabled.
    /// </summary>
    public static List<TrayLine> Lines(TrayMenuState s)
    {
        var on = s.Status == ServerStatus.Online;
        var rows = new List<TrayLine>
        {
            new() { Kind = TrayLineKind.Status, Text = TrayMenuText.Status(s.Status), On = on, Enabled = false },
            Rule(),
            new() { Kind = TrayLineKind.Action, Key = "open", Text = TrayMenuText.OpenHub, Strong = true },
            Rule(),
            PerProfile(s, TrayMenuText.ShowPairing, "pair", true),
            PerProfile(s, TrayMenuText.OpenPhotos, "photos", on),
            PerProfile(s, TrayMenuText.OpenFolder, "folder", true),
            Rule()
        };
        var stopping = s.Status == ServerStatus.Stopping;
        var starting = s.Status == ServerStatus.Starting;
        // Online or Starting shows Stop, which is enabled only when Online and not Busy, so
        // Starting shows a greyed Stop. Any other status shows Start, which is disabled while
        // Stopping or Busy.
        rows.Add(on || starting
            ? new TrayLine { Kind = TrayLineKind.Action, Key = "stop", Text = TrayMenuText.StopService, Enabled = on && !s.Busy }
            : new TrayLine { Kind = TrayLineKind.Action, Key = "start", Text = TrayMenuText.StartService, Enabled = !stopping && !s.Busy });
        rows.Add(Rule());
        rows.Add(new TrayLine { Kind = TrayLineKind.Toggle, Key = "startAuto", Text = TrayMenuText.StartAutomatically, On = s.StartAtSignIn });
        rows.Add(new TrayLine { Kind = TrayLineKind.Toggle, Key = "keepAwake", Text = TrayMenuText.KeepAwake, On = s.KeepAwake });
        rows.Add(Rule());
        rows.Add(new TrayLine { Kind = TrayLineKind.Action, Key = "updates", Text = TrayMenuText.CheckForUpdates });
        rows.Add(Rule());
        rows.Add(new TrayLine { Kind = TrayLineKind.Action, Key = "quit", Text = TrayMenuText.Quit });
        return rows;
    }

    private static TrayLine Rule() => new() { Kind = TrayLineKind.Rule, Enabled = false };

    /// <summary>
    /// With no profiles the key is bare, such as "pair". With one profile its id is appended, as in
    /// "pair:abc". With two or more profiles a submenu is built: the parent's key is never run, and
    /// its children carry "pair:&lt;id&gt;".
    /// </summary>
    private static TrayLine PerProfile(TrayMenuState s, string text, string key, bool enabled)
    {
        if (s.Profiles.Count == 0) return new TrayLine { Kind = TrayLineKind.Action, Text = text, Key = key, Enabled = enabled };
        if (s.Profiles.Count == 1) return new TrayLine { Kind = TrayLineKind.Action, Text = text, Key = key + ":" + s.Profiles[0].Id, Enabled = enabled };
        return new TrayLine { Kind = TrayLineKind.Names, Text = text, Key = key, Enabled = enabled, Names = [.. s.Profiles.Select(p => new TrayLine { Kind = TrayLineKind.Action, Text = p.Name, Key = key + ":" + p.Id })] };
    }
}

public static class TrayMenuView
{
    public static ResourceDictionary Look() => new() { Source = new Uri("/ShutterVaultHub;component/Styles/TrayMenu.xaml", UriKind.Relative) };
    public static void Fill(ContextMenu menu, IReadOnlyList<TrayLine> lines, Action<string> run, ResourceDictionary look)
    {
        // Clearing first lets Fill run again with new lines without duplicating items.
        menu.Items.Clear();
        menu.Style = (Style)look["TrayMenu"];
        foreach (var line in lines) menu.Items.Add(Item(line, run, look));
    }

    private static object Item(TrayLine line, Action<string> run, ResourceDictionary look)
    {
        switch (line.Kind)
        {
            case TrayLineKind.Rule:
                return new Separator { Style = (Style)look["TrayRule"] };
            case TrayLineKind.Status:
                // Tag is "good" only while online. Turning off hit testing and focus means the
                // status line can't be clicked or reached by keyboard.
                return new MenuItem { Style = (Style)look["TrayStatus"], Header = line.Text, Tag = line.On ? "good" : "", IsHitTestVisible = false, Focusable = false };
            case TrayLineKind.Names:
                // The parent has no click handler; only the children built by Name run a key.
                var submenu = new MenuItem { Style = (Style)look["TrayItem"], Header = line.Text, IsEnabled = line.Enabled };
                foreach (var name in line.Names) submenu.Items.Add(Name(name, run, look));
                return submenu;
            default:
                // Covers Action and Toggle lines. IsCheckable stays false, so clicking a toggle
                // does not flip its own check; the new state appears only after the callback acts
                // and the menu is filled again.
                var item = new MenuItem { Style = (Style)look["TrayItem"], Header = line.Text, IsEnabled = line.Enabled, IsChecked = line.Kind == TrayLineKind.Toggle && line.On };
                if (line.Strong) item.FontWeight = System.Windows.FontWeights.SemiBold;
                item.Click += (_, _) => run(line.Key);
                return item;
        }
    }

    /// <summary>
    /// Ignores line.Enabled, so a profile item is always clickable once its submenu opens.
    /// </summary>
    public static MenuItem Name(TrayLine line, Action<string> run, ResourceDictionary look)
    {
        var item = new MenuItem { Style = (Style)look["TrayName"], Header = line.Text };
        item.Click += (_, _) => run(line.Key);
        return item;
    }
}
