namespace PelmeRio.Core;

/// <summary>Removes only Branero's local application data folders.</summary>
public static class LocalDataCleanup
{
    private const string BundleId = "in.branero.controlsystem";

    /// <summary>Removes this account's roaming and local Branero data.</summary>
    public static void DeleteForUser(string? roamingRoot, string? localRoot)
    {
        // Roaming is removed first; if it throws, the local folder is left untouched.
        DeleteChild(roamingRoot);
        DeleteChild(localRoot);
    }

    private static void DeleteChild(string? root)
    {
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
        {
            throw new ArgumentException("Windows did not provide a valid user data folder.", nameof(root));
        }

        // Confirm the path lexically instead of using a prefix check, so
        // "\Roaming-Evil" cannot pass as "\Roaming".
        var rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var childPath = Path.GetFullPath(Path.Combine(rootPath, BundleId));
        if (!string.Equals(Path.GetDirectoryName(childPath), rootPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("The Branero data path is outside the Windows account's data folder.");
        }

        // A missing folder is not an error, so cleanup can run repeatedly.
        if (!Directory.Exists(childPath))
        {
            return;
        }

        // A linked folder is refused rather than deleted, leaving both the link and its target in
        // place.
        if ((File.GetAttributes(childPath) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("The Branero data folder is a link. It was left in place to protect its target.");
        }

        Directory.Delete(childPath, recursive: true);
    }
}
