using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PrineVio.Services;

/// <summary>
/// Built-in updater for the win-x64 build. The windows build lives in its
/// own release slot and is managed by the app itself.
///
/// Upgrade flow (`--upgrade`): fetch manifest → log it next to the running
/// version → download zip → verify sha256 against the manifest's value →
/// extract under %TEMP% → spawn a .bat that waits briefly, copies the staged
/// tree over the install dir, and relaunches.
/// </summary>
public static class UpdateService
{
    private const string Slot = "windows-figma";
    private const string ArtifactName = "PrineVio-Windows.zip";
    private const string ManifestUrl =
        "https://updates.example/dev-release/" + Slot + "/info";
    private const string DownloadUrl =
        "https://downloads.example/" + ArtifactName;

    /// <summary>
    /// PRINEVIO_UPDATE_URL, when set, takes the place of the scheme and host of both addresses.
    /// </summary>
    private static string At(string url) =>
        Environment.GetEnvironmentVariable("PRINEVIO_UPDATE_URL") is { Length: > 0 } host
            ? host.TrimEnd('/') + new Uri(url).AbsolutePath
            : url;

    public sealed record Manifest(string Version, string GitSha, string Sha256,
                                  long Size, string UploadedAt);

    /// <summary>Never throws; null = unavailable (no slot entry / net failure).</summary>
    public static async Task<Manifest?> FetchManifestAsync(CancellationToken ct = default)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var body = await http.GetStringAsync(At(ManifestUrl), ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A missing or false "available" flag means the slot has no release, reported as null
            // like a network failure.
            if (!root.TryGetProperty("available", out var avail) || !avail.GetBoolean())
                return null;
            return new Manifest(
                Version: Str(root, "version") ?? "0.0.0",
                GitSha: Str(root, "git_sha") ?? "",
                Sha256: Str(root, "sha256") ?? "",
                Size: root.TryGetProperty("size", out var sz) && sz.ValueKind == JsonValueKind.Number ? sz.GetInt64() : 0,
                UploadedAt: Str(root, "uploaded_at") ?? "");
        }
        catch (Exception ex)
        {
            FigmaLog.Warn("[update] manifest fetch failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>Blocking upgrade entry point for the `--upgrade` CLI mode.</summary>
    public static async Task<int> RunUpgradeAsync(CancellationToken ct = default)
    {
        FigmaLog.Info("[update] --upgrade requested");

        var manifest = await FetchManifestAsync(ct);
        if (manifest is null)
        {
            Console.Error.WriteLine("[update] no manifest");
            return 1;
        }

        var currentVer = typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        FigmaLog.Info($"[update] current={currentVer} manifest={manifest.Version}@{manifest.GitSha}");

        // A fresh GUID directory per run keeps concurrent or leftover upgrades from sharing a
        // staging tree; the swap script deletes it afterwards, a failed run before it starts.
        var stage = Path.Combine(Path.GetTempPath(), $"PrineVio-update-{Guid.NewGuid():N}");
        Directory.CreateDirectory(stage);
        var zipPath = Path.Combine(stage, ArtifactName);
        var swapStarted = false;

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // ResponseHeadersRead streams the body into the file instead of buffering the whole
            // zip in memory first.
            using (var resp = await http.GetAsync(At(DownloadUrl), HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                await using var fs = File.Create(zipPath);
                await resp.Content.CopyToAsync(fs, ct);
            }

            // The hash is taken before the empty-manifest check, so a manifest without sha256
            // still costs a full download before it is refused with exit code 2.
            var actual = Sha256(zipPath);
            if (string.IsNullOrEmpty(manifest.Sha256))
            {
                Console.Error.WriteLine("[update] manifest carries no sha256; refusing to install");
                return 2;
            }
            // Hex comparison ignores case because Sha256 returns lowercase while the manifest may
            // carry uppercase digits.
            if (!string.Equals(actual, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("[update] sha256 mismatch: expected=" + manifest.Sha256 + " got=" + actual);
                return 2;
            }

            var extractDir = Path.Combine(stage, "extracted");
            Directory.CreateDirectory(extractDir);
            ZipFile.ExtractToDirectory(zipPath, extractDir, overwriteFiles: true);

            // The install dir is the folder of the running executable, so the update lands
            // wherever this copy was started from.
            var installDir = Path.GetDirectoryName(Environment.ProcessPath!)
                ?? throw new InvalidOperationException("Can't resolve install dir");
            WriteSwapScript(installDir, extractDir);
            swapStarted = true;
            // Zero means only that the swap script was launched; the copy and relaunch happen
            // after this process exits and report nothing back.
            return 0;   // the swap script copies the staged files and relaunches
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[update] failed: " + ex.Message);
            return 3;
        }
        finally
        {
            if (!swapStarted) Directory.Delete(stage, recursive: true);
        }
    }

    private static void WriteSwapScript(string installDir, string stagedDir)
    {
        var exeName = Path.GetFileName(Environment.ProcessPath) ?? "PrineVio.exe";
        var script = Path.Combine(Path.GetTempPath(), $"PrineVio-swap-{Guid.NewGuid():N}.bat");
        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        // cmd reads the lines after this one as UTF-8, so paths with non-ASCII characters stay whole.
        sb.AppendLine("chcp 65001 >nul");
        // Three pings take about two seconds, giving this process time to exit and release its
        // files before xcopy overwrites them.
        sb.AppendLine("ping -n 3 127.0.0.1 >nul");   // let the running instance exit
        sb.AppendLine($"xcopy /e /y /q \"{stagedDir}\\*\" \"{installDir}\\\" >nul");
        sb.AppendLine($"start \"\" \"{Path.Combine(installDir, exeName)}\"");
        // Removing the parent of stagedDir deletes the whole GUID staging folder, including the
        // downloaded zip.
        sb.AppendLine($"rmdir /s /q \"{Path.GetDirectoryName(stagedDir)}\"");
        // The script deletes itself last; cmd has already read the file, so the final line still
        // runs.
        sb.AppendLine($"del /q \"{script}\"");
        File.WriteAllText(script, sb.ToString(), new UTF8Encoding(false));

        Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
        {
            CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden,
        });
    }

    private static string Sha256(string path)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        var hash = sha.ComputeHash(fs);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string? Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString() : null;
}
