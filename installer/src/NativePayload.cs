namespace PelmeRio;

/// <summary>The app's own NSIS setup engine, embedded in BraneroSetup.exe at build time.</summary>
internal static class NativePayload
{
    private const string ResourceName = "BraneroNativeSetup.exe";

    /// <summary>Writes the engine to a new temporary folder and returns that folder and the engine's path.</summary>
    public static async Task<(string Directory, string Setup)> ExtractAsync()
    {
        // A build without the embedded engine fails here with a sentence meant for the user.
        await using var payload = typeof(NativePayload).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                "This copy of Branero Setup does not contain the Branero installer. Download Branero Setup again.");
        // A fresh GUID folder per run keeps runs from sharing or overwriting an engine. This
        // method never deletes the folder.
        var directory = Path.Combine(Path.GetTempPath(), "branero-setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var setup = Path.Combine(directory, "branero-native-setup.exe");
        // The inner block closes the file before the path is returned.
        await using (var file = File.Create(setup))
        {
            await payload.CopyToAsync(file);
        }

        return (directory, setup);
    }
}
