using PrineVio.Services;

namespace PrineVio;

internal static class Program
{
    /// <summary>
    /// `--upgrade` runs the self-updater; everything else goes to the command-line modes. The
    /// returned int is the exit code.
    /// </summary>
    [STAThread]
    public static int Main()
    {
        // args[0] is the program's own path; AppCli skips it.
        var args = Environment.GetCommandLineArgs();
        if (args.Skip(1).Contains("--upgrade", StringComparer.OrdinalIgnoreCase))
            return UpdateService.RunUpgradeAsync().GetAwaiter().GetResult();
        return AppCli.RunAsync(args).GetAwaiter().GetResult();
    }
}
