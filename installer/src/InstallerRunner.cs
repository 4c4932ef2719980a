/*
 * Installs and uninstalls the product by launching a native setup or uninstaller elevated through
 * the Windows shell, then checks the 64-bit machine registry and files on disk to confirm what
 * actually happened. The registry helpers read the product key and the Uninstall key. InstallAsync
 * and UninstallAsync both start their child process through ExecuteAsync, which turns exit codes
 * and launch failures into an InstallerRunResult. Each run works from a temporary directory that
 * is deleted afterwards, even when the run fails.
 */
using System.Diagnostics;
using PelmeRio.Core;
using Microsoft.Win32;

namespace PelmeRio;

internal static class InstallerRunner
{
    private const string ProductRegistryPath = @"Software\Branero\Branero Control System";
    private const string UninstallRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Branero Control System";
    /// <summary>
    /// Win32 error code reported when the user declines the administrator prompt; ExecuteAsync
    /// matches it on the thrown Win32Exception.
    /// </summary>
    private const int UserCancelledElevation = 1223;

    public static string? RememberedDirectory()
    {
        // Registry64 makes a 32-bit process read the 64-bit view of HKLM instead of the redirected
        // one.
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = machine.OpenSubKey(ProductRegistryPath);
        // A null name reads the key's default value. Whitespace is trimmed before quotes, so
        // spaces inside the quotes survive.
        var value = key?.GetValue(null) as string;
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim().Trim('"');
    }

    public static string? InstalledDirectory()
    {
        var directory = RegisteredDirectory();
        if (string.IsNullOrWhiteSpace(directory)) return null;

        // Returns the directory only when InstallationState.IsInstalled accepts it, given whether
        // the main executable and uninstall.exe exist there.
        return InstallationState.IsInstalled(
            directory,
            File.Exists(Path.Combine(directory, "branero-control-system.exe")),
            File.Exists(Path.Combine(directory, "uninstall.exe")))
            ? directory
            : null;
    }

