using System.IO;
using System.Text.Json;

namespace PrineVio.Services;

/// <summary>
/// Reads ValneTia's existing config.json for the active user to recover the
/// proxy URL, server URL, device id, access key, and the per-user data dir.
/// Falls back to defaults if the config is missing or unreadable.
/// </summary>
public sealed class ConfigBridge
{
    public sealed record Snapshot(
        string ProxyUrl,
        string ServerUrl,
        string DeviceId,
        string? AccessKey,
        string ClaudeDataDir);

    private static string AppData => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ValneTia");

    public Snapshot Load()
    {
        string userDataDir = ResolveUserDataDir();
        string configPath = Path.Combine(userDataDir, "config.json");

        // Defaults used whenever config.json is absent, unparsable or lacks a field; deviceId
        // stays empty and accessKey null in that case.
        string proxyUrl = "https://service.example";
        string serverUrl = "https://service.example";
        string deviceId = "";
        string? accessKey = null;

        if (File.Exists(configPath))
        {
            try
            {
                // Any JSON or IO failure lands in the catch below, keeping whatever defaults were
                // already set.
                using var doc = JsonDocument.Parse(File.ReadAllText(configPath));
                var root = doc.RootElement;
                proxyUrl = StringOrDefault(root, "proxy_url", proxyUrl);
                serverUrl = StringOrDefault(root, "server_url", serverUrl);
                deviceId = StringOrDefault(root, "device_id", deviceId);
                // Unlike the URL fields, an empty access_key string is kept as empty rather than
                // replaced by a default.
                accessKey = StringOrNull(root, "access_key");
            }
            catch (Exception ex)
            {
                FigmaLog.Warn("[config-bridge] parse failed: " + ex.Message + " — using defaults");
            }
        }
        else
        {
            FigmaLog.Warn($"[config-bridge] no config.json at {configPath} — using defaults; user may need to log in to ValneTia first");
        }

        // Claude session data lives one level deeper at <userdata>\claude\.
        string claudeDir = Path.Combine(userDataDir, "claude");
        // Created on every load so callers can rely on the directory existing, even when falling
        // back to the shared root.
        Directory.CreateDirectory(claudeDir);

        return new Snapshot(proxyUrl, serverUrl, deviceId, accessKey, claudeDir);
    }

    /// <summary>
    /// Resolves the active ValneTia user-data dir: the per-user sub-dir
    /// recorded in `active-user.txt`, else the shared AppData root itself.
    /// Falls back to the shared root if the recorded sub-dir doesn't exist.
    /// </summary>
    private static string ResolveUserDataDir()
    {
        string activePointer = Path.Combine(AppData, "active-user.txt");
        if (File.Exists(activePointer))
        {
            try
            {
                // Trimmed so a trailing newline in the pointer file does not become part of the
                // folder name.
                string subId = File.ReadAllText(activePointer).Trim();
                if (!string.IsNullOrEmpty(subId))
                {
                    string subDir = Path.Combine(AppData, "u", subId);
                    if (Directory.Exists(subDir))
                        return subDir;
                }
            }
            catch
            {
                // Malformed pointer or IO error — degrade to the shared root.
            }
        }
        return AppData;
    }

    private static string StringOrDefault(JsonElement root, string name, string fallback)
    {
        // Non-string values (numbers, null, objects) are treated as absent, and an empty string
        // also yields the fallback.
        if (!root.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.String)
            return fallback;
        return string.IsNullOrEmpty(prop.GetString()) ? fallback : prop.GetString()!;
    }

    private static string? StringOrNull(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.String)
            return null;
        return prop.GetString();
    }
}
