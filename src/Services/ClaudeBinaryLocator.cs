using System.IO;
using Microsoft.Win32;

namespace PrineVio.Services;

/// <summary>
/// Locates ValneTia's install-dir Claude binary + a Node runtime next to it.
///
/// Probe order:
///   1. Registry uninstall key (HKLM/HKCU SOFTWARE\...\Uninstall\ValneTia,
///      InstallLocation value)
///   2. LOCALAPPDATA\Programs\ValneTia
///   3. ProgramFiles\ValneTia
///   4. ProgramFiles (x86)\ValneTia
///
/// The first existing root that holds valnetiaclaudebin.dat wins; the Node
/// runtime (valnetianoderuntime.dat) is reported only if it exists there too.
/// </summary>
public sealed class ClaudeBinaryLocator
{
    private const string ClaudeBinName = "valnetiaclaudebin.dat";
    private const string NodeBinName = "valnetianoderuntime.dat";

    public sealed record Probe(
        string? ClaudePath,
        string? NodePath,
        string? ValneTiaInstallDir,
        string Diagnostic);

    public Probe Find()
    {
        // Order of insertion is probe priority: machine-wide registry, then per-user registry,
        // then the three fixed folders.
        var candidates = new List<string>();

        TryAddRegistry(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ValneTia", candidates);
        TryAddRegistry(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ValneTia", candidates);

        candidates.Add(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "ValneTia"));
        candidates.Add(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "ValneTia"));
        candidates.Add(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "ValneTia"));

        // Missing or empty entries are skipped here, so an unset special folder or a vanished
        // install dir never aborts the probe.
        foreach (var root in candidates
                     .Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d)))
        {
            var claudePath = Path.Combine(root, ClaudeBinName);
            if (File.Exists(claudePath))
            {
                // The Node runtime is optional; its absence still counts as a found install, with
                // NodePath null.
                var nodeCandidate = Path.Combine(root, NodeBinName);
                FigmaLog.Info("[claude-locator] found ValneTia install at " + root);
                return new Probe(
                    claudePath,
                    File.Exists(nodeCandidate) ? nodeCandidate : null,
                    root,
                    $"Resolved from {root}");
            }
        }

        // Distinct keeps the diagnostic short when a registry InstallLocation repeats one of the
        // fixed folders.
        var diag = string.Join(" | ", candidates.Distinct());
        FigmaLog.Warn("[claude-locator] no ValneTia install found. Probed: " + diag);
        return new Probe(null, null, null,
            $"ValneTia not found. Install ValneTia first (probed: {diag}).");
    }

    /// <summary>
    /// Adds the InstallLocation value only when it is a non-empty string; missing keys, other value
    /// kinds and access errors add nothing.
    /// </summary>
    private static void TryAddRegistry(string keyPath, List<string> sink)
    {
        try
        {
            if (Registry.GetValue(keyPath, "InstallLocation", null) is string install &&
                !string.IsNullOrEmpty(install))
            {
                sink.Add(install);
            }
        }
        catch
        {
            // Registry probing is best-effort — keep going with the file
            // system paths.
        }
    }
}
