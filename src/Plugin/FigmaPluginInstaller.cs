using System.Diagnostics;
using System.IO;
using System.Text;
using PrineVio.Services;

namespace PrineVio.Plugin;

/// <summary>
/// Ensures the official Anthropic Figma plugin
/// (`figma@claude-plugins-official`) is registered under the *isolated*
/// CLAUDE_CONFIG_DIR PrineVio owns, by shelling out to the bundled
/// `claude` binary with `plugin marketplace add` + `plugin install`.
/// </summary>
internal sealed class FigmaPluginInstaller
{
    internal const string MarketplaceName = "claude-plugins-official";
    internal const string MarketplaceSource = "anthropics/claude-plugins-official";
    internal const string PluginSpec = "figma@" + MarketplaceName;

    private readonly string _claudeBinaryPath;
    private readonly string _claudeConfigDir;

    public FigmaPluginInstaller(string claudeBinaryPath, string claudeConfigDir)
    {
        _claudeBinaryPath = claudeBinaryPath;
        _claudeConfigDir = claudeConfigDir;
    }

    /// <summary>
    /// Idempotent. Returns true if the plugin is registered (either freshly
    /// installed or already present).
    /// </summary>
    public async Task<bool> EnsureInstalledAsync(
        Action<string> onLog,
        CancellationToken ct = default)
    {
        FigmaLog.Scope("install",
            $"EnsureInstalledAsync start  claudeBin={_claudeBinaryPath}  configDir={_claudeConfigDir}");

        // Checked first so a missing binary yields a clear log line rather than a process start
        // failure.
        if (!File.Exists(_claudeBinaryPath))
        {
            var msg = $"[figma-plugin] ERROR: Claude binary missing at {_claudeBinaryPath}";
            onLog(msg);
            FigmaLog.Error(msg);
            return false;
        }

        // Always make sure the config dir exists before the first command.
        Directory.CreateDirectory(_claudeConfigDir);

        // Step 1: register the marketplace. Output saying it's already
        // added/exists counts as success.
        FigmaLog.Scope("install",
            $"step 1/2: plugin marketplace add {MarketplaceSource}");
        var (mpOk, mpOut) = await RunAsync(
            $"plugin marketplace add {MarketplaceSource}",
            onLog, ct);
        // The marketplace result is only logged; install in step 2 decides success, so an
        // already-registered marketplace with a non-zero exit does not stop the flow.
        var mpAlreadyThere = mpOut.Contains("already added", StringComparison.OrdinalIgnoreCase)
                          || mpOut.Contains("already exists", StringComparison.OrdinalIgnoreCase);
        if (!mpOk && !mpAlreadyThere)
        {
            // Don't bail yet — continue; the install step is the authority.
            const string mpFail = "[figma-plugin] marketplace add failed — continuing in case it's already registered.";
            onLog(mpFail);
            FigmaLog.Warn(mpFail);
        }

        // Step 2: install the plugin. If "already installed" is in the
        // output, that's success too.
        FigmaLog.Scope("install",
            $"step 2/2: plugin install {PluginSpec}");
        var (inOk, inOut) = await RunAsync(
            $"plugin install {PluginSpec}",
            onLog, ct);

        // Idempotence rests on matching this phrase in the CLI output, so a reworded message would
        // turn a repeat run into a failure.
        var alreadyInstalled = inOut.Contains("already installed", StringComparison.OrdinalIgnoreCase);
        if (!inOk && !alreadyInstalled)
        {
            const string inFail = "[figma-plugin] install failed.";
            onLog(inFail);
            FigmaLog.Error(inFail);
            return false;
        }

        var done = alreadyInstalled ? "[figma-plugin] already installed" : "[figma-plugin] install OK";
        onLog(done);
        FigmaLog.Info(done);
        return true;
    }

    /// <summary>
    /// Best-effort uninstall. Returns false if the Claude binary is missing
    /// or the command fails.
    /// </summary>
    public async Task<bool> UninstallAsync(Action<string> onLog, CancellationToken ct = default)
    {
        // Unlike install, no config dir is created here and nothing is logged when the binary is
        // missing.
        if (!File.Exists(_claudeBinaryPath)) return false;
        var (ok, _) = await RunAsync($"plugin uninstall {PluginSpec}", onLog, ct);
        return ok;
    }

    private async Task<(bool ok, string combined)> RunAsync(
        string args,
        Action<string> onLog,
        CancellationToken ct)
    {
        FigmaLog.Scope("cli", $"spawn: {_claudeBinaryPath} {args}");
        var combined = new StringBuilder();

        void Push(string s)
        {
            combined.AppendLine(s);
            // Mirror plugin-install output into the persistent log.
            FigmaLog.Info("[figma-plugin] " + s);
        }

        using var proc = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = _claudeBinaryPath,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            }
        };
        // Inject the isolated config dir. Env vars from the parent process
        // still propagate; clear nothing, just overwrite CLAUDE_CONFIG_DIR.
        proc.StartInfo.EnvironmentVariables["CLAUDE_CONFIG_DIR"] = _claudeConfigDir;
        // Stops the bundled binary from checking for its own updates while it runs plugin
        // commands.
        proc.StartInfo.EnvironmentVariables["CLAUDE_CODE_DISABLE_UPDATE_CHECK"] = "1";

        // stdout and stderr feed the same buffer, so the "already ..." phrase checks see either
        // stream; lines from the two may interleave out of order.
        proc.OutputDataReceived += (_, e) => { if (e.Data is not null) Push(e.Data); };
        proc.ErrorDataReceived  += (_, e) => { if (e.Data is not null) Push(e.Data); };

        try
        {
            proc.Start();
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            // Cancelling ends the wait with an exception handled below, but the child process is
            // left running.
            await proc.WaitForExitAsync(ct);
        }
        catch (Exception ex)
        {
            var crash = $"[figma-plugin] ERROR: {ex.Message}";
            onLog(crash);
            FigmaLog.Error(crash, ex);
            // Output gathered before the failure is still returned for the caller to inspect.
            return (false, combined.ToString());
        }

        FigmaLog.Scope("cli",
            $"exit={proc.ExitCode}");
        // Only a zero exit code counts as success; callers add the text-based exceptions.
        return (proc.ExitCode == 0, combined.ToString());
    }
}
