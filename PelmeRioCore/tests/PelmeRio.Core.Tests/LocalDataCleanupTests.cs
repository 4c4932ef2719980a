/*
 * Checks that LocalDataCleanup.DeleteForUser removes the app's own folder under the given roaming
 * and local roots and nothing beside it. Each test instance gets a fresh temporary home folder,
 * made by the field initializer and deleted recursively in Dispose, so tests share no files.
 */
using PelmeRio.Core;

namespace PelmeRio.Core.Tests;

public sealed class LocalDataCleanupTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("branero-cleanup-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    [Fact]
    public void DeleteForUser_removes_only_Braneros_roaming_and_local_folders()
    {
        var roaming = Path.Combine(_home, "Roaming");
        var local = Path.Combine(_home, "Local");
        // The nested cache folder with a file shows the deletion is recursive; the "-other" folder
        // only shares the name as a prefix and must survive, so matching is on the exact folder
        // name.
        File.WriteAllText(Path.Combine(Create(roaming, "in.branero.controlsystem", "cache"), "settings.json"), "{}");
        Create(local, "in.branero.controlsystem");
        Create(roaming, "in.branero.controlsystem-other");
        Create(local, "Other App");

        LocalDataCleanup.DeleteForUser(roaming, local);

        Assert.False(Directory.Exists(Path.Combine(roaming, "in.branero.controlsystem")));
        Assert.False(Directory.Exists(Path.Combine(local, "in.branero.controlsystem")));
        Assert.True(Directory.Exists(Path.Combine(roaming, "in.branero.controlsystem-other")));
        Assert.True(Directory.Exists(Path.Combine(local, "Other App")));
    }

    [Fact]
    public void DeleteForUser_accepts_roots_without_Branero_data()
    {
        // The local root ends in a separator and neither root holds app data; the test passes as
        // long as no exception is thrown.
        LocalDataCleanup.DeleteForUser(Create(_home, "Roaming"), Create(_home, "Local") + Path.DirectorySeparatorChar);
    }

    [Theory]
    [InlineData(null)]
    [InlineData(" ")]
    [InlineData("Roaming")]
    public void DeleteForUser_refuses_a_missing_or_relative_root(string? root)
    {
        // The roaming root is valid here, so the ArgumentException for null, blank or relative
        // input must come from the local root.
        Assert.Throws<ArgumentException>(() => LocalDataCleanup.DeleteForUser(Create(_home, "Roaming"), root));
    }

    [Fact]
    public void DeleteForUser_leaves_a_linked_data_folder_and_its_target_in_place()
    {
        var target = Create(_home, "Elsewhere");
        File.WriteAllText(Path.Combine(target, "keep.txt"), "keep");
        var roaming = Create(_home, "Roaming");
        // The app folder is a symbolic link to a folder outside the roots; the call must throw
        // IOException and the linked target's file must remain.
        Directory.CreateSymbolicLink(Path.Combine(roaming, "in.branero.controlsystem"), target);

        Assert.Throws<IOException>(() => LocalDataCleanup.DeleteForUser(roaming, Create(_home, "Local")));
        Assert.True(File.Exists(Path.Combine(target, "keep.txt")));
    }

    /// <summary>
    /// Creates the joined path with any missing parents and returns its full path, so one call both
    /// makes and names a folder.
    /// </summary>
    private static string Create(params string[] parts) => Directory.CreateDirectory(Path.Combine(parts)).FullName;
}
