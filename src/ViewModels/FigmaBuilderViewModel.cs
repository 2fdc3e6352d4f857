/*
 * Drives a WPF screen that installs and checks a Figma plugin through FigmaRunner, then runs
 * builds, token extraction and refinements as async streams of BuildEvent. ConsumeStreamAsync
 * turns each event into log and status updates, and a "done" event's JSON fills the result fields
 * and appends a history entry. The build, token and refine commands share the IsBusy guard and the
 * single _buildCts, which CancelBuild cancels. Form fields write through to FigmaConfig from their
 * change hooks, and presets and history are mirrored into observable collections. Runner log lines
 * arrive on a static FigmaLog event and stay subscribed until DetachLogListener is called.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using PrineVio.Auth;
using PrineVio.Config;
using PrineVio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace PrineVio.ViewModels;

internal sealed partial class FigmaBuilderViewModel : ObservableObject
{
    private readonly FigmaRunner _runner;
    private readonly FigmaConfig _config;
    private readonly FigmaPresets _presets;
    private readonly FigmaHistory _history;
    /// <summary>
    /// Shared by BuildAsync, ExtractTokensAsync and RefineAsync; it is null whenever none of them
    /// is running, so CancelBuild does nothing between runs.
    /// </summary>
    private CancellationTokenSource? _buildCts;

    [ObservableProperty] private string _pluginStatusText = "Checking...";
    [ObservableProperty] private bool _isPluginInstalled;
    [ObservableProperty] private string _connectionStatusText = "Unknown";
    [ObservableProperty] private bool _isAuthorized;

    [ObservableProperty] private string _fileUrl = "";
    [ObservableProperty] private string _nodeId = "";
    [ObservableProperty] private string _framework = "html-css";
    [ObservableProperty] private int _matchTarget = 95;
    [ObservableProperty] private string _outputDirectory = "";
    [ObservableProperty] private string _hints = "";
    [ObservableProperty] private bool _alsoBuildReact;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusText = "Idle";

    /// <summary>
    /// Result state for whichever result is shown, filled either by PopulateResult after a "done"
    /// event or by selecting a history entry.
    /// </summary>
    [ObservableProperty] private string? _lastOutputDir;
    [ObservableProperty] private string? _lastIndexHtml;
    [ObservableProperty] private string? _lastSessionId;
    [ObservableProperty] private string? _lastMatchText;
    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private string? _previewUrl;
    [ObservableProperty] private string? _sourceEmbedUrl;
    [ObservableProperty] private string _refinementText = "";
    [ObservableProperty] private bool _canRefine;

    [ObservableProperty] private string _newPresetName = "";
    [ObservableProperty] private FigmaPreset? _selectedPreset;
    [ObservableProperty] private FigmaHistoryEntry? _selectedHistoryEntry;

    public ObservableCollection<FigmaPreset> Presets { get; } = new();
    public ObservableCollection<FigmaHistoryEntry> History { get; } = new();
    public ObservableCollection<string> Log { get; } = new();
    public ObservableCollection<ResultFile> ResultFiles { get; } = new();

    /// <summary>
    /// The backing fields are assigned directly rather than through the generated properties, so no
    /// PropertyChanged is raised and none of the OnXChanged hooks run; the values loaded from
    /// config are not written back to it or re-validated during construction.
    /// </summary>
    public FigmaBuilderViewModel(string claudeBinaryPath, string claudeConfigDir, string serverProxyUrl, string? nodeBinaryPath = null)
    {
        FigmaLog.Scope("vm", "FigmaBuilderViewModel ctor");
        _runner = new FigmaRunner(claudeBinaryPath, claudeConfigDir, serverProxyUrl, nodeBinaryPath);
        _config = new FigmaConfig();
        _presets = new FigmaPresets();
        _history = new FigmaHistory();

        _framework = _config.DefaultFramework;
        _matchTarget = _config.DefaultMatchTarget;
        _outputDirectory = _config.OutputDirectory;
        _fileUrl = _config.LastFileUrl ?? "";
        _nodeId = _config.LastNodeId ?? "";

        RefreshPresetsCollection();
        RefreshHistoryCollection();
        // Called explicitly because the OnFileUrlChanged and OnNodeIdChanged hooks were bypassed
        // above, so the preview URL for the restored file and node would otherwise stay null.
        UpdateSourceEmbedUrl();

        // Bridge runner log lines to the on-screen Log ObservableCollection.
        FigmaLog.LineAdded += OnFigmaLogLine;
    }

    /// <summary>
    /// May be raised from any thread the runner logs on, so it cannot touch the bound collection
    /// directly.
    /// </summary>
    private void OnFigmaLogLine(string line)
    {
        // Hop to the UI thread: Log is an ObservableCollection bound to a list.
        // Dispatcher may be null (no WPF app) — then just drop the line.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // CheckAccess true means we are already on the UI thread and can add at once; otherwise
        // the add is queued. With no dispatcher both branches short-circuit and the line is lost.
        if (dispatcher?.CheckAccess() == true) Log.Add(line);
        else dispatcher?.BeginInvoke(() => Log.Add(line));
    }

    // Removes the listener.
    internal void DetachLogListener() => FigmaLog.LineAdded -= OnFigmaLogLine;

    /// <summary>
    /// Paired radio-button binding: setting false is ignored so unchecking one button never clears
    /// Framework, and OnFrameworkChanged raises change notifications for both flags.
    /// </summary>
    public bool IsHtmlCss
    {
        get => Framework == "html-css";
        set { if (value) Framework = "html-css"; }
    }

    public bool IsReact
    {
        get => Framework == "react";
        set { if (value) Framework = "react"; }
    }

    /// <summary>
    /// Goes through FigmaLog rather than Log directly, so this view model's own messages reach the
    /// screen by the same LineAdded path as runner output.
    /// </summary>
    private void AppendLog(string line)
        => FigmaLog.Info(line);

    /// <summary>
    /// Meant to run once after construction; if install fails it returns before any status query,
    /// leaving IsPluginInstalled at its default false, which blocks Build and token extraction.
    /// </summary>
    public async Task InitializeAsync()
    {
        FigmaLog.Scope("vm", "InitializeAsync — ensuring plugin is installed");
        StatusText = "Installing Figma plugin if needed...";
        var ok = await _runner.InstallAsync(AppendLog);
        if (!ok)
        {
            StatusText = "Plugin install failed — see log.";
            PluginStatusText = "Install failed";
            return;
        }

        await RefreshStatusAsync();
    }

    [RelayCommand]
    private async Task ReinstallAsync()
    {
        // Plain flag check; every command runs on the UI thread, so two clicks cannot both pass
        // it.
        if (IsBusy) return;
        FigmaLog.Scope("vm", "Reinstall clicked");
        IsBusy = true;
        try
        {
            StatusText = "Re-installing plugin...";
            // The install result is ignored here; the status refresh that follows reports what is
            // actually installed.
            await _runner.InstallAsync(AppendLog);
            await RefreshStatusAsync();
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task UninstallAsync()
    {
        if (IsBusy) return;
        FigmaLog.Scope("vm", "Uninstall clicked");
        IsBusy = true;
        try
        {
            StatusText = "Uninstalling plugin...";
            await _runner.UninstallAsync(AppendLog);
            await RefreshStatusAsync();
        }
        finally { IsBusy = false; }
    }

    private async Task RefreshStatusAsync()
    {
        var snap = await _runner.StatusAsync();
        IsPluginInstalled = snap.PluginInstalled;
        // Example: installed at version 1.2 shows "Plugin installed — v1.2"; not installed but
        // MarketplaceReady shows the marketplace message; otherwise "Not installed".
        PluginStatusText = snap.PluginInstalled
            ? $"Plugin installed — v{snap.Version}"
            : snap.MarketplaceReady
                ? "Marketplace ready, plugin not installed"
                : "Not installed";
        StatusText = snap.PluginInstalled
            ? "Plugin ready. Click Test connection if this is your first build."
            : "Click Re-install to install the Figma plugin.";
    }

    [RelayCommand]
    private async Task ProbeAsync()
    {
        if (IsBusy) return;
        FigmaLog.Scope("vm", "Test connection clicked");
        IsBusy = true;
        try
        {
            StatusText = "Probing Figma MCP (opens browser if authorization is needed)...";
            var res = await _runner.ProbeConnectionAsync(AppendLog);
            IsAuthorized = res.Connected;
            // An OAuth URL with no connection means the browser flow was started but not finished;
            // with neither, the runner's error text is shown, or "Unknown" if it has none.
            ConnectionStatusText = res.Connected
                ? "Connected"
                : res.OAuthUrl is not null
                    ? "Authorization pending — complete the browser flow"
                    : res.Error ?? "Unknown";
            StatusText = res.Connected ? "Figma connection verified." : "Figma not yet authorized. Complete OAuth, then try again.";
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void PickOutputDir()
    {
        var dlg = new OpenFolderDialog
        {
            Title = "Choose build output directory",
            InitialDirectory = Directory.Exists(OutputDirectory) ? OutputDirectory : null,
        };
        if (dlg.ShowDialog() == true) OutputDirectory = dlg.FolderName;
    }

    [RelayCommand]
    private void OpenOutputDir()
    {
        // Prefers the last build's folder and falls back to the configured output folder; the
        // folder is created first so the shell has something to open.
        var dir = LastOutputDir ?? OutputDirectory;
        try
        {
            Directory.CreateDirectory(dir);
            // UseShellExecute hands the path to the OS, which opens folders and files with their
            // default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch (Exception ex) { AppendLog("[open-dir] " + ex.Message); }
    }

    [RelayCommand]
    private void OpenResultInBrowser()
    {
        // Does nothing when there is no index file or it has since been deleted.
        if (string.IsNullOrEmpty(LastIndexHtml) || !File.Exists(LastIndexHtml)) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(LastIndexHtml) { UseShellExecute = true });
        }
        catch (Exception ex) { AppendLog("[open-html] " + ex.Message); }
    }

    [RelayCommand]
    private void OpenFile(ResultFile? file)
    {
        // Null arrives when the command is invoked without a bound item.
        if (file is null || !File.Exists(file.Path)) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file.Path) { UseShellExecute = true });
        }
        catch (Exception ex) { AppendLog("[open-file] " + ex.Message); }
    }

    [RelayCommand]
    private void CopyToProject()
    {
        if (string.IsNullOrEmpty(LastOutputDir) || !Directory.Exists(LastOutputDir))
        {
            StatusText = "No build output to copy.";
            return;
        }

        var dlg = new OpenFolderDialog
        {
            Title = "Choose destination folder in your project",
        };
        // Cancelling the dialog leaves state and status unchanged.
        if (dlg.ShowDialog() != true) return;

        var dest = dlg.FolderName;
        try
        {
            CopyDirectory(LastOutputDir, dest);
            AppendLog("[copy-to-project] copied to " + dest);
            StatusText = "Copied build output to " + dest;
            try
            {
                // Opening the destination is best effort; the copy already succeeded, so a failure
                // here is ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dest) { UseShellExecute = true });
            }
            catch { }
        }
        catch (Exception ex) { AppendLog("[copy-to-project] " + ex.Message); StatusText = "Copy failed."; }
    }

    /// <summary>
    /// Copies every file under src recursively, recreating subfolders and overwriting existing
    /// files. Example: ".claude\settings.json" is skipped because the relative path starts with
    /// ".claude" and a separator, but "sub\.claude\x" is copied because only a .claude folder
    /// directly under src matches.
    /// </summary>
    private static void CopyDirectory(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(src, file);
            if (rel.StartsWith(".claude" + Path.DirectorySeparatorChar, StringComparison.Ordinal)) continue;
            // Suffix match, so any file name ending in figma-mcp-config.json is skipped at any
            // depth, in any letter case.
            if (rel.EndsWith("figma-mcp-config.json", StringComparison.OrdinalIgnoreCase)) continue;
            var target = Path.Combine(dst, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    [RelayCommand]
    private async Task BuildAsync()
    {
        if (IsBusy) return;

        FigmaLog.Scope("vm", $"Build clicked  framework={Framework}  " +
            $"alsoReact={AlsoBuildReact}  target={MatchTarget}  hintsLen={Hints?.Length ?? 0}  " +
            $"file={FileUrl}  node={NodeId}");

        // Preconditions come after the log scope so aborted clicks are still recorded.
        if (!IsPluginInstalled)
        {
            StatusText = "Plugin not installed — click Re-install first.";
            FigmaLog.Warn("Build aborted: plugin not installed");
            return;
        }
        if (string.IsNullOrWhiteSpace(FileUrl) || string.IsNullOrWhiteSpace(NodeId))
        {
            StatusText = "Figma file URL and node id are required.";
            FigmaLog.Warn("Build aborted: missing file+node");
            return;
        }

        // Earlier result state is cleared before the run so that, if no "done" event arrives,
        // nothing from the previous build is shown or refinable.
        HasResult = false;
        ResultFiles.Clear();
        LastIndexHtml = null;
        LastMatchText = null;
        LastSessionId = null;
        LastOutputDir = null;
        CanRefine = false;
        PreviewUrl = null;

        _buildCts = new CancellationTokenSource();
        IsBusy = true;
        try
        {
            StatusText = "Build running...";
            var req = new BuildRequest(
                FileUrl: FileUrl,
                NodeId: NodeId,
                Framework: Framework,
                OutputDirectory: OutputDirectory,
                MatchTarget: MatchTarget,
                Hints: Hints);

            // Example: Framework "html-css" with AlsoBuildReact gives ["html-css","react"] and the
            // multi-build stream; Framework "react" gives just ["react"], since a second React
            // build would duplicate it.
            var frameworks = AlsoBuildReact && Framework != "react"
                ? new[] { Framework, "react" }
                : new[] { Framework };

            if (frameworks.Length == 1)
                await ConsumeStreamAsync(_runner.BuildAsync(req, _buildCts.Token));
            else
                await ConsumeStreamAsync(_runner.BuildMultiAsync(req, frameworks, _buildCts.Token));

            // HasResult is set only inside PopulateResult, so it reflects whether a "done" event
            // listed files on disk.
            StatusText = HasResult ? "Build complete." : "Build finished with no output files.";
        }
        catch (Exception ex)
        {
            AppendLog("[build] ERROR: " + ex.Message);
            StatusText = "Build failed.";
        }
        finally
        {
            IsBusy = false;
            // Disposed and nulled so a later CancelBuild finds nothing to cancel.
            _buildCts?.Dispose();
            _buildCts = null;
        }
    }

    /// <summary>
    /// Unlike BuildAsync it clears only ResultFiles and HasResult, so LastOutputDir, session and
    /// preview from an earlier build stay in place unless a "done" event replaces them.
    /// </summary>
    [RelayCommand]
    private async Task ExtractTokensAsync()
    {
        if (IsBusy) return;

        FigmaLog.Scope("vm", "Extract tokens clicked  file=" + FileUrl + "  node=" + NodeId);

        if (!IsPluginInstalled)
        {
            StatusText = "Plugin not installed.";
            FigmaLog.Warn("Tokens aborted: plugin not installed");
            return;
        }
        if (string.IsNullOrWhiteSpace(FileUrl) || string.IsNullOrWhiteSpace(NodeId))
        {
            StatusText = "Figma file URL and node id are required.";
            FigmaLog.Warn("Tokens aborted: missing file+node");
            return;
        }

        _buildCts = new CancellationTokenSource();
        IsBusy = true;
        try
        {
            StatusText = "Extracting design tokens...";
            ResultFiles.Clear();
            HasResult = false;
            await ConsumeStreamAsync(_runner.ExtractTokensAsync(FileUrl, NodeId, OutputDirectory, _buildCts.Token));
            StatusText = "Tokens extracted.";
        }
        catch (Exception ex)
        {
            AppendLog("[tokens] ERROR: " + ex.Message);
            StatusText = "Token extraction failed.";
        }
        finally
        {
            IsBusy = false;
            _buildCts?.Dispose();
            _buildCts = null;
        }
    }

    [RelayCommand]
    private async Task RefineAsync()
    {
        // Works from LastSessionId and LastOutputDir, which can come either from the last build or
        // from a selected history entry.
        if (IsBusy) return;

        FigmaLog.Scope("vm", $"Refine clicked  sessionId={LastSessionId}  outputDir={LastOutputDir}  textLen={RefinementText?.Length ?? 0}");

        if (string.IsNullOrWhiteSpace(LastSessionId) || string.IsNullOrWhiteSpace(LastOutputDir))
        {
            StatusText = "Refine requires a completed build.";
            FigmaLog.Warn("Refine aborted: no session or outDir");
            return;
        }
        var refinement = RefinementText?.Trim() ?? "";
        // Whitespace-only text aborts with a log warning but leaves StatusText unchanged.
        if (refinement.Length == 0) { FigmaLog.Warn("Refine aborted: empty text"); return; }

        _buildCts = new CancellationTokenSource();
        IsBusy = true;
        try
        {
            AppendLog("[refine] you: " + refinement);
            StatusText = "Applying refinement...";
            // Cleared before the run so the input box is ready for the next message; the text was
            // already copied into refinement.
            RefinementText = "";
            // LastSessionId is read once here; a "system" event during the stream may replace it
            // for the next refinement.
            await ConsumeStreamAsync(_runner.RefineAsync(LastSessionId, refinement, LastOutputDir, MatchTarget, _buildCts.Token));
            StatusText = "Refinement applied.";
        }
        catch (Exception ex)
        {
            AppendLog("[refine] ERROR: " + ex.Message);
            StatusText = "Refine failed.";
        }
        finally
        {
            IsBusy = false;
            _buildCts?.Dispose();
            _buildCts = null;
        }
    }

    [RelayCommand]
    private void CancelBuild()
    {
        // Only signals the token; IsBusy and _buildCts are reset by the finally block of the
        // command that is running.
        _buildCts?.Cancel();
        StatusText = "Cancelling...";
    }

    /// <summary>
    /// Resumes on the captured UI context after each await, so property and collection updates here
    /// happen on the UI thread. Event types not listed below are ignored.
    /// </summary>
    private async Task ConsumeStreamAsync(IAsyncEnumerable<BuildEvent> stream)
    {
        await foreach (var ev in stream)
        {
            switch (ev.Type)
            {
                case "status":
                    StatusText = ev.Text;
                    AppendLog("[status] " + ev.Text);
                    break;
                case "tool":
                    AppendLog("[tool] " + ev.Text);
                    // The latest tool call doubles as the status line, so progress is visible
                    // without reading the log.
                    StatusText = ev.Text;
                    break;
                case "tool-result":
                    AppendLog("[tool-result] " + ev.Text);
                    break;
                case "assistant":
                    AppendLog("[assistant] " + ev.Text);
                    break;
                case "result":
                    AppendLog("[result] " + ev.Text);
                    break;
                case "system":
                    AppendLog("[system] " + ev.Text);
                    // Keeps the newest non-empty session id so refinements continue the same
                    // session.
                    if (!string.IsNullOrEmpty(ev.SessionId)) LastSessionId = ev.SessionId;
                    break;
                case "done":
                    AppendLog("[done] " + ev.Text);
                    // For a "done" event, Text carries the JSON result object, not display text.
                    PopulateResult(ev.Text);
                    break;
            }
        }
    }

    private void PopulateResult(string doneJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(doneJson);
            var root = doc.RootElement;

            LastOutputDir = StrOrNull(root, "output_dir");
            LastIndexHtml = StrOrNull(root, "index_html");
            var sessionRaw = StrOrNull(root, "session_id");
            // A missing session_id keeps the one captured from an earlier "system" event.
            if (!string.IsNullOrEmpty(sessionRaw)) LastSessionId = sessionRaw;

            double? match = null;
            if (root.TryGetProperty("match_percent", out var mp) && mp.ValueKind == JsonValueKind.Number)
                match = mp.GetDouble();
            LastMatchText = match.HasValue ? $"Match: {match.Value:F1}%" : "Match: n/a";

            PreviewUrl = !string.IsNullOrEmpty(LastIndexHtml) && File.Exists(LastIndexHtml)
                ? new Uri(LastIndexHtml).AbsoluteUri
                : null;

            // Refining needs both a session and an output folder that still exists on disk.
            CanRefine = !string.IsNullOrEmpty(LastSessionId) && !string.IsNullOrEmpty(LastOutputDir) && Directory.Exists(LastOutputDir);

            // Refresh the per-file list from disk so every output file is openable,
            // not just index.html.
            RefreshResultFilesFromDisk();
            // Decided from the files found on disk, not from the JSON.
            HasResult = ResultFiles.Count > 0;

            // Multi-framework builds report which framework produced this result; otherwise the
            // selected framework is recorded.
            var framework = StrOrNull(root, "framework") ?? Framework;
            _history.Append(new FigmaHistoryEntry
            {
                FileUrl = FileUrl,
                NodeId = NodeId,
                Framework = framework,
                OutputDir = LastOutputDir ?? "",
                IndexHtml = LastIndexHtml,
                RenderPng = StrOrNull(root, "render_png"),
                SourcePng = StrOrNull(root, "source_png"),
                DiffPng = StrOrNull(root, "diff_png"),
                MatchPercent = match,
                CostUsd = root.TryGetProperty("cost_usd", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetDouble() : 0,
                InputTokens = root.TryGetProperty("input_tokens", out var i) && i.ValueKind == JsonValueKind.Number ? i.GetInt32() : 0,
                OutputTokens = root.TryGetProperty("output_tokens", out var o) && o.ValueKind == JsonValueKind.Number ? o.GetInt32() : 0,
                SessionId = LastSessionId,
            });
            RefreshHistoryCollection();
        }
        catch (Exception ex)
        {
            AppendLog("[done-parse] " + ex.Message);
        }
    }

    /// <summary>
    /// Returns null for a missing property and for any non-string value, a JSON null included.
    /// </summary>
    private static string? StrOrNull(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var v)) return null;
        return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    /// <summary>
    /// Lists every output file sorted by full path, showing it relative to the output folder.
    /// Contains with separators on both sides excludes a .claude folder at any depth, not just the
    /// top level.
    /// </summary>
    private void RefreshResultFilesFromDisk()
    {
        ResultFiles.Clear();
        if (string.IsNullOrEmpty(LastOutputDir) || !Directory.Exists(LastOutputDir)) return;
        foreach (var path in Directory.EnumerateFiles(LastOutputDir, "*", SearchOption.AllDirectories)
                     .Where(p => !p.Contains(Path.DirectorySeparatorChar + ".claude" + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                     .Where(p => !p.EndsWith("figma-mcp-config.json", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(p => p))
        {
            var rel = Path.GetRelativePath(LastOutputDir, path);
            ResultFiles.Add(new ResultFile(rel, path));
        }
    }

    [RelayCommand]
    private void SavePreset()
    {
        // Null or whitespace names stop here with a prompt instead of saving.
        var name = (NewPresetName ?? "").Trim();
        if (name.Length == 0) { StatusText = "Enter a preset name."; return; }
        _presets.Save(new FigmaPreset
        {
            Name = name,
            FileUrl = FileUrl,
            NodeId = NodeId,
            Framework = Framework,
            MatchTarget = MatchTarget,
            AlsoBuildReact = AlsoBuildReact,
            Hints = Hints,
        });
        RefreshPresetsCollection();
        StatusText = "Preset \"" + name + "\" saved.";
    }

    [RelayCommand]
    private void DeletePreset()
    {
        // A selected preset takes priority over the typed name; with neither, nothing is deleted
        // and no status appears.
        var name = SelectedPreset?.Name ?? (NewPresetName ?? "").Trim();
        if (string.IsNullOrEmpty(name)) return;
        _presets.Delete(name);
        RefreshPresetsCollection();
        StatusText = "Preset \"" + name + "\" deleted.";
    }

    private void RefreshPresetsCollection()
    {
        Presets.Clear();
        foreach (var p in _presets.Items) Presets.Add(p);
    }

    [RelayCommand]
    private void ClearHistory()
    {
        _history.Clear();
        RefreshHistoryCollection();
    }

    private void RefreshHistoryCollection()
    {
        History.Clear();
        foreach (var h in _history.Items) History.Add(h);
    }

    /// <summary>
    /// Each edit is written to config and also rebuilds the preview URL.
    /// </summary>
    partial void OnFileUrlChanged(string value)
    {
        _config.LastFileUrl = value;
        UpdateSourceEmbedUrl();
    }

    partial void OnNodeIdChanged(string value)
    {
        _config.LastNodeId = value;
        UpdateSourceEmbedUrl();
    }

    partial void OnFrameworkChanged(string value)
    {
        _config.DefaultFramework = value;
        // The radio-button flags are computed from Framework, so they must be re-announced here.
        OnPropertyChanged(nameof(IsHtmlCss));
        OnPropertyChanged(nameof(IsReact));
    }

    partial void OnMatchTargetChanged(int value) => _config.DefaultMatchTarget = value;

    partial void OnOutputDirectoryChanged(string value)
    {
        // Blank values are not stored, so config keeps the previous folder.
        if (!string.IsNullOrWhiteSpace(value)) _config.OutputDirectory = value;
    }

    /// <summary>
    /// Each assignment goes through its property, so the change hooks above fire and update config
    /// and the preview URL. NewPresetName is set so Save overwrites and Delete targets this preset
    /// by name.
    /// </summary>
    partial void OnSelectedPresetChanged(FigmaPreset? value)
    {
        if (value is null) return;
        FileUrl = value.FileUrl;
        NodeId = value.NodeId;
        Framework = value.Framework;
        MatchTarget = value.MatchTarget;
        AlsoBuildReact = value.AlsoBuildReact;
        Hints = value.Hints;
        NewPresetName = value.Name;
    }

    /// <summary>
    /// Restores only the result view; the form fields (file, node, framework) are not changed, so a
    /// new build still uses the current inputs.
    /// </summary>
    partial void OnSelectedHistoryEntryChanged(FigmaHistoryEntry? value)
    {
        if (value is null) return;
        LastOutputDir = value.OutputDir;
        LastIndexHtml = value.IndexHtml;
        LastSessionId = value.SessionId;
        CanRefine = !string.IsNullOrEmpty(LastSessionId) && !string.IsNullOrEmpty(LastOutputDir) && Directory.Exists(LastOutputDir);
        // Example: a stored 87.25 shows "Match: 87.3%"; a null value shows "Match: n/a".
        LastMatchText = value.MatchPercent.HasValue ? $"Match: {value.MatchPercent:F1}%" : "Match: n/a";
        PreviewUrl = !string.IsNullOrEmpty(LastIndexHtml) && File.Exists(LastIndexHtml)
            ? new Uri(LastIndexHtml).AbsoluteUri
            : null;
        RefreshResultFilesFromDisk();
        HasResult = ResultFiles.Count > 0;
    }

    /// <summary>
    /// Puts the node id into the file URL unless one is already present, then passes the whole URL
    /// escaped as the embed page's url parameter. Example: NodeId "1:2" becomes "node-id=1%3A2",
    /// appended with "?" to a URL without a query or "&amp;" to one with a query.
    /// </summary>
    private void UpdateSourceEmbedUrl()
    {
        if (string.IsNullOrWhiteSpace(FileUrl))
        {
            SourceEmbedUrl = null;
            return;
        }

        var baseUrl = FileUrl.Trim();
        if (!string.IsNullOrWhiteSpace(NodeId))
        {
            var nodePart = "node-id=" + Uri.EscapeDataString(NodeId);
            if (!baseUrl.Contains("node-id=", StringComparison.OrdinalIgnoreCase))
                baseUrl += baseUrl.Contains('?') ? "&" + nodePart : "?" + nodePart;
        }
        SourceEmbedUrl = "https://www.figma.com/embed?embed_host=valnetia&url=" + Uri.EscapeDataString(baseUrl);
    }
}
