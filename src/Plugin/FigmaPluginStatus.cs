/*
 * Reports whether the plugin marketplace is registered and whether the plugin is installed. It
 * does this only by reading two JSON files under plugins in the given config directory. The two
 * checks are independent: a missing or unparsable file just leaves its part false or null. The
 * result is built synchronously, returned as a completed task and logged.
 */
using System.IO;
using System.Text.Json;
using PrineVio.Services;
namespace PrineVio.Plugin;
internal sealed record FigmaStatus(bool MarketplaceReady, bool PluginInstalled, string Version, string InstallPath);
internal sealed class FigmaPluginStatus
{
    private readonly string _claudeConfigDir;
    public FigmaPluginStatus(string cliPath, string claudeConfigDir)
    {
        _claudeConfigDir = claudeConfigDir;
    }
    public Task<FigmaStatus> QueryAsync(CancellationToken ct = default) {
        FigmaLog.Scope("status","QueryAsync configDir="+_claudeConfigDir);
        // 1) Marketplace known?
        var mktPath = Path.Combine(_claudeConfigDir, "plugins", "known_marketplaces.json");
        var mkt = false;
        if (File.Exists(mktPath))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(mktPath));
                var root = doc.RootElement;
                // Some versions store as JSON object {name: {...}}, others as {marketplaces: [{name, ...}]}
                if (root.ValueKind == JsonValueKind.Object)
                {
                    // In the object form, the marketplace name as a top-level key counts as
                    // registered. Otherwise a marketplaces array is searched by each item's name.
                    if (root.TryGetProperty(FigmaPluginInstaller.MarketplaceName, out _))
                    {
                        mkt = true;
                    }
                    else if (root.TryGetProperty("marketplaces", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var m in arr.EnumerateArray())
                            if ((m.TryGetProperty("name", out var n) ? n.GetString() : null) == FigmaPluginInstaller.MarketplaceName) { mkt = true; break; }
                    }
                }
            }
            catch { }
        }

        // 2) Plugin installed?
        var instPath = Path.Combine(_claudeConfigDir, "plugins", "installed_plugins.json");
        string? version = null, ipath = null;
        if (File.Exists(instPath))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(instPath));
                var root = doc.RootElement;
                // Expects plugins to be an object keyed by the plugin spec, with each value an
                // array of install records.
                if (root.TryGetProperty("plugins", out var plugins) &&
                    plugins.TryGetProperty(FigmaPluginInstaller.PluginSpec, out var arr) &&
                    arr.ValueKind == JsonValueKind.Array)
                {
                    // Only the first record is read, and a missing version or installPath leaves
                    // that value null.
                    foreach (var p in arr.EnumerateArray())
                    {
                        version = p.TryGetProperty("version", out var v) ? v.GetString() : null;
                        ipath = p.TryGetProperty("installPath", out var ip) ? ip.GetString() : null;
                        break;
                    }
                }
            }
            catch { }
        }

        // Installed needs both values and an installPath that still exists on disk. A deleted
        // folder therefore reports not installed, even though the version is recorded.
        var installed = !string.IsNullOrEmpty(version) && !string.IsNullOrEmpty(ipath) && Directory.Exists(ipath);
        // When no record was read, Version and InstallPath hold null here.
        var st = new FigmaStatus(mkt, installed, version!, ipath!);
        FigmaLog.Scope("status", $"result: marketplace={st.MarketplaceReady} installed={st.PluginInstalled} version={st.Version}");
        return Task.FromResult(st);
    }
}
