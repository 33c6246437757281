using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ShutterVaultHub.Models;

namespace ShutterVaultHub.Services;

/// <summary>
/// Holds the loaded AppSettings, saves them to settings.json, writes Server/.env and the keep-awake
/// flag from them, and raises SettingsChanged on saves and on .env edits.
/// </summary>
public class ConfigurationService : IConfigurationService, System.IDisposable
{
	private readonly ILogger<ConfigurationService> _logger;
	private readonly string _settingsPath;
	private System.IO.FileSystemWatcher? _envWatcher;
	private AppSettings _currentSettings;

	public const string DataFolderName = ".shuttervault";
	public const string LegacyDataFolderName = ".homevault";

	private bool _disposed;

	public event EventHandler? SettingsChanged;

	public bool SettingsFileExists => File.Exists(_settingsPath);

	public ConfigurationService(ILogger<ConfigurationService> logger)
	{
			_logger = logger;
			var overrideDir = Environment.GetEnvironmentVariable("SVHUB_SETTINGS_DIR");
			// A non-blank SVHUB_SETTINGS_DIR replaces the whole folder. The file name stays
			// settings.json either way.
			_settingsPath = !string.IsNullOrWhiteSpace(overrideDir)
				? Path.Combine(overrideDir, "settings.json")
				: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HomeVaultHub", "settings.json");
			// Must run before TryWatchEnv, because the watched folder is derived from ServerPath
			// in _currentSettings.
			_currentSettings = LoadSettings();
			TryWatchEnv();
	}

		public AppSettings GetSettings() => _currentSettings;

		/// <summary>
		/// Failures are only logged and never thrown, so callers such as UpdateEnvironmentFileAsync
		/// carry on after a failed flag write.
		/// </summary>
		public void WriteKeepAwakeFlag()
		{
				try
				{
						var enabled = _currentSettings.KeepAwakeWhenPluggedIn;

						// Primary Server/.env (derived from ServerPath).
						string? primaryDir = Path.GetDirectoryName(GetPrimaryEnvPath());
						if (!string.IsNullOrWhiteSpace(primaryDir))
						{
								KeepAwake.WriteEnabled(primaryDir, enabled);
						}

						// Also mirror to the workspace-root Server folder when it differs.
						var workspaceEnvPath = GetWorkspaceFallbackEnvPath();
						string? workspaceDir = string.IsNullOrWhiteSpace(workspaceEnvPath) ? null : Path.GetDirectoryName(workspaceEnvPath);
						// The comparison ignores case, so the same folder written with different
						// casing gets only one write.
						if (!string.IsNullOrWhiteSpace(workspaceDir) && !string.Equals(workspaceDir, primaryDir, StringComparison.OrdinalIgnoreCase))
						{
								KeepAwake.WriteEnabled(workspaceDir, enabled);
						}
				}
				catch (Exception ex)
				{
						_logger.LogWarning(ex, "Couldn't write the keep-awake flag beside Server .env");
				}
		}

		/// <summary>
		/// The file is written before _currentSettings is replaced. A failed write leaves the
		/// in-memory settings unchanged and is rethrown. Server/.env is not touched here;
		/// UpdateEnvironmentFileAsync writes it.
		/// </summary>
		public async Task SaveSettingsAsync(AppSettings settings)
		{
		try
		{
			var directory = Path.GetDirectoryName(_settingsPath);
			if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
			{
				Directory.CreateDirectory(directory);
			}
			
			var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
			await File.WriteAllTextAsync(_settingsPath, json);
			_currentSettings = settings;
			// ServerPath may have changed, so the watcher is retargeted before subscribers hear of
			// the save.
			TryWatchEnv(true); // reconfigure watcher to new env location
						_logger.LogInformation("Settings saved successfully");
			SettingsChanged?.Invoke(this, EventArgs.Empty);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to save settings");
			throw;
		}
	}

	public string GetServerPath() => _currentSettings.ServerPath;

	public int GetPort() => _currentSettings.Port;

	public string GetUploadDirectory() => _currentSettings.UploadDirectory;

