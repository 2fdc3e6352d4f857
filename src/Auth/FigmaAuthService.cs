/*
 * Reports whether the Figma MCP server seen by the Claude CLI is signed in. ProbeAsync runs one
 * fixed prompt through ClaudeCliLauncher and scans every streamed event for the server's status
 * line and for an authorization URL. A connected status wins. Otherwise a found URL is opened in
 * the default browser and returned, and failing that the result carries an error.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using PrineVio.Cli;
using PrineVio.Services;

namespace PrineVio.Auth;

/// <summary>
/// ProbeAsync returns one of three shapes: Connected true with both strings null, Connected false
/// with only OAuthUrl set, or Connected false with only Error set.
/// </summary>
public sealed record FigmaConnectionResult(bool Connected, string? OAuthUrl, string? Error);

/// <summary>
/// Checks whether the Figma plugin's MCP server is signed in, by running one short probe prompt
/// through the Claude CLI. When the run hands out an authorization URL, it is opened in the
/// default browser so the user can finish the sign-in there.
/// </summary>
internal sealed class FigmaAuthService
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(90);

    private const string ProbePrompt =
        "Call the whoami tool of the Figma plugin's MCP server once and reply with the account it reports. Do nothing else.";

    // The init event lists each MCP server as "mcp: NAME (STATUS)"; the Figma plugin's server has figma in its name.
    private static readonly Regex FigmaServerStatus = new(@"^mcp: \S*figma\S* \(([^)]*)\)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
    /// <summary>
    /// Matches an https URL containing oauth or authorize and stops before whitespace, a quote, an
    /// angle bracket, ) or ], so a URL written inside parentheses loses its closing parenthesis.
    /// </summary>
    private static readonly Regex AuthorizationUrl = new(@"https://[^\s""'<>)\]]*(?:oauth|authorize)[^\s""'<>)\]]*", RegexOptions.IgnoreCase);

    private readonly string _claudeBinaryPath;
    private readonly string _claudeConfigDir;
    private readonly string _serverProxyUrl;

    public FigmaAuthService(string claudeBinaryPath, string claudeConfigDir, string serverProxyUrl)
    {
        _claudeBinaryPath = claudeBinaryPath;
        _claudeConfigDir = claudeConfigDir;
        _serverProxyUrl = serverProxyUrl;
    }

    public async Task<FigmaConnectionResult> ProbeAsync(Action<string>? onLog, TimeSpan? timeout, CancellationToken ct)
    {
        FigmaLog.Scope("auth", $"ProbeAsync configDir={_claudeConfigDir}");
        if (!File.Exists(_claudeBinaryPath))
            return new FigmaConnectionResult(false, null, $"Claude binary missing at {_claudeBinaryPath}");

        var limit = timeout ?? DefaultTimeout;
        // Linking the caller's token to one that cancels after the limit lets either stop the run;
        // the catch below tells the two apart.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(limit);

        string? status = null;
        string? oauthUrl = null;
        var launcher = new ClaudeCliLauncher(_claudeBinaryPath, _claudeConfigDir, _serverProxyUrl, nodeBinaryPath: null);
        try
        {
            // The config dir doubles as the working directory, and with no model or session id
            // each probe starts a new session.
            await foreach (var ev in launcher.RunAsync(ProbePrompt, _claudeConfigDir, model: null, resumeSessionId: null, cts.Token))
            {
                var line = $"[probe] {ev.Type}{(ev.ToolName is null ? "" : " " + ev.ToolName)}: {ev.Text}";
                onLog?.Invoke(line);
                FigmaLog.Info(line);
                // A later matching system event overwrites status. Text holds one "mcp: NAME
                // (STATUS)" line per server, so the regex is multiline, and within one event the
                // first Figma line is taken.
                if (ev.Type == "system" && FigmaServerStatus.Match(ev.Text) is { Success: true } s)
                    status = s.Groups[1].Value;
                // A URL may turn up in any event type, such as a tool result; only the first one
                // found is kept.
                if (oauthUrl is null && AuthorizationUrl.Match(ev.Text) is { Success: true } u)
                    oauthUrl = u.Value;
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new FigmaConnectionResult(false, null, $"Probe timed out after {limit.TotalSeconds:0}s");
        }

        // The comparison is exact and case-sensitive, and a run that reports connected ignores any
        // URL it also printed.
        if (status == "connected")
            return new FigmaConnectionResult(true, null, null);
        if (oauthUrl is not null)
        {
            try
            {
                // Shell execution hands the URL to the default browser. A failure here is only
                // logged, and the URL is still returned so the caller can show it.
                Process.Start(new ProcessStartInfo(oauthUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                FigmaLog.Warn("[auth] could not open the browser: " + ex.Message);
            }
            return new FigmaConnectionResult(false, oauthUrl, null);
        }
        return new FigmaConnectionResult(false, null, status is null
            ? "Figma MCP server not listed by the Claude CLI"
            : $"Figma MCP server status: {status}");
    }
}
