/*
 * Exposes the plugin installer, status query and auth probe, and turns build, multi-framework
 * build, refinement and token-extraction requests into prompts for the Claude CLI. Each request
 * creates or reuses a working directory, fills a prompt from an embedded template or inline text,
 * then hands it to RunCliAsync. RunCliAsync starts a fresh launcher, relays its events as
 * BuildEvent values, and collects session id, result text, cost and token counts. Once the CLI
 * stream ends, it checks which output files exist and ends with a "done" event holding a JSON
 * summary.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using PrineVio.Auth;
using PrineVio.Cli;
using PrineVio.Plugin;

namespace PrineVio.Services;

/// <summary>
/// Coordinates plugin install/auth checks, prompt rendering, Claude CLI runs,
/// and screenshot parity loops.
/// </summary>
public sealed class FigmaRunner
{
    /// <summary>
    /// Kept so every RunCliAsync call can build a new launcher with the same settings the helpers
    /// below received.
    /// </summary>
    private readonly string _claudeBinaryPath;
    private readonly string _claudeConfigDir;
    private readonly string _serverProxyUrl;
    private readonly string? _nodeBinaryPath;

    internal FigmaPluginInstaller Installer { get; }
    internal FigmaPluginStatus Status { get; }
    internal FigmaAuthService Auth { get; }

    public FigmaRunner(
        string claudeBinaryPath,
        string claudeConfigDir,
        string serverProxyUrl,
        string? nodeBinaryPath = null)
    {
        _claudeBinaryPath = claudeBinaryPath;
        _claudeConfigDir = claudeConfigDir;
        _serverProxyUrl = serverProxyUrl;
        _nodeBinaryPath = nodeBinaryPath;

        // The three helpers share the binary path and config dir; only Auth also gets the proxy
        // URL.
        Installer = new FigmaPluginInstaller(claudeBinaryPath, claudeConfigDir);
        Status = new FigmaPluginStatus(claudeBinaryPath, claudeConfigDir);
        Auth = new FigmaAuthService(claudeBinaryPath, claudeConfigDir, serverProxyUrl);
    }

    public Task<bool> InstallAsync(Action<string>? onLog, CancellationToken ct = default)
        => Installer.EnsureInstalledAsync(onLog, ct);

    public Task<bool> UninstallAsync(Action<string>? onLog, CancellationToken ct = default)
        => Installer.UninstallAsync(onLog, ct);

    public async Task<FigmaStatusSnapshot> StatusAsync(CancellationToken ct = default)
    {
        // Copies four of the queried fields into the public snapshot type.
        var s = await Status.QueryAsync(ct);
        return new FigmaStatusSnapshot(s.MarketplaceReady, s.PluginInstalled, s.Version, s.InstallPath);
    }

    public Task<FigmaConnectionResult> ProbeConnectionAsync(
        Action<string>? onLog,
        TimeSpan? timeout = null,
        CancellationToken ct = default)
        => Auth.ProbeAsync(onLog, timeout, ct);

    /// <summary>
    /// Run a one-shot build through the Claude CLI, streaming its events.
    /// The last event has Type='done' and carries a JSON summary of the produced files.
    /// </summary>
    public async IAsyncEnumerable<BuildEvent> BuildAsync(
        BuildRequest req,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Because this is an async iterator, these exceptions surface on the first enumeration
        // step, not when BuildAsync is called.
        if (string.IsNullOrWhiteSpace(req.FileUrl))
            throw new ArgumentException("FileUrl is required.");
        if (string.IsNullOrWhiteSpace(req.NodeId))
            throw new ArgumentException("NodeId is required.");

        // Only the node id is slugged; the framework string goes into the path as given, e.g.
        // NodeId "12:34" with framework "react" gives OutputDirectory/12_34/react.
        var workDir = Path.Combine(req.OutputDirectory, SafeSlug(req.NodeId), req.Framework);
        Directory.CreateDirectory(workDir);
        yield return new BuildEvent("status", $"Starting build → {workDir}", Framework: req.Framework, WorkDir: workDir);

        // Any framework other than exactly "react" gets the HTML/CSS template. Backslashes in the
        // output path are doubled, so C:\out is inserted as C:\\out. Without hints, the hints
        // placeholder becomes an empty string.
        var prompt = LoadTemplate(req.Framework == "react"
                ? "PrineVio.Assets.build-prompt-react.txt"
                : "PrineVio.Assets.build-prompt-htmlcss.txt")
            .Replace("{FILE_URL}", req.FileUrl)
            .Replace("{NODE_ID}", req.NodeId)
            .Replace("{OUT_DIR}", workDir.Replace("\\", "\\\\"))
            .Replace("{MATCH_TARGET}", req.MatchTarget.ToString())
            .Replace("{HINTS_BLOCK}", BuildHintsBlock(req.Hints));

        await foreach (var ev in RunCliAsync(prompt, workDir, req.Framework, resume: null, ct))
            yield return ev;
    }

    /// <summary>
    /// Build the same Figma frame in multiple frameworks one after another, streaming events
    /// tagged by Framework. Each framework gets its own subdirectory.
    /// </summary>
    public async IAsyncEnumerable<BuildEvent> BuildMultiAsync(
        BuildRequest req,
        IReadOnlyList<string> frameworks,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Frameworks run strictly in sequence: each one's full event stream, including its own
        // "done" event, finishes before the next starts.
        foreach (var fw in frameworks)
        {
            // Cancellation is checked only between frameworks here; once it is requested, no
            // further framework is started.
            if (ct.IsCancellationRequested) yield break;
            // The record copy changes only Framework, so each run gets its own subdirectory and
            // template choice.
            var sub = req with { Framework = fw };
            yield return new BuildEvent("status", $"— Building framework: {fw} —", Framework: fw);

            await foreach (var ev in BuildAsync(sub, ct))
                yield return ev;
        }
    }

    /// <summary>
    /// Resume an existing build session with a refinement message.
    /// </summary>
    public async IAsyncEnumerable<BuildEvent> RefineAsync(
        string sessionId,
        string refinementText,
        string workingDirectory,
        int matchTarget = 95,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // As in BuildAsync, validation runs lazily on first enumeration.
        if (string.IsNullOrWhiteSpace(sessionId))
            throw new ArgumentException("sessionId is required.");
        if (string.IsNullOrWhiteSpace(refinementText))
            throw new ArgumentException("refinementText is required.");

        // The prompt is built inline rather than from a template and expects figma/source.png from
        // the earlier build to exist under workingDirectory.
        var prompt =
            $"User refinement request:\n{refinementText}\n\n" +
            $"Apply the change to the existing files in {workingDirectory}. " +
            $"After editing, call mcp__figma_build__figma_screenshot with the rendered HTML at the source frame's " +
            $"dimensions, then mcp__figma_build__figma_compare against {workingDirectory}/figma/source.png. " +
            $"Iterate up to 4 times until match_percent ≥ {matchTarget}. " +
            $"Print the final match_percent and a one-sentence summary of what changed.";

        yield return new BuildEvent("status", $"Refining in {workingDirectory}…", WorkDir: workingDirectory);

        // Passing the session id as resume continues the earlier CLI session; framework is null,
        // so every event and the done payload carry a null framework.
        await foreach (var ev in RunCliAsync(prompt, workingDirectory, framework: null, resume: sessionId, ct))
            yield return ev;
    }

    /// <summary>
    /// Extract design tokens into tokens.json without building HTML.
    /// </summary>
    public async IAsyncEnumerable<BuildEvent> ExtractTokensAsync(
        string fileUrl,
        string nodeId,
        string outputDirectory,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Output goes to a "tokens" subdirectory beside any framework builds for the same node; an
        // empty nodeId slugs to "node".
        var workDir = Path.Combine(outputDirectory, SafeSlug(nodeId), "tokens");
        Directory.CreateDirectory(workDir);
        var outFile = Path.Combine(workDir, "tokens.json");

        var prompt = LoadTemplate("PrineVio.Assets.tokens-prompt.txt")
            .Replace("{FILE_URL}", fileUrl)
            .Replace("{NODE_ID}", nodeId)
            .Replace("{OUT_FILE}", outFile.Replace("\\", "\\\\"));

        yield return new BuildEvent("status", $"Extracting tokens → {outFile}", WorkDir: workDir);
        await foreach (var ev in RunCliAsync(prompt, workDir, framework: "tokens", resume: null, ct))
            yield return ev;
    }

    private async IAsyncEnumerable<BuildEvent> RunCliAsync(
        string prompt,
        string workDir,
        string? framework,
        string? resume,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // A new launcher per run means no CLI state is shared between calls except through the
        // resumed session id.
        var launcher = new ClaudeCliLauncher(_claudeBinaryPath, _claudeConfigDir, _serverProxyUrl, _nodeBinaryPath);

        // Accumulators filled while streaming and read only after the CLI stream finishes, to
        // build the done payload.
        string? sessionId = null;
        string? resultText = null;
        double cost = 0;
        int inputTokens = 0, outputTokens = 0;

        await foreach (var ev in launcher.RunAsync(prompt, workDir, model: null, resumeSessionId: resume, ct: ct))
        {
            // Event types not listed here are dropped without being forwarded.
            switch (ev.Type)
            {
                case "tool_use":
                    // Tool input is cut to 180 characters plus "...", so the UI gets a bounded
                    // line per call.
                    yield return new BuildEvent("tool", $"{ev.ToolName}: {Truncate(ev.Text, 180)}", Framework: framework, WorkDir: workDir);
                    break;
                case "tool_result":
                    yield return new BuildEvent("tool-result", Truncate(ev.Text, 220), Framework: framework, WorkDir: workDir);
                    break;
                case "assistant":
                    yield return new BuildEvent("assistant", Truncate(ev.Text, 500), Framework: framework, WorkDir: workDir);
                    break;
                // If several result events arrive, the last one's text, cost and token counts win.
                case "result":
                    resultText = ev.Text;
                    cost = ev.Cost;
                    inputTokens = ev.InputTokens;
                    outputTokens = ev.OutputTokens;
                    // F4 prints the cost with four decimals, e.g. 1.5 becomes "1.5000".
                    yield return new BuildEvent("result", $"cost=${ev.Cost:F4} in={ev.InputTokens} out={ev.OutputTokens}", Framework: framework, WorkDir: workDir);
                    break;
                case "system":
                    // The session id is kept from the most recent system event that carries one. A
                    // session-only event gets synthetic text, and a system event with neither text
                    // nor id is not forwarded.
                    if (ev.SessionId is not null) sessionId = ev.SessionId;
                    if (!string.IsNullOrWhiteSpace(ev.Text))
                        yield return new BuildEvent("system", ev.Text, Framework: framework, WorkDir: workDir, SessionId: ev.SessionId);
                    else if (ev.SessionId is not null)
                        yield return new BuildEvent("system", $"session_id={ev.SessionId}", Framework: framework, WorkDir: workDir, SessionId: ev.SessionId);
                    break;
            }
        }

        // Files are checked only after the CLI has exited; any that do not exist are reported as
        // null.
        var indexPath = Path.Combine(workDir, "index.html");
        var renderPath = Path.Combine(workDir, "render.png");
        var sourcePath = Path.Combine(workDir, "figma", "source.png");
        var diffPath = Path.Combine(workDir, "diff.png");
        var tokensPath = Path.Combine(workDir, "tokens.json");

        // The match percentage comes only from the final "result" text; if the CLI never emits a
        // result event, or its wording has neither pattern, match_percent is null in the done
        // payload.
        var matchPct = TryReadMatchFromLog(resultText);

        // The anonymous type's property names become the JSON keys as written.
        var payload = new
        {
            output_dir = workDir,
            framework,
            session_id = sessionId,
            index_html = File.Exists(indexPath) ? indexPath : null,
            render_png = File.Exists(renderPath) ? renderPath : null,
            source_png = File.Exists(sourcePath) ? sourcePath : null,
            diff_png = File.Exists(diffPath) ? diffPath : null,
            tokens = File.Exists(tokensPath) ? tokensPath : null,
            match_percent = matchPct,
            cost_usd = cost,
            input_tokens = inputTokens,
            output_tokens = outputTokens,
        };

        // Serialized on one line, so the done event's Text is a single compact JSON object.
        yield return new BuildEvent("done", JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            WriteIndented = false,
        }), Framework: framework, WorkDir: workDir, SessionId: sessionId);
    }

    /// <summary>
    /// The name must be the full manifest resource name; a missing resource throws
    /// InvalidOperationException when the calling iterator runs.
    /// </summary>
    private static string LoadTemplate(string resourceName)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
                           ?? throw new InvalidOperationException($"Template missing: {resourceName}");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static string BuildHintsBlock(string? hints)
    {
        // Empty or whitespace hints yield an empty string, so the placeholder simply vanishes from
        // the prompt.
        if (string.IsNullOrWhiteSpace(hints)) return "";
        return $"\nUser hints (apply these on top of the design):\n{hints.Trim()}\n";
    }

    private static string SafeSlug(string s)
    {
        // Every character other than a letter, digit, '-' or '_' becomes '_', e.g. "12:34" becomes
        // "12_34". Letter and digit checks are Unicode-aware, so non-ASCII letters are kept.
        var slug = new string(s.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
        // Because whitespace is already mapped to '_', only an empty input reaches the "node"
        // fallback; "  " becomes "__".
        return string.IsNullOrWhiteSpace(slug) ? "node" : slug;
    }

    /// <summary>
    /// With n = 5, "abcdefg" becomes "abcde...", so output can be n + 3 characters; null and empty
    /// give "".
    /// </summary>
    private static string Truncate(string? s, int n)
        => string.IsNullOrEmpty(s) ? "" : (s.Length > n ? s[..n] + "..." : s);

    private static double? TryReadMatchFromLog(string? text)
    {
        // Null when the CLI produced no result text.
        if (string.IsNullOrEmpty(text)) return null;
        // Look for "match_percent: 96.4" or "96.4% match" anywhere in the result text.
        var m = Regex.Match(text, @"match[_\s-]*percent[^\d]*([\d.]+)", RegexOptions.IgnoreCase);
        // The fallback pattern is tried only when the first fails. The first takes the first
        // number after "match percent" whatever non-digits lie between, e.g. "Match-percent: 96.4"
        // gives 96.4.
        if (!m.Success) m = Regex.Match(text, @"([\d.]+)\s*%\s*match", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        // The capture may be something like "96.4." or "..."; parsing then fails and null is
        // returned. Invariant culture means only '.' is accepted as the decimal separator.
        return double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    }
}