	public string GetHost() => _currentSettings.Host;

	// Workspace root: the base directory when it holds Server/server.js,
	// otherwise the nearest ancestor holding ShutterVaultHub.sln.
	private static string? FindWorkspaceRoot()
	{
		try
		{
			// A base directory holding Server/server.js wins over any ancestor that holds the
			// .sln.
			if (File.Exists(Path.Combine(AppContext.BaseDirectory, "Server", "server.js")))
			{
				return AppContext.BaseDirectory;
			}

			var dir = AppContext.BaseDirectory;
			// Climbs at most 15 levels. It stops early at the filesystem root, where GetParent
			// returns null or the same path.
			for (int i = 0; i < 15; i++)
			{
				if (string.IsNullOrEmpty(dir)) break;
				if (File.Exists(Path.Combine(dir, "ShutterVaultHub.sln")))
				{
					return dir;
				}

				var parent = Directory.GetParent(dir)?.FullName;
				if (string.IsNullOrEmpty(parent) || string.Equals(parent, dir, StringComparison.OrdinalIgnoreCase))
				{
					break;
				}
				dir = parent!;
			}
		}
		catch
		{
		}
		return null;
	}

	// Derive the canonical Server/.env path from our current ServerPath (the
	// settings-driven server location). If ServerPath lives outside the
	// workspace root, fall back to <workspace>/Server/.env so the editor edits
	// the file the spawned node server actually loads.
	private string GetPrimaryEnvPath()
	{
		// ServerPath is a file path; only its directory is used. For example, ServerPath
		// C:\ws\Server\server.js gives C:\ws\Server\.env. With no workspace root found, the
		// directory is used without any containment check.
		var current = GetServerPath();
		var dir = Path.GetDirectoryName(current) ?? string.Empty;
		var root = FindWorkspaceRoot();
		try
		{
			if (!string.IsNullOrWhiteSpace(root) && !string.IsNullOrWhiteSpace(dir))
			{
				// Both sides end in a separator so that root C:\ws is not taken as a prefix of
				// C:\ws2\Server. "C:\ws\" is not a prefix of "C:\ws2\Server\".
				var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
					+ Path.DirectorySeparatorChar;
				var dirFull = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
					+ Path.DirectorySeparatorChar;

				// Case-insensitive: on Windows the filesystem is case-insensitive,
				// and Path.GetFullPath preserves the user's casing, so an ordinal
				// comparison could treat the same root as different.
				if (!dirFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
				{
					_logger.LogWarning("ServerPath directory '{Dir}' is outside workspace root '{Root}'. Using workspace Server/.env instead.", dirFull, rootFull);
					return Path.Combine(root, "Server", ".env");
				}
			}
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "Path normalization failed while resolving primary .env path; falling back to workspace root");

			if (!string.IsNullOrWhiteSpace(root))
			{
				return Path.Combine(root, "Server", ".env");
			}
		}

		// A ServerPath with no directory part falls back to the workspace root, or to the base
		// directory when no root was found.
		if (string.IsNullOrWhiteSpace(dir))
		{
			return Path.Combine(root ?? AppContext.BaseDirectory, "Server", ".env");
		}
		return Path.Combine(dir, ".env");
	}

	// Workspace-root Server/.env path, also written when it differs from the
	// path derived from ServerPath.
	private string? GetWorkspaceFallbackEnvPath()
	{
		var root = FindWorkspaceRoot();
		return string.IsNullOrWhiteSpace(root) ? null : Path.Combine(root, "Server", ".env");
	}

