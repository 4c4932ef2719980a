namespace PelmeRio.Core;

/// <summary>Identifies the complete path owned by the current installation.</summary>
public static class BraneroProcessSafety
{
    /// <summary>
    /// Gets whether an installer may close a process to release Branero's files.
    /// </summary>
    public static bool CanStop(
        string? processPath,
        int processSession,
        string? installedDirectory,
        int currentSession)
    {
        // A process in another session, or an empty or relative path, never qualifies; a relative
        // path would resolve against this process's working directory.
        if (processSession != currentSession
            || string.IsNullOrWhiteSpace(processPath)
            || string.IsNullOrWhiteSpace(installedDirectory)
            || !Path.IsPathFullyQualified(processPath)
            || !Path.IsPathFullyQualified(installedDirectory))
        {
            return false;
        }

        try
        {
            var app = Path.GetFullPath(
                Path.Combine(installedDirectory, "branero-control-system.exe"));
            // Both sides are normalised first, so ".." segments cannot disguise a different
            // executable.
            return string.Equals(
                Path.GetFullPath(processPath),
                app,
                StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (NotSupportedException)
        {
            return false;
        }
    }
}
