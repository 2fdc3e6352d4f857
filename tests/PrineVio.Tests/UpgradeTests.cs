/*
 * Runs --upgrade against the update-server script in Sandbox.Stubs and checks what the updater
 * leaves behind. UpgradeBox points TMPDIR at a folder with a non-ASCII name, puts the stubs folder
 * first on PATH and sets the update URL. One test serves a small zip and expects a log entry, an
 * extracted copy and a swap batch file; the other uses a closed port and expects exit 1.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;

namespace PrineVio.Tests;

/// <summary>
/// `--upgrade` against the stand-in release server, with the stand-in cmd.exe on PATH.
/// </summary>
public class UpgradeTests
{
    // The temp folder has a non-ASCII name, as under a user name with accents.
    private const string TempFolder = "tmp-Zoë";

    private static Sandbox UpgradeBox(string updateUrl)
    {
        var box = new Sandbox();
        Directory.CreateDirectory(Path.Combine(box.Home, TempFolder));
        box.Environment["TMPDIR"] = Path.Combine(box.Home, TempFolder);
        // The colon is the Unix PATH separator, and putting Stubs first makes its cmd the one
        // found.
        box.Environment["PATH"] = Sandbox.Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        box.Environment["PRINEVIO_UPDATE_URL"] = updateUrl;
        return box;
    }

    [Fact]
    public void Upgrade_downloads_verifies_and_hands_the_swap_to_cmd()
    {
        var zip = Path.Combine(Directory.CreateTempSubdirectory("prinevio-zip-").FullName, "release.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("PrineVio.txt").Open()))
                writer.Write("next release");

        using var server = Process.Start(new ProcessStartInfo(Path.Combine(Sandbox.Stubs, "update-server"), ["0", zip, "9.8.7"])
        {
            RedirectStandardOutput = true,
        })!;
        try
        {
            // The server's first stdout line is read as the update URL.
            using var box = UpgradeBox(server.StandardOutput.ReadLine()!);
            var run = box.Run("--upgrade");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("manifest=9.8.7@", File.ReadAllText(Path.Combine(box.AppDataDir, "app.log")));
            var stage = Assert.Single(Directory.GetDirectories(Path.Combine(box.Home, TempFolder), "PrineVio-update-*"));
            var extracted = Path.Combine(stage, "extracted");
            Assert.Equal("next release", File.ReadAllText(Path.Combine(extracted, "PrineVio.txt")));
            var script = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(box.Home, TempFolder), "PrineVio-swap-*.bat")));
            // BaseDirectory ends in a separator, which is trimmed before the script's own trailing
            // backslash is added.
            Assert.Contains($"xcopy /e /y /q \"{extracted}\\*\" \"{AppContext.BaseDirectory.TrimEnd('/')}\\\"", script);
        }
        finally
        {
            // The server is stopped and the zip folder removed whether or not the asserts passed.
            server.Kill();
            Directory.Delete(Path.GetDirectoryName(zip)!, recursive: true);
        }
    }

    [Fact]
    public void Upgrade_without_a_server_exits_1()
    {
        // Binding to port 0 gets a free port from the OS. Stopping the listener leaves nothing
        // listening there, so the update request fails.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        using var box = UpgradeBox($"http://127.0.0.1:{port}");
        var run = box.Run("--upgrade");
        Assert.Equal(1, run.ExitCode);
        Assert.Contains("[update] no manifest", run.Stderr);
    }
}
