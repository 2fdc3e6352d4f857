/*
 * Runs the built program once per command through Sandbox, each test in a fresh temporary home
 * with the CLI script copied in. Each test checks the exit code, the JSON printed on stdout and
 * the log lines on stderr. In these tests, 0 is success, 1 is a job that ran but reported failure,
 * and 2 is bad arguments or a missing CLI. Build-style tests first call InstallAndSignIn, which
 * installs the plugin and writes a credentials file.
 */
using System.Text.Json;

namespace PrineVio.Tests;

/// <summary>
/// Each command-line job of the built program, against the stand-in Claude CLI.
/// </summary>
public class CliJobTests
{
    /// <summary>
    /// A node id's colon becomes an underscore in folder names, so node 12:34 builds into 12_34.
    /// </summary>
    private const string FileUrl = "https://www.figma.com/design/abc123/Landing";

    /// <summary>
    /// GetProperty throws on a missing name and GetString on a non-string, so a missing or mistyped
    /// field fails the test.
    /// </summary>
    private static string Str(JsonElement e, string name) => e.GetProperty(name).GetString()!;

    [Fact]
    public void Status_reports_not_installed_with_exit_1()
    {
        using var box = new Sandbox();
        var run = box.Run("--figma-status");
        // A CLI without the plugin gives exit 1, not 2, and the JSON still names the config dir in
        // use.
        Assert.Equal(1, run.ExitCode);
        Assert.False(run.Json.GetProperty("pluginInstalled").GetBoolean());
        Assert.Equal(box.ClaudeConfigDir, Str(run.Json, "claudeDataDir"));
    }

    [Fact]
    public void Install_registers_the_plugin_and_a_repeat_install_still_succeeds()
    {
        using var box = new Sandbox();
        var install = box.Run("--figma-install");
        Assert.Equal(0, install.ExitCode);
        Assert.True(install.Json.GetProperty("installed").GetBoolean());

        var status = box.Run("--figma-status");
        Assert.Equal(0, status.ExitCode);
        Assert.True(status.Json.GetProperty("marketplaceReady").GetBoolean());
        Assert.Equal("1.0.0", Str(status.Json, "version"));
        Assert.True(Directory.Exists(Str(status.Json, "installPath")));

        // A second install must also exit 0, with a stderr note that it found the existing
        // install.
        var again = box.Run("--figma-install");
        Assert.Equal(0, again.ExitCode);
        Assert.Contains("[figma-plugin] already installed", again.Stderr);
    }

    [Fact]
    public void Uninstall_removes_the_plugin_and_fails_when_there_is_none()
    {
        using var box = new Sandbox();
        box.Run("--figma-install");
        var uninstall = box.Run("--figma-uninstall");
        Assert.Equal(0, uninstall.ExitCode);
        Assert.True(uninstall.Json.GetProperty("uninstalled").GetBoolean());
        Assert.Equal(1, box.Run("--figma-status").ExitCode);

        Assert.Equal(1, box.Run("--figma-uninstall").ExitCode);
    }

    [Fact]
    public void Probe_hands_out_the_authorization_url_until_signed_in()
    {
        using var box = new Sandbox();
        // The three probe states follow FigmaAuthService's branches: no Figma server listed, a
        // server handing out an authorization URL, and one reported connected once credentials
        // exist.
        var notListed = box.Run("--figma-probe");
        Assert.Equal(1, notListed.ExitCode);
        Assert.Contains("not listed", Str(notListed.Json, "error"));

        box.Run("--figma-install");
        var needsAuth = box.Run("--figma-probe");
        Assert.Equal(1, needsAuth.ExitCode);
        Assert.StartsWith("https://www.figma.com/oauth?", Str(needsAuth.Json, "oauthUrl"));

        box.InstallAndSignIn();
        var connected = box.Run("--figma-probe");
        Assert.Equal(0, connected.ExitCode);
        Assert.True(connected.Json.GetProperty("connected").GetBoolean());
    }

