using System.Text.RegularExpressions;

namespace PelmeRio.Core;

/// <summary>Selects how the single Branero executable behaves.</summary>
public enum InstallerMode
{
    /// <summary>Open the normal installation window.</summary>
    InteractiveInstall,

    /// <summary>Disable inputs and animate upgrade progress.</summary>
    PassiveUpdate,

    /// <summary>Install without opening a window.</summary>
    SilentInstall,

    /// <summary>Open the normal uninstall window.</summary>
    InteractiveUninstall,

    /// <summary>Uninstall without opening a window.</summary>
    SilentUninstall,
}

/// <summary>The Windows-installer command-line options recognized by Branero.</summary>
public sealed record InstallerOptions(
    InstallerMode Mode,
    bool RestartAfterInstall,
    bool SkipAllShortcuts,
    bool SkipDesktopShortcut,
    string? InstallDirectory,
    bool DeleteLocalData,
    bool SilentRequested,
    bool UpdateRequested,
    IReadOnlyList<string> RelaunchArguments)
{
    /// <summary>
    /// Parses standard and Electron-compatible installer arguments.
    /// </summary>
    public static InstallerOptions Parse(
        IReadOnlyList<string> args,
        string? rawCommandLine = null)
    {
        // Arguments from the first /ARGS token belong to the app being installed.
        var boundary = -1;
        // Only the first /ARGS splits the list. Any later /ARGS stays among the app's arguments.
        for (var i = 0; i < args.Count; i++)
        {
            if (args[i].Equals("/ARGS", StringComparison.OrdinalIgnoreCase))
            {
                boundary = i;
                break;
            }
        }

        var setupArgs = boundary < 0 ? args : args.Take(boundary).ToArray();
        var relaunchArgs = boundary < 0 ? [] : args.Skip(boundary + 1).ToArray();

        var uninstall = Has(setupArgs, "--uninstall");
        var silent = Has(setupArgs, "/S") || Has(setupArgs, "--silent");
        var update = Has(setupArgs, "/UPDATE") || Has(setupArgs, "/P");

        // Uninstall outranks everything else, and update outranks silent for installs. So "/S
        // /UPDATE" is PassiveUpdate, and "--uninstall /S /UPDATE" is SilentUninstall.
        var mode = uninstall
            ? silent ? InstallerMode.SilentUninstall : InstallerMode.InteractiveUninstall
            : silent && !update
                ? InstallerMode.SilentInstall
                : update
                    ? InstallerMode.PassiveUpdate
                    : InstallerMode.InteractiveInstall;

        // Only the first /D= token counts. Substring(3) drops the "/D=" prefix, whatever its
        // letter case.
        var installDirectory = setupArgs
            .FirstOrDefault(arg => arg.StartsWith("/D=", StringComparison.OrdinalIgnoreCase))?
            .Substring(3);

        // Windows preserves the caller's exact characters after /D=, so the
        // rest of the raw command line, up to any /ARGS token, is taken as the path.
        if (installDirectory is not null && rawCommandLine is not null)
        {
            // The lazy group ends either before the first whitespace-led /ARGS that ends the line
            // or is followed by whitespace, or at the end of the line. The raw value replaces the
            // token value only when a /D= token was seen.
            var match = Regex.Match(
                rawCommandLine,
                @"(?:^|\s)/D=(.*?)(?:\s+/ARGS(?:\s.*)?)?$",
                RegexOptions.IgnoreCase);
            if (match.Success)
            {
                // Trailing spaces are dropped, e.g. "C:\Program Files\Branero  " becomes
                // "C:\Program Files\Branero".
                installDirectory = match.Groups[1].Value.TrimEnd();
            }
        }

        // /NS also sets SkipDesktopShortcut, because no shortcuts includes the desktop one.
        // UpdateRequested is /UPDATE alone, while /P only affects the mode.
        return new(
            mode,
            Has(setupArgs, "/R"),
            Has(setupArgs, "/NS"),
            Has(setupArgs, "/NS") || Has(setupArgs, "/BRANERO_NO_DESKTOP"),
            installDirectory,
            Has(setupArgs, "--delete-local-data"),
            silent,
            Has(setupArgs, "/UPDATE"),
            relaunchArgs);
    }

    /// <summary>
    /// The match is exact and case-insensitive, so "/r" counts as /R but "/D=x" never matches a
    /// plain switch.
    /// </summary>
    private static bool Has(IEnumerable<string> args, string sought) =>
        args.Any(arg => arg.Equals(sought, StringComparison.OrdinalIgnoreCase));
}
