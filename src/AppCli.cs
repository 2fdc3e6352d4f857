/*
 * Parses command-line arguments into one --figma-* mode plus its options, then runs that mode
 * through a FigmaRunner and reports to the console. Configuration is loaded and the Claude binary
 * located before any mode runs, so every mode, presets and history included, fails with exit code
 * 2 when no binary is found. Structured results and errors go to stdout as single-line JSON, and
 * streamed progress goes to stderr. Exit codes follow one pattern: 2 for usage or setup errors, 1
 * for a failed operation or a caught exception, and 0 otherwise.
 */
using System;
using System.IO;
using System.Text.Json;
using PrineVio.Config;
using PrineVio.Services;

namespace PrineVio;

/// <summary>
/// Headless smoke-test harness. Run without showing the WPF window:
///
///   PrineVio --figma-status
///   PrineVio --figma-install
///   PrineVio --figma-uninstall
///   PrineVio --figma-probe
///   PrineVio --figma-build --file &lt;url&gt; --node &lt;id&gt; [--framework html-css|react]
///                    [--out &lt;dir&gt;] [--target 95]
///   PrineVio --figma-build --batch &lt;path-to-builds.json&gt;
///
/// Batch file format: JSON array of {"file":"...","node":"...","framework":"html-css","out":"...","hints":"..."}
/// </summary>
internal static class AppCli
{
    /// <summary>
    /// Returns the process exit code; parsing happens in two passes, first to find the mode and
    /// then to read options that follow it.
    /// </summary>
    public static async Task<int> RunAsync(string[] args)
    {
        string? mode = null;
        int modeIndex = 0;
        // Scanning starts at index 1, leaving args[0] unexamined; the first argument starting with
        // --figma- in any letter case becomes the mode.
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i].StartsWith("--figma-", StringComparison.OrdinalIgnoreCase))
            {
                mode = args[i];
                // Option parsing resumes just after the mode flag, so options placed before it are
                // ignored.
                modeIndex = i + 1;
                break;
            }
        }

        if (mode == null)
        {
            WriteJson(new { error = "No --figma-* flag found" });
            return 2;
        }

        string? file = null;
        string? node = null;
        string? framework = null;
        string? outDir = null;
        var matchTarget = 95;
        string? hints = null;
        string? session = null;
        string? text = null;
        string? batchFile = null;
        var alsoReact = false;

        // Unknown tokens are skipped silently, and a value option at the very end with no
        // following argument matches no case and is ignored. Only the flag is lowercased for
        // matching; values are taken exactly as given.
        for (int i = modeIndex; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "--file" when i + 1 < args.Length: file = args[++i]; break;
                case "--node" when i + 1 < args.Length: node = args[++i]; break;
                case "--framework" when i + 1 < args.Length: framework = args[++i]; break;
                case "--out" when i + 1 < args.Length: outDir = args[++i]; break;
                // A non-numeric value leaves the target at 95 and is not consumed, so with
                // "--target abc" the loop then visits "abc" as its own token and ignores it.
                case "--target" when i + 1 < args.Length &&
                                     int.TryParse(args[i + 1], out var t):
                    matchTarget = t; i++; break;
                case "--hints" when i + 1 < args.Length: hints = args[++i]; break;
                case "--session" when i + 1 < args.Length: session = args[++i]; break;
                case "--text" when i + 1 < args.Length: text = args[++i]; break;
                case "--batch" when i + 1 < args.Length: batchFile = args[++i]; break;
                case "--also-react": alsoReact = true; break;
            }
        }

        var bridge = new ConfigBridge().Load();
        var locator = new ClaudeBinaryLocator();
        var probe = locator.Find();
        if (probe.ClaudePath == null)
        {
            WriteJson(new { error = probe.Diagnostic });
            return 2;
        }

        var runner = new FigmaRunner(probe.ClaudePath, bridge.ClaudeDataDir, bridge.ProxyUrl, probe.NodePath);
        // Routes runner log lines to stderr, which keeps stdout free for the JSON and "done"
        // output a caller parses.
        FigmaLog.LineAdded += line => Console.Error.WriteLine(line);

        try
        {
            switch (mode.ToLowerInvariant())
            {
                case "--figma-install":
                    // Status is queried after the install so the JSON reports the state the
                    // install left behind, while the exit code follows the install result alone.
                    var ok = await runner.InstallAsync(line => Console.Error.WriteLine(line));
                    var st = await runner.StatusAsync();
                    WriteJson(new
                    {
                        installed = ok,
                        marketplaceReady = st.MarketplaceReady,
                        pluginInstalled = st.PluginInstalled,
                        version = st.Version,
                        installPath = st.InstallPath
                    });
                    return ok ? 0 : 1;

                case "--figma-uninstall":
                    var un = await runner.UninstallAsync(line => Console.Error.WriteLine(line));
                    WriteJson(new { uninstalled = un });
                    return un ? 0 : 1;

                case "--figma-status":
                    var s = await runner.StatusAsync();
                    WriteJson(new
                    {
                        marketplaceReady = s.MarketplaceReady,
                        pluginInstalled = s.PluginInstalled,
                        version = s.Version,
                        installPath = s.InstallPath,
                        claudeDataDir = bridge.ClaudeDataDir
                    });
                    // Exit code 1 here signals the plugin is not installed, not that the status
                    // query failed.
                    return s.PluginInstalled ? 0 : 1;

                case "--figma-probe":
                    var connection = await runner.ProbeConnectionAsync(
                        line => Console.Error.WriteLine(line));
                    WriteJson(new
                    {
                        connected = connection.Connected,
                        oauthUrl = connection.OAuthUrl,
                        error = connection.Error
                    });
                    return connection.Connected ? 0 : 1;

                case "--figma-build":
                    // A batch file takes priority, so --file and --node are ignored when --batch
                    // is also given; --also-react does not apply to batch entries.
                    if (!string.IsNullOrEmpty(batchFile))
                    {
                        if (!File.Exists(batchFile))
                        {
                            WriteJson(new { error = $"Batch file not found: {batchFile}" });
                            return 2;
                        }
                        var json = await File.ReadAllTextAsync(batchFile);
                        // Malformed JSON throws here and ends in the catch below with exit code 1
                        // rather than 2.
                        using var doc = JsonDocument.Parse(json);
                        if (doc.RootElement.ValueKind != JsonValueKind.Array)
                        {
                            WriteJson(new { error = "Batch file must contain a JSON array" });
                            return 2;
                        }
                        int anyFail = 0;
                        foreach (var entry in doc.RootElement.EnumerateArray())
                        {
                            // A "file" or "node" that is present but not a JSON string makes
                            // GetString throw, which aborts the whole batch through the catch.
                            var batchFileUrl = entry.TryGetProperty("file", out var fileEl) ? fileEl.GetString() : null;
                            var batchNodeId = entry.TryGetProperty("node", out var nodeEl) ? nodeEl.GetString() : null;
                            var batchFw = entry.TryGetProperty("framework", out var fwEl)
                                ? fwEl.GetString() ?? "html-css"
                                : "html-css";
                            // Missing "out" and "hints" fall back to the command-line values, so
                            // one --out can serve every entry.
                            var batchOut = entry.TryGetProperty("out", out var outEl) ? outEl.GetString() : outDir;
                            var batchHints = entry.TryGetProperty("hints", out var hEl) ? hEl.GetString() : hints;
                            // A numeric target such as 90 overrides the command-line one; a
                            // non-numeric one is ignored, and a fractional number such as 90.5
                            // makes GetInt32 throw.
                            var batchTarget = entry.TryGetProperty("target", out var tEl)
                                && tEl.ValueKind == JsonValueKind.Number
                                ? tEl.GetInt32() : matchTarget;

                            // An incomplete entry marks the run as failed but does not stop the
                            // remaining entries from building.
                            if (string.IsNullOrEmpty(batchFileUrl) || string.IsNullOrEmpty(batchNodeId))
                            {
                                Console.Error.WriteLine("[batch] skipping entry without file+node");
                                anyFail = 1;
                                continue;
                            }

                            batchOut ??= DefaultOutputDir();
                            var batchReq = new BuildRequest(
                                batchFileUrl, batchNodeId, batchFw, batchOut, batchTarget, batchHints);

                            // Entries build one after another; each "done" text goes to stdout and
                            // every other event to stderr tagged with its type.
                            await foreach (var evt in runner.BuildAsync(batchReq))
                            {
                                if (evt.Type == "done")
                                    Console.Out.WriteLine(evt.Text);
                                else
                                    Console.Error.WriteLine($"[{evt.Type}] {evt.Text}");
                            }
                        }
                        // Only skipped entries affect this value; events emitted by builds leave
                        // it at 0.
                        return anyFail;
                    }

                    if (string.IsNullOrEmpty(file) || string.IsNullOrEmpty(node))
                    {
                        WriteJson(new { error = "--figma-build requires --file <url> --node <id> [--framework html-css|react] [--out <dir>] [--target 95] [--hints \"...\"] [--also-react]   OR --batch <builds.json>" });
                        return 2;
                    }

                    outDir ??= DefaultOutputDir();
                    framework ??= "html-css";
                    var req = new BuildRequest(file, node, framework, outDir, matchTarget, hints);

                    // The comparison is ordinal, so only the exact string "react" avoids a second
                    // build; otherwise the chosen framework and then react are built together.
                    var stream = (alsoReact && framework != "react")
                        ? runner.BuildMultiAsync(req, new[] { framework, "react" })
                        : runner.BuildAsync(req);
                    await foreach (var evt in stream)
                    {
                        if (evt.Type == "done")
                            Console.Out.WriteLine(evt.Text);
                        else
                            Console.Error.WriteLine($"[{evt.Type}] {evt.Text}");
                    }
                    // Returns 0 whatever events the stream produced, since failures reported as
                    // events are only printed.
                    return 0;

                case "--figma-tokens":
                    if (string.IsNullOrEmpty(file) || string.IsNullOrEmpty(node))
                    {
                        WriteJson(new { error = "--figma-tokens requires --file <url> --node <id> [--out <dir>]" });
                        return 2;
                    }
                    // Tokens default to the same builds folder as builds when --out is absent.
                    outDir ??= DefaultOutputDir();
                    await foreach (var evt in runner.ExtractTokensAsync(file, node, outDir))
                    {
                        if (evt.Type == "done")
                            Console.Out.WriteLine(evt.Text);
                        else
                            Console.Error.WriteLine($"[{evt.Type}] {evt.Text}");
                    }
                    return 0;

                case "--figma-refine":
                    // Unlike build and tokens, refine has no default output folder, because it
                    // works on an existing build directory.
                    if (string.IsNullOrEmpty(session) || string.IsNullOrEmpty(text) || string.IsNullOrEmpty(outDir))
                    {
                        WriteJson(new { error = "--figma-refine requires --session <id> --out <build-dir> --text \"describe the change\" [--target 95]" });
                        return 2;
                    }
                    await foreach (var evt in runner.RefineAsync(session, text, outDir, matchTarget))
                    {
                        if (evt.Type == "done")
                            Console.Out.WriteLine(evt.Text);
                        else
                            Console.Error.WriteLine($"[{evt.Type}] {evt.Text}");
                    }
                    return 0;

                case "--figma-presets":
                    var presets = new FigmaPresets();
                    // Needs no runner work, yet still runs only after the Claude binary check
                    // above has passed.
                    WriteJson(new { presets = presets.Items });
                    return 0;

                case "--figma-history":
                    var hist = new FigmaHistory();
                    WriteJson(new { history = hist.Items });
                    return 0;

                default:
                    WriteJson(new { error = $"Unknown flag: {mode}" });
                    return 2;
            }
        }
        catch (Exception ex)
        {
            // Only the message is reported, with exit code 1; failures in config loading or binary
            // lookup happen before this try block and are not caught here.
            WriteJson(new { error = ex.Message });
            return 1;
        }
    }

    /// <summary>
    /// Example: with a profile of C:\Users\me this yields C:\Users\me\PrineVio\builds.
    /// </summary>
    private static string DefaultOutputDir() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "PrineVio",
            "builds");

    /// <summary>
    /// Serializes with default options, so JSON property names match the anonymous members exactly
    /// and the output stays on one line for line-based readers.
    /// </summary>
    private static void WriteJson(object o)
    {
        var json = JsonSerializer.Serialize(o);
        Console.Out.WriteLine(json);
    }
}