    [Fact]
    public void Build_writes_index_html_and_prints_a_done_line()
    {
        using var box = new Sandbox();
        box.InstallAndSignIn();
        var outDir = Path.Combine(box.Home, "out");
        var run = box.Run("--figma-build", "--file", FileUrl, "--node", "12:34", "--out", outDir, "--hints", "use a serif font");

        Assert.Equal(0, run.ExitCode);
        var done = run.Json;
        // With --out, a build lands in OUT/node/framework, here OUT/12_34/html-css. The page at
        // index_html must contain the framework phrase and the --hints text.
        Assert.Equal(Path.Combine(outDir, "12_34", "html-css"), Str(done, "output_dir"));
        Assert.False(string.IsNullOrEmpty(Str(done, "session_id")));
        var index = File.ReadAllText(Str(done, "index_html"));
        Assert.Contains("static HTML/CSS page", index);
        Assert.Contains("use a serif font", index);
        // A positive count shows that the usage figures from the CLI's result event reach the done
        // line.
        Assert.True(done.GetProperty("input_tokens").GetInt32() > 0);
    }

    [Fact]
    public void Build_with_also_react_builds_both_frameworks()
    {
        using var box = new Sandbox();
        box.InstallAndSignIn();
        var run = box.Run("--figma-build", "--file", FileUrl, "--node", "1:2", "--also-react");

        Assert.Equal(0, run.ExitCode);
        // --also-react prints two done lines, html-css first, then react.
        Assert.Equal(["html-css", "react"], run.Lines.Select(l => Str(l, "framework")));
        var react = File.ReadAllText(Str(run.Lines[1], "index_html"));
        Assert.Contains("React component", react);
        // Without --out, builds go under HOME/PrineVio/builds/NODE.
        Assert.StartsWith(Path.Combine(box.Home, "PrineVio", "builds", "1_2"), Str(run.Lines[1], "output_dir"));
    }

    [Fact]
    public void Batch_builds_each_entry_and_skips_one_without_node()
    {
        using var box = new Sandbox();
        box.InstallAndSignIn();
        var outDir = Path.Combine(box.Home, "out");
        var batch = Path.Combine(box.Home, "builds.json");
        // The second entry has no node and is skipped. The third picks react and sets a target.
        File.WriteAllText(batch, JsonSerializer.Serialize(new object[]
        {
            new { file = FileUrl, node = "1:1" },
            new { file = FileUrl },
            new { file = FileUrl, node = "2:2", framework = "react", target = 90 },
        }));

        var run = box.Run("--figma-build", "--batch", batch, "--out", outDir);
        // One skipped entry makes the whole batch exit 1, even though the other two were built.
        Assert.Equal(1, run.ExitCode);
        Assert.Contains("[batch] skipping entry without file+node", run.Stderr);
        Assert.Equal([Path.Combine(outDir, "1_1", "html-css"), Path.Combine(outDir, "2_2", "react")],
            run.Lines.Select(l => Str(l, "output_dir")));
        // The target of 90 must show up in the react page as "match_percent ≥ 90".
        Assert.Contains("match_percent ≥ 90", File.ReadAllText(Str(run.Lines[1], "index_html")));
    }

    [Fact]
    public void Tokens_writes_tokens_json()
    {
        using var box = new Sandbox();
        box.InstallAndSignIn();
        var run = box.Run("--figma-tokens", "--file", FileUrl, "--node", "5:6", "--out", box.Home);

        Assert.Equal(0, run.ExitCode);
        var tokens = Str(run.Json, "tokens");
        // Tokens go to OUT/node/tokens/tokens.json, whose prompt field must mention that same
        // path, and index_html is JSON null.
        Assert.Equal(Path.Combine(box.Home, "5_6", "tokens", "tokens.json"), tokens);
        Assert.Contains(tokens, JsonDocument.Parse(File.ReadAllText(tokens)).RootElement.GetProperty("prompt").GetString());
        Assert.Equal(JsonValueKind.Null, run.Json.GetProperty("index_html").ValueKind);
    }

    [Fact]
    public void Refine_resumes_the_given_session()
    {
        using var box = new Sandbox();
        box.InstallAndSignIn();
        var run = box.Run("--figma-refine", "--session", "session-42", "--out", box.Home, "--text", "make the title larger");

        Assert.Equal(0, run.ExitCode);
        Assert.Equal("session-42", Str(run.Json, "session_id"));
    }

