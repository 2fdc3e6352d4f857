using PrineVio.Services;
#if WINDOWS
using PrineVio.ViewModels;
using PrineVio.Views;
#endif

namespace PrineVio;

internal static class Program
{
    /// <summary>
    /// `--upgrade` runs the self-updater and a `--figma-*` flag the command-line modes; the
    /// returned int is the exit code. Without either, the Windows build opens the desktop window.
    /// </summary>
    [STAThread]
    public static int Main()
    {
        // args[0] is the program's own path; AppCli skips it.
        var args = Environment.GetCommandLineArgs();
        if (args.Skip(1).Contains("--upgrade", StringComparer.OrdinalIgnoreCase))
            return UpdateService.RunUpgradeAsync().GetAwaiter().GetResult();
#if WINDOWS
        if (!args.Skip(1).Any(a => a.StartsWith("--figma-", StringComparison.OrdinalIgnoreCase)))
            return RunWindow();
#endif
        return AppCli.RunAsync(args).GetAwaiter().GetResult();
    }

#if WINDOWS
    private static int RunWindow()
    {
        var probe = new ClaudeBinaryLocator().Find();
        if (probe.ClaudePath == null)
        {
            System.Windows.MessageBox.Show(probe.Diagnostic, "PrineVio");
            return 2;
        }
        var bridge = new ConfigBridge().Load();
        var vm = new FigmaBuilderViewModel(probe.ClaudePath, bridge.ClaudeDataDir, bridge.ProxyUrl, probe.NodePath);
        var window = new MainWindow { DataContext = vm };
        window.Loaded += async (_, _) => await vm.InitializeAsync();
        window.Closed += (_, _) => vm.DetachLogListener();
        return new System.Windows.Application().Run(window);
    }
#endif
}
