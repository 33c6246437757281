/*
 * Reads and changes Windows Firewall state by running netsh and PowerShell as child processes.
 * Reads go through RunAsync, which captures standard output decoded in the console's OEM code
 * page. Changes go through RunElevatedAsync, which chains the commands into one elevated cmd so
 * there is a single consent prompt. CheckAppAccessAsync runs the network-category query and the
 * full rule listing at the same time. It parses the listing into label/value dictionaries and
 * matches each rule against program, direction, protocol, port and the active profile.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;

namespace ShutterVaultHub.Services;

/// <summary>
/// OnPublicNetwork is true only when the category text is exactly "Public"; an unknown category
/// counts as not public.
/// </summary>
public record FirewallCheck(FirewallAccess Access, bool OnPublicNetwork);

/// <summary>
/// Windows Firewall through Windows' own <c>netsh advfirewall firewall</c>. Reading needs no
/// rights; every change runs elevated, so Windows asks once for it.
/// </summary>
public class FirewallService : IFirewallService
{
    private const string AppRuleName = "Shutter Vault Hub";
    private const string Netsh = "netsh advfirewall firewall";

    private readonly ILogger<FirewallService> _logger;

    public FirewallService(ILogger<FirewallService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Port 8080 gives name="Shutter Vault Hub (TCP 8080)". Show, add and delete all use this
    /// string, so they address the same rule.
    /// </summary>
    private static string PortRule(int port) => $"name=\"Shutter Vault Hub (TCP {port})\"";

    /// <summary>
    /// Exit code 0 means a rule with this name exists, whether or not it is enabled. If netsh fails
    /// to start, the null result compares unequal to 0 and gives false.
    /// </summary>
    public async Task<bool> IsPortOpenAsync(int port)
        => (await RunAsync("netsh.exe", $"advfirewall firewall show rule {PortRule(port)}"))?.ExitCode == 0;

    /// <summary>
    /// The || short-circuits, so no elevation prompt appears when the rule already exists.
    /// </summary>
    public async Task<bool> OpenFirewallPortAsync(int port)
        => await IsPortOpenAsync(port)
           || await RunElevatedAsync($"{Netsh} add rule {PortRule(port)} dir=in action=allow protocol=TCP localport={port}");

    /// <summary>
    /// When no such rule exists, the result is true without any prompt.
    /// </summary>
    public async Task<bool> CloseFirewallPortAsync(int port)
        => !await IsPortOpenAsync(port)
           || await RunElevatedAsync($"{Netsh} delete rule {PortRule(port)}");

    public async Task<FirewallCheck> CheckAppAccessAsync(string programPath, int port)
    {
        // Both processes start before either is awaited, so they run concurrently.
        var categoryRun = NetworkCategoryAsync();
        var rulesRun = RunAsync("netsh.exe", "advfirewall firewall show rule name=all verbose");
        var category = await categoryRun;
        var onPublic = category == "Public";
        var rules = await rulesRun;

        // netsh words its output in the language of Windows; only the English labels are read.
        if (rules is not { ExitCode: 0 } || !rules.Value.Output.Contains("Rule Name:"))
        {
            // Non-English Windows output lacks the "Rule Name:" label, so the result is Unknown
            // rather than a false Missing.
            _logger.LogWarning("Couldn't read the Windows Firewall rules (exit {Code})", rules?.ExitCode);
            return new FirewallCheck(FirewallAccess.Unknown, onPublic);
        }

        // A rule for another kind of network doesn't apply to this one.
        var profile = category switch
        {
            "Public" => "Public",
            "Private" => "Private",
            "DomainAuthenticated" => "Domain",
            _ => null
        };
        // Both sides go through FullPath, so a rule path written with environment variables
        // matches the expanded program path. When the category is unrecognised, profile is null
        // and the profile test is skipped.
        var program = FullPath(programPath);
        var access = FirewallAccess.Missing;
        foreach (var rule in ParseRules(rules.Value.Output))
        {
            // A rule with no Program line is skipped. A LocalPort of "80,443" covers port 443.
            if (!rule.TryGetValue("Program", out var ruleProgram)
                || !string.Equals(FullPath(ruleProgram), program, StringComparison.OrdinalIgnoreCase)
                || rule.GetValueOrDefault("Enabled") != "Yes" || rule.GetValueOrDefault("Direction") != "In"
                || !Covers(rule, "Protocol", "TCP") || !Covers(rule, "LocalPort", port.ToString(CultureInfo.InvariantCulture))
                || (profile is not null && !Covers(rule, "Profiles", profile)))
            {
                continue;
            }

            // A block rule wins over an allow rule, as in Windows.
            var action = rule.GetValueOrDefault("Action");
            // Block returns at once, but Allow is only recorded, so a Block found later still
            // wins.
            if (action == "Block") return new FirewallCheck(FirewallAccess.Blocked, onPublic);
            if (action == "Allow") access = FirewallAccess.Allowed;
        }

        return new FirewallCheck(access, onPublic);
    }

    /// <summary>
    /// Every inbound rule for the program is removed first, then one allow rule is added for the
    /// private and domain profiles only. On a Public network, CheckAppAccessAsync therefore does
    /// not count it. Because "&amp;" does not stop on failure, the add runs even when the delete
    /// fails.
    /// </summary>
    public Task<bool> AllowAppAsync(string programPath, Action? onApproved = null)
        => RunElevatedAsync(
            $"{Netsh} delete rule name=all dir=in program=\"{programPath}\" & " +
            $"{Netsh} add rule name=\"{AppRuleName}\" dir=in action=allow program=\"{programPath}\" profile=private,domain",
            onApproved);

    /// <summary>The rules netsh lists, each as its "Label: value" lines.</summary>
    private static IEnumerable<Dictionary<string, string>> ParseRules(string output)
    {
        Dictionary<string, string>? rule = null;
        foreach (var line in output.Split('\n'))
        {
            // Only the first colon splits a line, so program paths such as C:\... keep their drive
            // colon. Lines with no colon, or that start with one, are skipped.
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var label = line[..colon].Trim();
            if (label == "Rule Name")
            {
                // Lines before the first "Rule Name" are dropped because rule is still null.
                if (rule is not null) yield return rule;
                rule = new Dictionary<string, string>();
            }
            // Splitting on '\n' leaves '\r' at line ends, and Trim removes it. TryAdd keeps the
            // first value when a label repeats.
            rule?.TryAdd(label, line[(colon + 1)..].Trim());
        }
        if (rule is not null) yield return rule;
    }

    /// <summary>Whether a rule's value is, or lists, the wanted one. "Any" covers everything, and so
    /// does a missing line (netsh shows no ports for a rule on any protocol).</summary>
    private static bool Covers(Dictionary<string, string> rule, string label, string wanted)
        => !rule.TryGetValue(label, out var value)
           || value.Equals("Any", StringComparison.OrdinalIgnoreCase)
           || value.Split(',').Any(v => v.Trim().Equals(wanted, StringComparison.OrdinalIgnoreCase));

    private static string FullPath(string path)
    {
        try { return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim())); }
        catch { return path.Trim(); }
    }

    /// <summary>"Public", "Private" or "DomainAuthenticated" for the network the default route uses.</summary>
    private async Task<string?> NetworkCategoryAsync()
    {
        // The script takes the IPv4 default route with the lowest metric and reads its interface's
        // category. With no default route, the output is empty and matches no profile.
        const string script = "$i = (Get-NetRoute -DestinationPrefix 0.0.0.0/0 -ErrorAction SilentlyContinue | Sort-Object RouteMetric | Select-Object -First 1).InterfaceIndex; "
                            + "if ($i) { (Get-NetConnectionProfile -InterfaceIndex $i).NetworkCategory }";
        var run = await RunAsync("powershell.exe", $"-NoProfile -NonInteractive -Command \"{script}\"");
        return run?.Output.Trim();
    }

    /// <summary>netsh writes in the console's code page, the OEM one.</summary>
    private static readonly Lazy<Encoding> OemEncoding = new(() =>
    {
        // .NET Core needs this provider before legacy OEM code pages can be loaded. Lazy runs it
        // only once.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(GetOEMCP());
    });

    [DllImport("kernel32.dll")]
    private static extern int GetOEMCP();

    private async Task<(int ExitCode, string Output)?> RunAsync(string file, string arguments)
    {
        try
        {
            var psi = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = OemEncoding.Value
            };
            using var p = Process.Start(psi)!;
            // Both streams are read before the wait, so the child cannot stall on a full pipe.
            var output = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            return (p.ExitCode, await output);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{File} {Arguments} didn't run", file, arguments);
            return null;
        }
    }

    /// <summary>
    /// Runs the commands in one elevated cmd, so Windows asks once. A refused prompt throws
    /// (ERROR_CANCELLED), and becomes false.
    /// </summary>
    private async Task<bool> RunElevatedAsync(string commands, Action? onApproved = null)
    {
        try
        {
            // A runas verb needs shell execution, so output cannot be redirected and only the exit
            // code is seen.
            using var p = Process.Start(new ProcessStartInfo("cmd.exe", "/c " + commands)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            if (p is null) return false;
            // The process has started by now, so consent was given, though the commands may not
            // have finished yet.
            onApproved?.Invoke();
            await p.WaitForExitAsync();
            // cmd /c returns the exit code of its last command, which is the add when commands are
            // chained with "&".
            if (p.ExitCode == 0) return true;
            _logger.LogWarning("Windows Firewall change failed (exit {Code}): {Commands}", p.ExitCode, commands);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Windows Firewall change didn't run: {Commands}", commands);
            return false;
        }
    }
}
