namespace PelmeRio.Core;

/// <summary>Decides whether this account has a usable Branero installation.</summary>
public static class InstallationState
{
    /// <summary>Requires a registration and both entry points it names.</summary>
    public static bool IsInstalled(
        string? registeredDirectory,
        bool appExists,
        bool uninstallerExists)
        => !string.IsNullOrWhiteSpace(registeredDirectory) && appExists && uninstallerExists;
}