    public static string? RegisteredDirectory()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = machine.OpenSubKey(UninstallRegistryPath);
        // Trimming happens before the emptiness test, so a value of just two quote characters
        // becomes empty and yields null.
        var directory = (key?.GetValue("InstallLocation") as string)?.Trim().Trim('"');
        return string.IsNullOrWhiteSpace(directory) ? null : directory;
    }

    public static bool IsSameVersionInstalled()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = machine.OpenSubKey(UninstallRegistryPath);
        var installed = key?.GetValue("DisplayVersion") as string;
        var bundled = typeof(InstallerRunner).Assembly.GetName().Version;
        // Only Major, Minor and Build are compared, so an installed "2.3.1" matches a bundled
        // 2.3.1.7. A missing or unparsable DisplayVersion gives false.
        return Version.TryParse(installed, out var version) && bundled is not null &&
            version.Major == bundled.Major && version.Minor == bundled.Minor && version.Build == bundled.Build;
    }

    public static async Task<InstallerRunResult> InstallAsync(
        InstallerOptions options,
        long? window,
        bool existingInstall)
    {
        // The extraction directory is always deleted in the finally block below, whatever the
        // outcome.
        var (directory, setup) = await NativePayload.ExtractAsync();
        try
        {
            var executable = Environment.ProcessPath
                ?? throw new InvalidOperationException("Windows did not provide the setup file path.");
            // This copy of the running setup is passed to the native setup. After it runs, a
            // BraneroSetup.exe must exist in the install directory for the run to count as
            // complete.
            var runningSetup = Path.Combine(directory, "BraneroSetup.exe");
            File.Copy(executable, runningSetup);

            // The runas verb requests elevation and needs UseShellExecute. A window is shown only
            // for an interactive install that was not asked to be silent.
            var result = await ExecuteAsync(new ProcessStartInfo(setup)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = directory,
                Arguments = NsisArguments.ForInstallCommandLine(options, runningSetup, window, existingInstall),
                WindowStyle = options.Mode == InstallerMode.InteractiveInstall && !options.SilentRequested
                    ? ProcessWindowStyle.Normal
                    : ProcessWindowStyle.Hidden
            });
            // Failures, including a declined elevation with code 1223, are returned unchanged.
            if (!result.Success) return result;

            // Exit code 0 alone is not trusted. The install directory must pass the installed
            // check, hold BraneroSetup.exe and report the bundled version; otherwise the result is
            // code 2.
            var installed = InstalledDirectory();
            return installed is not null &&
                File.Exists(Path.Combine(installed, "BraneroSetup.exe")) &&
                IsSameVersionInstalled()
                ? result
                : new InstallerRunResult(false, 2, "Windows setup exited without a complete Branero installation.");
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the result or an exception
            // already in flight.
            try { Directory.Delete(directory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    public static async Task<InstallerRunResult> UninstallAsync(bool deleteLocalData)
    {
        var installDir = RegisteredDirectory();
        if (installDir is null)
            return new InstallerRunResult(false, 2, "Branero is not registered as installed on this PC.");
        var installedUninstaller = Path.Combine(installDir, "uninstall.exe");
        if (!File.Exists(installedUninstaller))
            return new InstallerRunResult(false, 2, "The native Branero uninstaller is missing.");

        // The "N" format gives 32 hex digits without hyphens, so each run gets its own folder.
        var scratch = Path.Combine(Path.GetTempPath(), "branero-uninstall-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(scratch);
            var uninstaller = Path.Combine(scratch, "uninstall.exe");
            // The copy is run from the temp folder, so the process that runs is not a file inside
            // the directory it is asked to remove.
            File.Copy(installedUninstaller, uninstaller);
            var result = await ExecuteAsync(new ProcessStartInfo(uninstaller)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = scratch,
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = NsisArguments.ForUninstall(installDir)
            });
            if (!result.Success) return result;

            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = machine.OpenSubKey(UninstallRegistryPath);
            // Removal counts only when both the Uninstall key and the main executable are gone.
            if (key is not null || File.Exists(Path.Combine(installDir, "branero-control-system.exe")))
                return new InstallerRunResult(false, 2, "Windows did not finish removing Branero. Please retry after closing the app.");
            // LocalDataAttempted is set even when data deletion was not requested.
            return deleteLocalData ? DeleteLocalDataAfterRemoval() : new InstallerRunResult(true, 0, null, LocalDataAttempted: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new InstallerRunResult(false, 2, exception.Message);
        }
        finally
        {
            try { Directory.Delete(scratch, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    public static InstallerRunResult DeleteLocalDataAfterRemoval()
    {
        try
        {
            // The folders are those of the user running this process, not of the elevated child.
            LocalDataCleanup.DeleteForUser(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            return new InstallerRunResult(true, 0, null, LocalDataAttempted: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
        {
            // This is reported as a failure with code 2, although the program itself was already
            // removed.
            return new InstallerRunResult(
                false,
                2,
                "Branero was removed, but local data could not be deleted: " + error.Message,
                LocalDataAttempted: true);
        }
    }

    /// <summary>
    /// Waits for the process to exit. Code 0 becomes success; any other code is passed through with
    /// a message.
    /// </summary>
    private static async Task<InstallerRunResult> ExecuteAsync(ProcessStartInfo start)
    {
        try
        {
            // With shell execute, Start can return null. That is turned into an
            // InvalidOperationException, which the last catch maps to code 2.
            using var process = Process.Start(start)
                ?? throw new InvalidOperationException("Windows did not start the native installer.");
            await process.WaitForExitAsync();
            return process.ExitCode == 0
                ? new InstallerRunResult(true)
                : new InstallerRunResult(false, process.ExitCode, $"Windows setup stopped with code {process.ExitCode}.");
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == UserCancelledElevation)
        {
            // The result carries 1223 rather than 2, and its message says no changes were made.
            return new InstallerRunResult(
                false,
                UserCancelledElevation,
                "Administrator permission was not granted. No installation changes were made.");
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            // Any other launch failure becomes code 2 with the exception's message.
            return new InstallerRunResult(false, 2, exception.Message);
        }
    }
}
