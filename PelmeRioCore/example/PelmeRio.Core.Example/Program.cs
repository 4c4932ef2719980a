// Reads setup arguments as BraneroSetup.exe receives them, prints the options
// PelmeRio.Core parses from them and, for an install, the native setup
// engine's command line. Example: dotnet run -- /S /D=C:\Program Files\Branero
using PelmeRio.Core;

// The raw command line is passed so that an unquoted /D= path keeps its spaces, as the setup
// executable reads it.
var options = InstallerOptions.Parse(args, Environment.CommandLine);
Console.WriteLine($"Mode: {options.Mode}");
Console.WriteLine($"Install folder: {options.InstallDirectory ?? "(the default)"}");
Console.WriteLine($"Silent: {options.SilentRequested}, update: {options.UpdateRequested}, restart after install: {options.RestartAfterInstall}");
Console.WriteLine($"No shortcuts: {options.SkipAllShortcuts}, no desktop shortcut: {options.SkipDesktopShortcut}");
Console.WriteLine($"Delete local data: {options.DeleteLocalData}");
Console.WriteLine($"Arguments for the app: {string.Join(" ", options.RelaunchArguments)}");

// The install-argument builders refuse both uninstall modes with ArgumentException, so only
// install modes print a command line.
if (options.Mode is not (InstallerMode.InteractiveUninstall or InstallerMode.SilentUninstall))
{
    Console.WriteLine("Native setup engine command line:");
    Console.WriteLine(NsisArguments.ForInstallCommandLine(
        options, Environment.ProcessPath ?? "BraneroSetup.exe", hostWindow: null, existingInstall: false));
}