	/// <summary>
	/// Watch the canonical .env for changes so the settings UI can reload itself
	/// after the user edits Server/.env out-of-band. Always watches the path
	/// derived from the current ServerPath (same file UpdateEnvironmentFile
	/// writes), so editing ServerPath in settings retargets the watcher.
	/// </summary>
	private void TryWatchEnv(bool recreate = false)
	{
		try
		{
			// Unsubscribing and disabling before Dispose stops the old watcher from raising
			// SettingsChanged for the previous location.
			if (recreate && _envWatcher != null)
			{
				// Dispose the old watcher before the new one is created.
				_envWatcher.EnableRaisingEvents = false;
				_envWatcher.Changed -= OnEnvFileChanged;
				_envWatcher.Dispose();
				_envWatcher = null;
			}

			var envDir = Path.GetDirectoryName(GetPrimaryEnvPath());
			if (string.IsNullOrWhiteSpace(envDir))
			{
				return;
			}
			// FileSystemWatcher throws for a folder that doesn't exist, so the folder is created
			// first.
			Directory.CreateDirectory(envDir);

			// WriteEnvFileAsync writes this same file, so the service's own .env writes also reach
			// OnEnvFileChanged and raise SettingsChanged.
			_envWatcher = new FileSystemWatcher(envDir, ".env")
			{
				NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite,
				EnableRaisingEvents = true
			};
			_envWatcher.Changed += OnEnvFileChanged;
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "Failed to watch .env");
		}
	}

	/// <summary>
	/// Update the server's .env file to match current settings
	/// </summary>
	/// <remarks>
	/// Writes the same Server/.env file the spawned node server loads (resolved
	/// from the current ServerPath setting), not a per-user AppData path.
	/// </remarks>
	public async Task UpdateEnvironmentFileAsync(int port, string uploadDirectory, string host)
	{
		// A failure on the primary .env is logged and rethrown. Failures on the workspace copy, on
		// directory creation and on the keep-awake flag are swallowed.
		try
		{
			var primaryEnvPath = GetPrimaryEnvPath();
			var workspaceEnvPath = GetWorkspaceFallbackEnvPath();

			// Bind to 0.0.0.0 so phones on the LAN can reach the server; when
			// the settings directory is overridden, bind to loopback only.
			var bindHost = string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SVHUB_SETTINGS_DIR"))
				? "0.0.0.0"
				: "127.0.0.1";

			// Normalize upload dir to an absolute path relative to server location
			var svrPath = Path.GetDirectoryName(GetServerPath());
			var normalizedUploadDir = uploadDirectory;

			try
			{
					if (!string.IsNullOrWhiteSpace(svrPath))
					{
						if (!Path.IsPathRooted(uploadDirectory))
						{
							normalizedUploadDir = Path.GetFullPath(Path.Combine(svrPath, uploadDirectory));
						}
						EnsureDirectories(Path.IsPathRooted(normalizedUploadDir)
							? normalizedUploadDir
							: Path.GetFullPath(Path.Combine(svrPath, normalizedUploadDir)));
					}
			}
			catch
			{
			}

			// API_TOKEN comes from the stored settings, so a token change must be saved before
			// this call to reach .env.
			var content = BuildEnvContent(port, bindHost, normalizedUploadDir, _currentSettings.ApiToken);

			await WriteEnvFileAsync(primaryEnvPath, content);

			// If the workspace-root Server/.env is a different file, write it too
			// so the editor stays in sync.
			if (!string.IsNullOrWhiteSpace(workspaceEnvPath) && !string.Equals(primaryEnvPath, workspaceEnvPath, StringComparison.OrdinalIgnoreCase))
			{
				try { await WriteEnvFileAsync(workspaceEnvPath, content); } catch { }
			}

			// Mirror the keep-awake setting into the flag file beside .env.
			WriteKeepAwakeFlag();

			_logger.LogInformation("Updated Server/.env with HOST={Host}, PORT={Port}, UPLOAD_DIR={Dir}", bindHost, port, normalizedUploadDir);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to update .env");
			throw;
		}
	}

	/// <summary>
	/// Build canonical .env file content from settings values.
	/// All data paths (DB, .logs, .parts, .staging) live in a hidden dot-prefixed
	/// data folder at the root of the upload directory, so the share root stays
	/// clean.
	/// </summary>
	private static string BuildEnvContent(int port, string host, string uploadDir, string apiToken)
	{
		// Values are written unquoted, with backslashes turned into forward slashes. For example,
		// upload dir C:\Photos gives UPLOAD_DIR=C:/Photos and
		// DB_PATH=C:/Photos/.shuttervault/app.db. The API_TOKEN line is left out when the token is
		// blank.
		var sb = new StringBuilder();
		sb.AppendLine($"PORT={port}");
		sb.AppendLine($"HOST={host}");
		sb.AppendLine($"UPLOAD_DIR={uploadDir.Replace('\\', '/')}");

		// The paths always point at .shuttervault, even when a legacy .homevault folder is still
		// present.
		var dataDir = Path.Combine(uploadDir, DataFolderName);
		// LOG_DIR / DB_PATH / PARTS / STAGING all live under the hidden data
		// folder at the upload root.
		var logDir = Path.Combine(dataDir, ".logs").Replace('\\', '/');
		sb.AppendLine($"LOG_DIR={logDir}");
		var dbPath = Path.Combine(dataDir, "app.db").Replace('\\', '/');
		sb.AppendLine($"DB_PATH={dbPath}");
		var partsDir = Path.Combine(dataDir, ".parts").Replace('\\', '/');
		sb.AppendLine($"PARTS_DIR={partsDir}");
		var stagingDir = Path.Combine(dataDir, ".staging").Replace('\\', '/');
		sb.AppendLine($"UPLOADS_TMP_DIR={stagingDir}");

		if (!string.IsNullOrWhiteSpace(apiToken))
		{
			sb.AppendLine($"API_TOKEN={apiToken}");
		}

		return sb.ToString();
	}

	/// <summary>
	/// Write an .env file to the specified path, creating the directory if needed.
	/// </summary>
	private async Task WriteEnvFileAsync(string path, string content)
	{
		var dir = Path.GetDirectoryName(path);
		if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
		{
			Directory.CreateDirectory(dir);
		}
		await File.WriteAllTextAsync(path, content, Encoding.UTF8);
	}

		private static void EnsureDirectories(string absoluteUploadPath)
		{
		try
		{
			Directory.CreateDirectory(absoluteUploadPath);

			// When a legacy `.homevault` folder exists at the upload root, the
			// server migrates it itself.
			var legacyPath = Path.Combine(absoluteUploadPath, LegacyDataFolderName);
			// With a legacy folder present, nothing is created beyond the upload root itself, and
			// nothing is hidden.
			if (Directory.Exists(legacyPath))
			{
				// Leave the legacy folder for the server's next migration pass.
				return;
			}

			var newPath = Path.Combine(absoluteUploadPath, DataFolderName);
			Directory.CreateDirectory(Path.Combine(newPath, ".logs"));
			var di = new DirectoryInfo(newPath);
			// The Hidden attribute is set on .shuttervault only, not on the .logs folder inside
			// it. Any failure is swallowed.
			di.Attributes |= FileAttributes.Hidden;
		}
		catch
		{
		}
	}

	private static bool IsLoopbackOrWildcard(string? host)
	{
		if (string.IsNullOrWhiteSpace(host)) return true;
		var h = host.Trim().ToLowerInvariant();
		return h == "127.0.0.1"
			|| h == "::1"
			|| h == "0.0.0.0"
			|| h == "localhost";
	}

	/// <summary>
	/// Host the client (browser) should use to reach the server.
	///
	/// The server <b>binds</b> to the configured host (often <c>0.0.0.0</c> to
	/// accept LAN connections), but <c>0.0.0.0</c> is a bind-only wildcard —
	/// it is <b>not</b> a reachable origin. Anything we hand the UI as
	/// a "connect" endpoint (gallery URL, health-check URL,
	/// first-install navigation target) must be a concrete address.
	///
	/// Returns:
	/// - <c>127.0.0.1</c> when the configured host is wildcard or empty.
	/// - The configured host verbatim otherwise.
	///
	/// Use <see cref="GetHost"/> when you need to know what the server actually
	/// bound to; use this method when you need a URL the client can dial.
	/// </summary>
	public string GetConnectHost()
	{
		var host = GetHost();
		if (string.IsNullOrWhiteSpace(host)) return "127.0.0.1";
		if (host == "0.0.0.0" || host == "::" || host == "*") return "127.0.0.1";
		return host;
	}

	/// <summary>
	/// Fully-resolved gallery URL clients should open.
	///
	/// Always substitutes <see cref="GetConnectHost"/> for the bind host so the
	/// browser lands on a reachable origin even when the server is bound to
	/// <c>0.0.0.0</c>. When <paramref name="withKey"/> is <c>true</c> and the
	/// API token is configured, appends <c>?token=...</c> for one-click sign-in.
	/// </summary>
	public string GetGalleryUrl(bool withKey)
	{
		var host = GetConnectHost();
		var port = GetPort();
		var baseUrl = $"http://{host}:{port}/gallery";
		var token = _currentSettings.ApiToken;
		if (!withKey || string.IsNullOrWhiteSpace(token)) return baseUrl + "?lang=" + ShutterVaultHub.Localization.Loc.Current;
		return $"{baseUrl}?token={Uri.EscapeDataString(token!)}&lang={ShutterVaultHub.Localization.Loc.Current}";
	}

	public string? GetLanIPv4() => ComputeLocalIPv4();

