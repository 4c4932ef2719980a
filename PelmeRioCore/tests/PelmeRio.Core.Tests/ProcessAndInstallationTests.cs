/*
 * Checks the two pure decisions behind process and install handling: BraneroProcessSafety.CanStop,
 * which judges from a process's path and session whether it may be stopped, and
 * InstallationState.IsInstalled, which needs a registered folder, the app and its uninstaller.
 */
using PelmeRio.Core;

namespace PelmeRio.Core.Tests;

public class BraneroProcessSafetyTests
{
    private static readonly string Installed = Path.Combine(Path.GetTempPath(), "Branero Control System");
    private static readonly string App = Path.Combine(Installed, "branero-control-system.exe");

    [Fact]
    public void CanStop_accepts_the_installed_app_in_this_session()
    {
        // A trailing separator on the installed folder still matches, and both sessions are 1.
        Assert.True(BraneroProcessSafety.CanStop(App, 1, Installed + Path.DirectorySeparatorChar, 1));
    }

    [Fact]
    public void CanStop_refuses_other_sessions_other_folders_and_unknown_paths()
    {
        var copy = Path.Combine(Installed + "-Evil", "branero-control-system.exe");

        // In turn: another session, a sibling folder whose name merely begins with the installed
        // one, another executable in the folder, no path, a relative path and folder, and no
        // registered folder.
        Assert.False(BraneroProcessSafety.CanStop(App, 2, Installed, 1));
        Assert.False(BraneroProcessSafety.CanStop(copy, 1, Installed, 1));
        Assert.False(BraneroProcessSafety.CanStop(Path.Combine(Installed, "uninstall.exe"), 1, Installed, 1));
        Assert.False(BraneroProcessSafety.CanStop(null, 1, Installed, 1));
        Assert.False(BraneroProcessSafety.CanStop("branero-control-system.exe", 1, ".", 1));
        Assert.False(BraneroProcessSafety.CanStop(App, 1, null, 1));
    }
}

public class InstallationStateTests
{
    [Fact]
    public void IsInstalled_needs_a_registered_folder_the_app_and_its_uninstaller()
    {
        Assert.True(InstallationState.IsInstalled("C:\\Branero", appExists: true, uninstallerExists: true));
        // A blank folder counts as not installed even when both files are reported present.
        Assert.False(InstallationState.IsInstalled(" ", true, true));
        Assert.False(InstallationState.IsInstalled("C:\\Branero", false, true));
        Assert.False(InstallationState.IsInstalled("C:\\Branero", true, false));
    }
}
