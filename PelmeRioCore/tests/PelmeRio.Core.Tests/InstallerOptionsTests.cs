/*
 * Checks how InstallerOptions.Parse turns setup switches into a mode and option flags. Tests pass
 * either the split argument array alone or that array with the raw command line, and the raw line
 * is where an install folder keeps spaces that splitting breaks apart. The mode cases cover how
 * uninstall, silent and update combine, and the /ARGS cases cover what is handed on to the app.
 */
using PelmeRio.Core;

namespace PelmeRio.Core.Tests;

public class InstallerOptionsTests
{
    [Fact]
    public void Parse_reads_a_silent_install_into_a_folder_without_desktop_shortcut()
    {
        var options = InstallerOptions.Parse(["/S", "/BRANERO_NO_DESKTOP", "/D=C:\\Branero"]);

        Assert.Equal(InstallerMode.SilentInstall, options.Mode);
        Assert.True(options.SilentRequested);
        Assert.Equal("C:\\Branero", options.InstallDirectory);
        Assert.True(options.SkipDesktopShortcut);
        Assert.False(options.SkipAllShortcuts);
    }

    /// <summary>
    /// The rows show the precedence: --uninstall wins, and with it /S gives SilentUninstall even
    /// beside /UPDATE; without it, /P alone or /S with /UPDATE gives PassiveUpdate, --silent alone
    /// gives SilentInstall, and no switch gives InteractiveInstall.
    /// </summary>
    [Theory]
    [InlineData("", InstallerMode.InteractiveInstall)]
    [InlineData("--silent", InstallerMode.SilentInstall)]
    [InlineData("/P", InstallerMode.PassiveUpdate)]
    [InlineData("/S /UPDATE", InstallerMode.PassiveUpdate)]
    [InlineData("--uninstall", InstallerMode.InteractiveUninstall)]
    [InlineData("--uninstall /S /UPDATE", InstallerMode.SilentUninstall)]
    public void Parse_chooses_the_mode_from_uninstall_silent_and_update(string args, InstallerMode expected)
    {
        // RemoveEmptyEntries turns the empty row into an empty array rather than one empty
        // argument.
        var options = InstallerOptions.Parse(args.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        Assert.Equal(expected, options.Mode);
    }

    [Fact]
    public void Parse_leaves_everything_after_the_first_ARGS_to_the_app()
    {
        // The /S and --uninstall after the first /ARGS leave the mode interactive, and the second
        // /ARGS is passed on as a plain argument; lowercase /r still sets restart.
        var options = InstallerOptions.Parse(["/r", "/ARGS", "/S", "--uninstall", "/ARGS", "x"]);

        Assert.Equal(InstallerMode.InteractiveInstall, options.Mode);
        Assert.True(options.RestartAfterInstall);
        Assert.Equal(["/S", "--uninstall", "/ARGS", "x"], options.RelaunchArguments);
    }

    [Fact]
    public void Parse_takes_the_install_folder_from_the_raw_command_line_with_its_spaces()
    {
        // Splitting breaks the folder into two entries; the raw line, with its quoted exe path,
        // keeps it whole, and the expected value shows the trailing spaces are trimmed.
        var options = InstallerOptions.Parse(
            ["/NS", "/D=C:\\Program", "Files\\Branero"],
            "\"C:\\Temp\\BraneroSetup.exe\" /NS /D=C:\\Program Files\\Branero  ");

        Assert.Equal("C:\\Program Files\\Branero", options.InstallDirectory);
        // /NS sets both flags, so skipping all shortcuts also counts as skipping the desktop one.
        Assert.True(options.SkipAllShortcuts);
        Assert.True(options.SkipDesktopShortcut);
    }

    [Fact]
    public void Parse_ends_the_raw_install_folder_at_ARGS()
    {
        // In the raw line the folder text stops before /ARGS, so " /ARGS --open" is not part of
        // it.
        var options = InstallerOptions.Parse(
            ["/D=C:\\Program", "Files\\Branero", "/ARGS", "--open"],
            "\"C:\\Temp\\BraneroSetup.exe\" /D=C:\\Program Files\\Branero /ARGS --open");

        Assert.Equal("C:\\Program Files\\Branero", options.InstallDirectory);
        Assert.Equal(["--open"], options.RelaunchArguments);
    }

    [Fact]
    public void Parse_reads_uninstall_with_local_data_deletion()
    {
        var options = InstallerOptions.Parse(["--uninstall", "/S", "--delete-local-data"]);

        Assert.Equal(InstallerMode.SilentUninstall, options.Mode);
        Assert.True(options.DeleteLocalData);
        // With no /D the folder stays null, which the example program prints as the default.
        Assert.Null(options.InstallDirectory);
    }
}
