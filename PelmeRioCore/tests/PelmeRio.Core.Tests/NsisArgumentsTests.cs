/*
 * Checks how NsisArguments turns parsed options into the native engine's input: ForInstall gives a
 * list, ForInstallCommandLine gives one quoted string, and ForUninstall gives the uninstaller's
 * line for a registered folder. The expected lists fix the order: mode switches, restart, host
 * path, host window, install folder, then /ARGS with the app's arguments.
 */
using PelmeRio.Core;

namespace PelmeRio.Core.Tests;

public class NsisArgumentsTests
{
    private const string Host = "C:\\Temp\\BraneroSetup.exe";

    [Fact]
    public void ForInstall_builds_the_engine_arguments_for_a_silent_install()
    {
        var options = InstallerOptions.Parse(["/S", "/R", "/D=C:\\Branero", "/ARGS", "--open"]);

        // The third argument is the host window handle, which comes out as
        // /BRANERO_HOST_WINDOW=4242.
        var arguments = NsisArguments.ForInstall(options, Host, 4242, existingInstall: false);

        Assert.Equal(
            ["/S", "/R", $"/BRANERO_HOST_PATH={Host}", "/BRANERO_HOST_WINDOW=4242",
                "/BRANERO_INSTALL_DIR=C:\\Branero", "/ARGS", "--open"],
            arguments);
    }

    /// <summary>
    /// The rows show that /P reaches the engine only without /S, that /UPDATE alone becomes /P
    /// /UPDATE while an existing install becomes /S /UPDATE, that the engine otherwise gets /S, and
    /// that /NS makes /BRANERO_NO_DESKTOP unnecessary so it is dropped.
    /// </summary>
    [Theory]
    [InlineData("/P", false, "/P")]
    [InlineData("/P /S", false, "/S")]
    [InlineData("/UPDATE", false, "/P /UPDATE")]
    [InlineData("", true, "/S /UPDATE")]
    [InlineData("/NS /BRANERO_NO_DESKTOP", false, "/S /NS")]
    [InlineData("/BRANERO_NO_DESKTOP", false, "/S /BRANERO_NO_DESKTOP")]
    public void ForInstall_passes_passive_only_without_silent_and_marks_updates(
        string args, bool existingInstall, string expectedStart)
    {
        var options = InstallerOptions.Parse(args.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        // A null host window adds no /BRANERO_HOST_WINDOW entry, and with no folder or /ARGS the
        // list ends at the host path.
        var arguments = NsisArguments.ForInstall(options, Host, null, existingInstall);

        Assert.Equal(expectedStart.Split(' ').Append($"/BRANERO_HOST_PATH={Host}"), arguments);
    }

    [Theory]
    [InlineData("--uninstall")]
    [InlineData("--uninstall /S")]
    public void ForInstall_refuses_uninstall_options(string args)
    {
        var options = InstallerOptions.Parse(args.Split(' '));

        // Either uninstall mode must be refused, since it can't become install arguments.
        Assert.Throws<ArgumentException>(() => NsisArguments.ForInstall(options, Host, null, false));
    }

    [Fact]
    public void ForInstallCommandLine_quotes_paths_literally_and_app_arguments_the_Windows_way()
    {
        var options = InstallerOptions.Parse(
            ["/D=C:\\Program Files\\Branero\\", "/ARGS", "plain", "two words", "say \"hi\"", "end\\ here\\", ""]);

        // A window handle of 0 leaves /BRANERO_HOST_WINDOW out of the expected line, the same as
        // null.
        var commandLine = NsisArguments.ForInstallCommandLine(options, "C:\\My Temp\\BraneroSetup.exe", 0, false);

        // Paths are quoted as they are, trailing backslash and all, while app arguments follow
        // Windows rules: plain words stay bare, spaces bring quotes, inner quotes get a backslash,
        // backslashes before the closing quote double, inner ones stay single, and an empty
        // argument becomes "".
        Assert.Equal(
            "/S /BRANERO_HOST_PATH=\"C:\\My Temp\\BraneroSetup.exe\" " +
            "/BRANERO_INSTALL_DIR=\"C:\\Program Files\\Branero\\\" " +
            "/ARGS plain \"two words\" \"say \\\"hi\\\"\" \"end\\ here\\\\\" \"\"",
            commandLine);
    }

    [Fact]
    public void ForInstallCommandLine_refuses_a_quote_in_a_path()
    {
        var options = InstallerOptions.Parse(["/D=C:\\Bra\"nero"]);

        // A path is quoted literally, so a quote inside it can't be written and the call throws.
        Assert.Throws<ArgumentException>(() => NsisArguments.ForInstallCommandLine(options, Host, null, false));
    }

    [Fact]
    public void ForUninstall_runs_the_uninstaller_silently_in_the_registered_folder()
    {
        var directory = Path.Combine(Path.GetTempPath(), "Branero Control System");

        // The folder follows _?= unquoted, spaces and all, after the silent switch.
        Assert.Equal("/S _?=" + directory, NsisArguments.ForUninstall(directory));
    }

    [Theory]
    [InlineData("Branero")]
    [InlineData("C:\\Bra\"nero")]
    [InlineData("/opt/bra\nnero")]
    public void ForUninstall_refuses_a_relative_or_unsafe_registered_path(string directory)
    {
        // A relative path, one holding a quote and one holding a line break each throw
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => NsisArguments.ForUninstall(directory));
    }
}