/// <summary>
	/// Return all LAN IPv4 addresses, ordered by preference:
	///  1. Router-gatewayed private LAN (192.168.x.x, 10.x.x.x, 172.16-31.x.x)
	///  2. Other routed interfaces
	///  3. Non-routed interfaces (no gateway)
	///
	/// Link-local (169.254.x.x) and loopback (127.x) addresses are skipped.
	/// </summary>
	public IReadOnlyList<string> GetAllLanIPv4()
	{
		var gatewayedPrivate = new List<string>();
		var gatewayedOther = new List<string>();
		var nonRouted = new List<string>();

		try
		{
			// An exception part-way through keeps the addresses gathered so far. Unlike
			// ComputeLocalIPv4, tunnel interfaces are kept here.
			var interfaces = NetworkInterface.GetAllNetworkInterfaces();
				foreach (var ni in interfaces)
			{
				if (ni.OperationalStatus != OperationalStatus.Up) continue;
				if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

				var props = ni.GetIPProperties();

				// Check whether this interface has a gateway (routable)
				bool hasGateway = false;
				foreach (var gw in props.GatewayAddresses)
				{
					if (gw.Address is not null
						&& gw.Address.AddressFamily == AddressFamily.InterNetwork
						&& !gw.Address.ToString().Equals("0.0.0.0", StringComparison.Ordinal))
					{
						hasGateway = true;
						break;
					}
				}

				foreach (var addr in props.UnicastAddresses)
				{
					if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
					var s = addr.Address.ToString();
					if (s.StartsWith("169.254.", StringComparison.Ordinal)) continue;
					if (s.StartsWith("127.", StringComparison.Ordinal)) continue;

					if (hasGateway && IsPrivateLan(s))
					{
									gatewayedPrivate.Add(s);
					}
					else if (hasGateway)
					{
						gatewayedOther.Add(s);
					}
					else
					{
						nonRouted.Add(s);
					}
				}
			}
		}
		catch
		{
		}

		var allLans = new List<string>();
		// Buckets are merged in preference order, and an address seen twice keeps its first,
		// higher-ranked place.
		foreach (var list in new[] { gatewayedPrivate, gatewayedOther, nonRouted })
		{
			foreach (var ip in list)
			{
				if (!allLans.Contains(ip))
				{
					allLans.Add(ip);
				}
			}
		}
		return allLans;
	}

	/// <summary>
	/// Best-effort: find a non-loopback IPv4 address for LAN "Connect" guidance.
	/// </summary>
	private static string? ComputeLocalIPv4()
	{
		try
		{
			string? bestGatewayLan = null;
			string? bestGatewayOther = null;
			string? bestLink = null;

			// Each slot keeps the first address found, and the search stops at the first gatewayed
			// private address. 127.x is not filtered by prefix here; loopback interfaces are
			// skipped instead.
			foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (ni.OperationalStatus != OperationalStatus.Up) continue;
				if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
				if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

				var props = ni.GetIPProperties();
				var hasGateway = props.GatewayAddresses.Any(g =>
					g.Address is not null
					&& g.Address.AddressFamily == AddressFamily.InterNetwork
					&& !g.Address.ToString().Equals("0.0.0.0", StringComparison.Ordinal));

				foreach (var addr in props.UnicastAddresses)
				{
					if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
					var s = addr.Address.ToString();
					if (s.StartsWith("169.254.", StringComparison.Ordinal)) continue;

					if (hasGateway)
					{
						if (IsPrivateLan(s) && bestGatewayLan is null)
						{
							bestGatewayLan = s;
						}
						else if (IsPrivateLan(s) == false && bestGatewayOther is null)
						{
							bestGatewayOther = s;
						}
					}
					else if (bestLink is null)
					{
						bestLink = s;
					}

					if (bestGatewayLan is not null) break;
				}

				if (bestGatewayLan is not null) break;
			}

			var result = bestGatewayLan ?? bestGatewayOther ?? bestLink;
			if (result is not null) return result;

			// Fallback: first non-link-local IPv4
			foreach (var addr in System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()))
			{
				if (addr.AddressFamily != AddressFamily.InterNetwork) continue;
				var s = addr.ToString();
				if (s.StartsWith("169.254.", StringComparison.Ordinal)) continue;
				return s;
			}
		}
		catch
		{
		}
		return null;
	}

	/// <summary>Private LAN ranges: 192.168.x.x, 10.x.x.x, 172.16-31.x.x.</summary>
	private static bool IsPrivateLan(string ip)
	{
		if (ip.StartsWith("192.168.", StringComparison.Ordinal)) return true;
		if (ip.StartsWith("10.", StringComparison.Ordinal)) return true;
		if (ip.StartsWith("172.", StringComparison.Ordinal))
		{
			var parts = ip.Split('.');
			if (parts.Length > 1 && int.TryParse(parts[1], out var p))
			{
				return p >= 16 && p <= 31;
			}
		}
		return false;
	}

	// .env watcher callback: logs the path and notifies subscribers that
	// settings may need a reload.
	private void OnEnvFileChanged(object sender, FileSystemEventArgs e)
	{
			// FileSystemWatcher raises this on a thread-pool thread, so subscribers run off the UI
			// thread. Exceptions from subscribers are swallowed.
			try
			{
				_logger.LogDebug(".env changed: {Path}", e.FullPath);
				SettingsChanged?.Invoke(this, EventArgs.Empty);
			}
			catch
			{
			}
	}

	private AppSettings LoadSettings()
	{
		try
		{
			var configPath = Path.GetDirectoryName(_settingsPath);
			if (!string.IsNullOrWhiteSpace(configPath) && !Directory.Exists(configPath))
			{
				// The folder is created even when no settings file exists yet, and nothing is
				// written here.
				Directory.CreateDirectory(configPath);
			}

			// The stored bind host is always reset to 0.0.0.0.
			if (File.Exists(_settingsPath))
			{
				var json = File.ReadAllText(_settingsPath);
				var loaded = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
				// The ordinal comparison means any other value, including "localhost" or a null
				// host, is replaced.
				if (!string.Equals(loaded.Host, "0.0.0.0", StringComparison.Ordinal))
				{
					_logger.LogInformation("Bind host was {Old}; using 0.0.0.0 so the server answers on every interface", loaded.Host);
					loaded.Host = "0.0.0.0";
				}
				return loaded;
			}
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to load settings, using defaults");
		}

		// Unreadable or invalid JSON ends up here, as does a missing file. The defaults are
		// returned without the host reset.
		return new AppSettings();
	}

	public void Dispose()
	{
		// Repeated calls do nothing.
		if (_disposed) return;
		_disposed = true;

		try
		{
			if (_envWatcher != null)
			{
				_envWatcher.EnableRaisingEvents = false;
				_envWatcher.Changed -= OnEnvFileChanged;
				_envWatcher.Dispose();
				_envWatcher = null;
			}
		}
		catch
		{
		}
	}
}
