/*
 * Starts the installer by parsing the command line. A silent request without a preview switch runs
 * the install or uninstall with no window and ends the process with its exit code; any other run
 * opens MainWindow.
 */
using Microsoft.UI.Xaml;
using PelmeRio.Core;

namespace PelmeRio;

public partial class App : Application
{
    private MainWindow? _window;

    public App() => InitializeComponent();

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        // The first entry is the program itself, so it is dropped before parsing.
        var arguments = Environment.GetCommandLineArgs()[1..];
        var options = InstallerOptions.Parse(arguments, Environment.CommandLine);
        var runningDialogPreview = arguments.Contains("--preview-running-dialog", StringComparer.OrdinalIgnoreCase);
        // The running-dialog preview implies the general preview, and either one keeps the window
        // even beside /S.
        var preview = runningDialogPreview || arguments.Contains("--preview", StringComparer.OrdinalIgnoreCase);

        if (options.SilentRequested && !preview)
        {
            // Exit ends the process here, so the return after it is not reached.
            Environment.Exit(await RunSilentAsync(options));
            return;
        }

        _window = new MainWindow(options, preview, runningDialogPreview);
        _window.Activate();
    }

    private static async Task<int> RunSilentAsync(InstallerOptions options)
    {
        try
        {
            // An existing install, found through InstalledDirectory, makes a silent install run as
            // an update.
            var result = options.Mode == InstallerMode.SilentUninstall
                ? await InstallerRunner.UninstallAsync(options.DeleteLocalData)
                : await InstallerRunner.InstallAsync(options, null, InstallerRunner.InstalledDirectory() is not null);
            // Success maps to 0; otherwise the result's own exit code is passed on.
            return result.Success ? 0 : result.ExitCode;
        }
        catch (Exception)
        {
            // The runner's own code for a setup that could not finish.
            return 2;
        }
    }
}
