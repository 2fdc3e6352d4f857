/*
 * Runs the Claude CLI as a child process for one prompt and streams its output back as
 * ClaudeCliEvents. RunAsync builds the command line and environment, writes the prompt to standard
 * input and closes it, then reads stdout line by line. It yields whatever events Parse makes of
 * each line as soon as they arrive. Stderr goes to the log on a separate reader, and cancelling
 * the token kills the process tree. The JSON readers turn a missing or mistyped field into null,
 * zero or an empty list instead of throwing.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using PrineVio.Services;

namespace PrineVio.Cli;

/// <summary>
/// Runs the bundled Claude CLI once in print mode with streamed JSON output, the prompt on
/// standard input, and turns every stdout line into ClaudeCliEvents.
/// </summary>
internal sealed class ClaudeCliLauncher
{
    private readonly string _claudeBinaryPath;
    private readonly string _claudeConfigDir;
    private readonly string _serverProxyUrl;
    // The Node runtime found beside the CLI; kept as the locator reports it.
    private readonly string? _nodeBinaryPath;

    public ClaudeCliLauncher(string claudeBinaryPath, string claudeConfigDir, string serverProxyUrl, string? nodeBinaryPath)
    {
        _claudeBinaryPath = claudeBinaryPath;
        _claudeConfigDir = claudeConfigDir;
        _serverProxyUrl = serverProxyUrl;
        _nodeBinaryPath = nodeBinaryPath;
    }

    public async IAsyncEnumerable<ClaudeCliEvent> RunAsync(
        string prompt,
        string workDir,
        string? model,
        string? resumeSessionId,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // UseShellExecute must be false both for the redirects and for setting Environment below.
        var psi = new ProcessStartInfo(_claudeBinaryPath)
        {
            WorkingDirectory = workDir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in new[] { "-p", "--output-format", "stream-json", "--verbose", "--permission-mode", "bypassPermissions" })
            psi.ArgumentList.Add(a);
        // Each optional flag is added only for a non-empty value, so null and "" both leave it
        // out.
        if (!string.IsNullOrEmpty(model)) { psi.ArgumentList.Add("--model"); psi.ArgumentList.Add(model); }
        if (!string.IsNullOrEmpty(resumeSessionId)) { psi.ArgumentList.Add("--resume"); psi.ArgumentList.Add(resumeSessionId); }
        // These override any values the child would inherit from this process's environment.
        psi.Environment["CLAUDE_CONFIG_DIR"] = _claudeConfigDir;
        psi.Environment["ANTHROPIC_BASE_URL"] = _serverProxyUrl;
        psi.Environment["CLAUDE_CODE_DISABLE_UPDATE_CHECK"] = "1";

        FigmaLog.Scope("cli", $"spawn: {_claudeBinaryPath} {string.Join(' ', psi.ArgumentList)}  cwd={workDir}");
        using var proc = new Process { StartInfo = psi };
        proc.ErrorDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) FigmaLog.Warn("[cli] stderr: " + e.Data); };
        proc.Start();
        // Stderr is drained asynchronously from here on, so a child that writes a lot of stderr
        // cannot stall on a full pipe while this method reads stdout.
        proc.BeginErrorReadLine();
        // This is registered after Start, so there is a process to kill. The empty catch keeps a
        // failing Kill from escaping the cancellation callback.
        using var kill = ct.Register(() => { try { proc.Kill(entireProcessTree: true); } catch { } });

        await proc.StandardInput.WriteAsync(prompt);
        // Closing stdin marks the end of the prompt. A CLI that reads its input to the end would
        // otherwise wait and never print a line.
        proc.StandardInput.Close();

        // ReadLineAsync returns null at end of stream, which ends the loop. The token also cancels
        // a pending read.
        while (await proc.StandardOutput.ReadLineAsync(ct) is { } line)
        {
            foreach (var ev in Parse(line))
                yield return ev;
        }
        await proc.WaitForExitAsync(ct);
        FigmaLog.Scope("cli", $"exit={proc.ExitCode}");
    }

    /// <summary>
    /// One stream-json line to its events; a line that is not a JSON message goes to the log.
    /// </summary>
    private static List<ClaudeCliEvent> Parse(string line)
    {
        var events = new List<ClaudeCliEvent>();
        if (string.IsNullOrWhiteSpace(line)) return events;
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            var sessionId = Str(root, "session_id");
            // A JSON line of any other type, or one whose root is not an object (Str then returns
            // null), yields no events and no log line.
            switch (Str(root, "type"))
            {
                case "system":
                    // Each server becomes one line. For example,
                    // {"name":"figma","status":"needs-auth"} gives "mcp: figma (needs-auth)", the
                    // form FigmaAuthService's regex reads. A missing name or status prints as
                    // empty.
                    var servers = root.TryGetProperty("mcp_servers", out var list) && list.ValueKind == JsonValueKind.Array
                        ? list.EnumerateArray().Select(s => $"mcp: {Str(s, "name")} ({Str(s, "status")})")
                        : [];
                    events.Add(new ClaudeCliEvent { Type = "system", SessionId = sessionId, Text = string.Join("\n", servers) });
                    break;
                case "assistant":
                    foreach (var block in Content(root))
                    {
                        // One assistant message can yield several events, one per text or tool_use
                        // block, in message order; other block types are skipped.
                        if (Str(block, "type") == "text")
                            events.Add(new ClaudeCliEvent { Type = "assistant", Text = Str(block, "text") ?? "", SessionId = sessionId });
                        else if (Str(block, "type") == "tool_use")
                            events.Add(new ClaudeCliEvent
                            {
                                Type = "tool_use",
                                ToolName = Str(block, "name"),
                                Text = block.TryGetProperty("input", out var input) ? input.GetRawText() : "",
                                SessionId = sessionId,
                            });
                    }
                    break;
                case "user":
                    foreach (var block in Content(root).Where(b => Str(b, "type") == "tool_result"))
                        events.Add(new ClaudeCliEvent { Type = "tool_result", Text = ResultText(block), SessionId = sessionId });
                    break;
                case "result":
                    // When usage is absent, the out value is a default element whose kind is not
                    // Object, so Int returns 0 for both token counts.
                    root.TryGetProperty("usage", out var usage);
                    events.Add(new ClaudeCliEvent
                    {
                        Type = "result",
                        Text = Str(root, "result") ?? "",
                        Cost = root.TryGetProperty("total_cost_usd", out var cost) && cost.ValueKind == JsonValueKind.Number ? cost.GetDouble() : 0,
                        InputTokens = Int(usage, "input_tokens"),
                        OutputTokens = Int(usage, "output_tokens"),
                        SessionId = sessionId,
                    });
                    break;
            }
        }
        catch (JsonException)
        {
            // Plain text or any other line that fails to parse is logged with a [cli] prefix, and
            // the stream goes on.
            FigmaLog.Info("[cli] " + line);
        }
        return events;
    }

    /// <summary>
    /// Returns no blocks when message is not an object or its content is not an array.
    /// </summary>
    private static IEnumerable<JsonElement> Content(JsonElement root) =>
        root.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.Object &&
        msg.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array
            ? content.EnumerateArray().ToList()
            : [];

    /// <summary>
    /// A tool result's content is either a string or a list of blocks, of which the text ones count.
    /// </summary>
    private static string ResultText(JsonElement block)
    {
        if (!block.TryGetProperty("content", out var content)) return "";
        // For array content, only blocks with a string text are kept and joined by newlines, so
        // [{"type":"text","text":"diff written"}] gives "diff written". A number or object is
        // returned as raw JSON.
        return content.ValueKind switch
        {
            JsonValueKind.String => content.GetString() ?? "",
            JsonValueKind.Array => string.Join("\n", content.EnumerateArray().Select(b => Str(b, "text")).Where(t => t is not null)),
            _ => content.GetRawText(),
        };
    }

    private static string? Str(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Gives 0 for a non-object element, a missing or non-numeric property, or a number that does
    /// not fit an int, such as 1.5.
    /// </summary>
    private static int Int(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) &&
        v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
}
