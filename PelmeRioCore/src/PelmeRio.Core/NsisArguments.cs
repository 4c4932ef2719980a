/*
 * Turns parsed installer options into argument lists for the bundled NSIS setup and uninstall
 * engines. ForInstall builds the typed list: one mode switch, optional update, restart and
 * shortcut flags, the host and directory values, then any relaunch arguments after /ARGS.
 * ForInstallCommandLine joins that list into one Windows command line. It wraps the two path
 * values in plain quotes and escapes every other argument with the usual backslash-and-quote
 * rules. ForUninstall returns a single string.
 */
using System.Text;

namespace PelmeRio.Core;

/// <summary>Builds typed per-user NSIS command lines for the bundled engines.</summary>
public static class NsisArguments
{
    /// <summary>
    /// Builds the setup-engine argument list.
    /// </summary>
    public static IReadOnlyList<string> ForInstall(
        InstallerOptions options,
        string hostPath,
        long? hostWindow,
        bool existingInstall)
    {
        // Uninstall modes are refused here, so callers must use ForUninstall for them.
        if (options.Mode is InstallerMode.InteractiveUninstall or InstallerMode.SilentUninstall)
        {
            throw new ArgumentException("Uninstall options cannot start the installer.", nameof(options));
        }

        // Only a passive update that was not also asked to be silent gets /P. Every other mode,
        // interactive install included, gets /S.
        var args = new List<string>
        {
            options.Mode == InstallerMode.PassiveUpdate && !options.SilentRequested ? "/P" : "/S",
        };

        // /UPDATE is sent whenever an installation already exists, even if the caller did not
        // request it.
        if (existingInstall || options.UpdateRequested)
        {
            args.Add("/UPDATE");
        }

        if (options.RestartAfterInstall)
        {
            args.Add("/R");
        }

        // /NS already drops the desktop shortcut, so the narrower flag is sent only when all
        // shortcuts are kept.
        if (options.SkipAllShortcuts)
        {
            args.Add("/NS");
        }
        else if (options.SkipDesktopShortcut)
        {
            args.Add("/BRANERO_NO_DESKTOP");
        }

        args.Add($"/BRANERO_HOST_PATH={hostPath}");
        // Null, zero and negative window handles are all left out.
        if (hostWindow is > 0)
        {
            args.Add($"/BRANERO_HOST_WINDOW={hostWindow.Value}");
        }

        if (options.InstallDirectory is not null)
        {
            args.Add($"/BRANERO_INSTALL_DIR={options.InstallDirectory}");
        }

        // /ARGS goes last so everything after it reaches the relaunched app, matching Parse, which
        // splits on the first /ARGS.
        if (options.RelaunchArguments.Count > 0)
        {
            args.Add("/ARGS");
            args.AddRange(options.RelaunchArguments);
        }

        return args;
    }

    /// <summary>Builds the uninstaller argument list for a path from registration.</summary>
    public static string ForUninstall(string installDirectory)
    {
        // The path is appended unquoted after _?=, so quotes and line breaks are refused rather
        // than escaped.
        if (!Path.IsPathFullyQualified(installDirectory) || installDirectory.IndexOfAny(['"', '\r', '\n']) >= 0)
        {
            throw new ArgumentException("The registered Branero installation path is invalid.", nameof(installDirectory));
        }

        return "/S _?=" + installDirectory;
    }

    /// <summary>
    /// Builds one Windows command line without executable-name knowledge.
    /// `/BRANERO_HOST_PATH` is Branero's knowledge of who starts setup.
    /// </summary>
    public static string ForInstallCommandLine(
        InstallerOptions options,
        string hostPath,
        long? hostWindow,
        bool existingInstall)
    {
        var arguments = ForInstall(options, hostPath, hostWindow, existingInstall);
        var quoted = new List<string>(arguments.Count);
        foreach (var argument in arguments)
        {
            // Only these two prefixes get literal quoting; all other arguments go through
            // QuoteWindowsArgument.
            var quotedPathPrefix = new[] { "/BRANERO_HOST_PATH=", "/BRANERO_INSTALL_DIR=" }
                .FirstOrDefault(value =>
                    argument.StartsWith(value, StringComparison.OrdinalIgnoreCase));

            // Preserve NSIS's literal path syntax; install paths with spaces
            // are required to keep their quotes.
            if (quotedPathPrefix is not null)
            {
                var value = argument[quotedPathPrefix.Length..];
                if (value.IndexOfAny(['"', '\r', '\n']) >= 0)
                {
                    throw new ArgumentException("An Branero setup path contains invalid command-line characters.");
                }

                // Example: /BRANERO_INSTALL_DIR=C:\My Apps becomes /BRANERO_INSTALL_DIR="C:\My
                // Apps", quoting after the equals sign rather than around the whole token.
                quoted.Add(quotedPathPrefix + "\"" + value + "\"");
            }
            else
            {
                quoted.Add(QuoteWindowsArgument(argument));
            }
        }

        return string.Join(" ", quoted);
    }

    private static string QuoteWindowsArgument(string value)
    {
        // An empty value fails this test and comes back as a pair of quotes.
        if (value.Length > 0
            && !value.Any(char.IsWhiteSpace)
            && !value.Contains('"'))
        {
            return value;
        }

        var result = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in value)
        {
            if (c == '\\')
            {
                backslashes++;
            }
            else if (c == '"')
            {
                // Pending backslashes are doubled and one more escapes the quote, so a\"b becomes
                // a\\\"b.
                result.Append('\\', backslashes * 2 + 1).Append('"');
                backslashes = 0;
            }
            else
            {
                result.Append('\\', backslashes).Append(c);
                backslashes = 0;
            }
        }

        // Trailing backslashes are doubled so they cannot escape the closing quote: my dir\
        // becomes "my dir\\".
        return result.Append('\\', backslashes * 2).Append('"').ToString();
    }
}