    [Fact]
    public void Build_reads_every_stream_json_form_of_the_cli()
    {
        // Without the copied CLI, the test writes its own shell script at the path Sandbox uses.
        // The script discards stdin, prints a plain text line, then one stream-json line of each
        // type.
        using var box = new Sandbox(withCli: false);
        var cli = Path.Combine(box.Home, ".local", "share", "Programs", "ValneTia", "valnetiaclaudebin.dat");
        File.WriteAllText(cli, """
            #!/bin/sh
            cat > /dev/null
            echo 'plain text line'
            echo '{"type":"system","subtype":"init","session_id":"s-1","mcp_servers":[]}'
            echo '{"type":"assistant","message":{"content":[{"type":"text","text":"Comparing."},{"type":"tool_use","name":"mcp__figma_build__figma_compare","input":{"a":"render.png"}}]}}'
            echo '{"type":"user","message":{"content":[{"type":"tool_result","content":[{"type":"text","text":"diff written"}]}]}}'
            echo '{"type":"result","result":"Done: 96.4% match","total_cost_usd":0.25,"usage":{"input_tokens":1200,"output_tokens":340},"session_id":"s-1"}'
            """);
        // WriteAllText leaves the file without execute permission, so the script is made
        // executable before the program runs it.
        File.SetUnixFileMode(cli, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var run = box.Run("--figma-build", "--file", FileUrl, "--node", "7:8");
        var done = run.Json;
        Assert.Equal("s-1", Str(done, "session_id"));
        // The done line's fields come from the result event: 96.4 is read out of the text "Done:
        // 96.4% match", and cost and tokens from total_cost_usd and usage.
        Assert.Equal(96.4, done.GetProperty("match_percent").GetDouble());
        Assert.Equal(0.25, done.GetProperty("cost_usd").GetDouble());
        Assert.Equal(1200, done.GetProperty("input_tokens").GetInt32());
        Assert.Equal(340, done.GetProperty("output_tokens").GetInt32());
        // Each event kind reaches stderr under its own tag, and the non-JSON line under the [cli]
        // prefix from ClaudeCliLauncher.Parse.
        Assert.Contains("[assistant] Comparing.", run.Stderr);
        Assert.Contains("""[tool] mcp__figma_build__figma_compare: {"a":"render.png"}""", run.Stderr);
        Assert.Contains("[tool-result] diff written", run.Stderr);
        Assert.Contains("[cli] plain text line", run.Stderr);
    }

    [Fact]
    public void Presets_and_history_list_what_the_desktop_saved()
    {
        using var box = new Sandbox();
        Directory.CreateDirectory(box.AppDataDir);
        // The commands echo entries from these AppDataDir files with their stored property names.
        File.WriteAllText(Path.Combine(box.AppDataDir, "figma-presets.json"), """[{"Name":"Landing","FileUrl":"f","NodeId":"1:2"}]""");
        File.WriteAllText(Path.Combine(box.AppDataDir, "figma-history.json"), """[{"NodeId":"3:4","MatchPercent":97.5}]""");

        var presets = box.Run("--figma-presets");
        Assert.Equal(0, presets.ExitCode);
        Assert.Equal("Landing", Str(presets.Json.GetProperty("presets")[0], "Name"));

        var history = box.Run("--figma-history");
        Assert.Equal(0, history.ExitCode);
        Assert.Equal(97.5, history.Json.GetProperty("history")[0].GetProperty("MatchPercent").GetDouble());
    }

    [Fact]
    public void Bad_arguments_and_a_missing_cli_exit_with_2()
    {
        using var box = new Sandbox();
        var notArray = Path.Combine(box.Home, "object.json");
        File.WriteAllText(notArray, "{}");

        // Each of these must exit 2 with an error field: no arguments, build without node, tokens
        // without file, refine without --out, a batch file that is missing or not a JSON array,
        // and an unknown flag.
        string[][] bad =
        [
            [],
            ["--figma-build", "--file", FileUrl],
            ["--figma-tokens", "--node", "1:2"],
            ["--figma-refine", "--session", "s", "--text", "t"],
            ["--figma-build", "--batch", Path.Combine(box.Home, "missing.json")],
            ["--figma-build", "--batch", notArray],
            ["--figma-nonsense"],
        ];
        foreach (var args in bad)
        {
            var run = box.Run(args);
            Assert.Equal(2, run.ExitCode);
            Assert.True(run.Json.TryGetProperty("error", out _));
        }

        using var noCli = new Sandbox(withCli: false);
        // Listing presets also exits 2 with the not-found message when the sandbox has no CLI
        // copied.
        var missing = noCli.Run("--figma-presets");
        Assert.Equal(2, missing.ExitCode);
        Assert.Contains("ValneTia not found", Str(missing.Json, "error"));
    }
}
