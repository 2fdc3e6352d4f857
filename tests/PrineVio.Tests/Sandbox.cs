using System.Diagnostics;
using System.Text.Json;

namespace PrineVio.Tests;

/// <summary>
/// A fresh home folder with the stand-in Claude CLI where ClaudeBinaryLocator looks, and the
/// built program run in it the way a user runs it.
/// </summary>
internal sealed class Sandbox : IDisposable
{
    public static readonly string Stubs = Path.Combine(FindRoot(), "stubs");
    public string Home { get; } = Directory.CreateTempSubdirectory("prinevio-").FullName;
    public string ClaudeConfigDir => Path.Combine(Home, ".config", "ValneTia", "claude");
    public string AppDataDir => Path.Combine(Home, ".config", "PrineVio");
    public Dictionary<string, string> Environment { get; } = new();

    public Sandbox(bool withCli = true)
    {
        // .NET gives an empty path for a special folder that does not exist.
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
        var programs = Directory.CreateDirectory(Path.Combine(Home, ".local", "share", "Programs", "ValneTia"));
        if (withCli)
            File.Copy(Path.Combine(Stubs, "claude"), Path.Combine(programs.FullName, "valnetiaclaudebin.dat"));
    }

    public Run Run(params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "PrineVio"))
        {
            WorkingDirectory = Home,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var key in psi.Environment.Keys.Where(k => k.StartsWith("XDG_")).ToList())
            psi.Environment.Remove(key);
        psi.Environment["HOME"] = Home;
        foreach (var (key, value) in Environment) psi.Environment[key] = value;

        using var proc = Process.Start(psi)!;
        var stderr = proc.StandardError.ReadToEndAsync();
        var stdout = proc.StandardOutput.ReadToEnd();
        Assert.True(proc.WaitForExit(60_000), "the program did not exit");
        return new Run(proc.ExitCode, stdout, stderr.Result);
    }

    /// <summary>Installs the plugin and stands in for a person who signed in to Figma.</summary>
    public void InstallAndSignIn()
    {
        Assert.Equal(0, Run("--figma-install").ExitCode);
        File.WriteAllText(Path.Combine(ClaudeConfigDir, ".credentials.json"),
            """{"mcpOAuth":{"plugin:figma:figma|1":{"accessToken":"signed-in"}}}""");
    }

    public void Dispose() => Directory.Delete(Home, recursive: true);

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "PrineVio.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }
}

internal sealed record Run(int ExitCode, string Stdout, string Stderr)
{
    /// <summary>Every stdout line is one JSON object.</summary>
    public List<JsonElement> Lines => Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries)
        .Select(l => JsonDocument.Parse(l).RootElement).ToList();

    public JsonElement Json => Assert.Single(Lines);
}
