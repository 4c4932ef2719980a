using System.ComponentModel;
using System.Diagnostics;
using PelmeRio.Core;

namespace PelmeRio;

/// <summary>Finds and closes the installed Branero app running in this Windows session.</summary>
internal static class RunningBranero
{
    public static bool IsRunning()
    {
        // Find hands back open Process objects; only the count matters here, so all are disposed.
        var processes = Find();
        foreach (var process in processes) process.Dispose();
        return processes.Count > 0;
    }

    /// <summary>Ends the app's processes and waits for them; returns a sentence when one could not be closed.</summary>
    public static async Task<string?> ForceQuitAsync()
    {
        string? error = null;
        // One failure does not stop the others from being ended; only the last failure's sentence
        // is returned.
        foreach (var process in Find())
        {
            using (process)
            {
                try
                {
                    process.Kill();
                    // Each process must have exited before the next one is handled.
                    await process.WaitForExitAsync();
                }
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
                {
                    error = "Branero could not be closed: " + exception.Message;
                }
            }
        }

        return error;
    }

    private static List<Process> Find()
    {
        // This may be null, and is passed on to CanStop as it is.
        var installedDirectory = InstallerRunner.RegisteredDirectory();
        using var current = Process.GetCurrentProcess();
        var found = new List<Process>();
        // Name alone is not enough: each candidate is also checked by path and session. Rejected
        // ones are disposed at once; the caller owns and disposes the rest.
        foreach (var process in Process.GetProcessesByName("branero-control-system"))
        {
            if (IsOurs(process, installedDirectory, current.SessionId))
                found.Add(process);
            else
                process.Dispose();
        }

        return found;
    }

    // A process whose path Windows won't give (exited, or another account's) is not one of ours.
    private static bool IsOurs(Process process, string? installedDirectory, int session)
    {
        try
        {
            return BraneroProcessSafety.CanStop(
                process.MainModule?.FileName, process.SessionId, installedDirectory, session);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException) { return false; }
    }
}
