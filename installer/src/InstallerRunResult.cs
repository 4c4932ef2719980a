namespace PelmeRio;

/// <summary>The outcome of one run of the native setup engine or uninstaller.</summary>
internal sealed record InstallerRunResult(
    bool Success,
    int ExitCode = 0,
    string? Error = null,
    bool LocalDataAttempted = false)
{
    /// <summary>Local data is only attempted once the app itself has been removed.</summary>
    public bool AppRemoved => LocalDataAttempted;
}
