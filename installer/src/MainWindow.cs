/*
 * Hosts the setup page and listens for the native engine's stage messages. The constructor sizes
 * the window for its DPI, refuses closing while InstallationRunning is set, subclasses the window
 * so WindowMessage sees its messages, then hands itself to the page. ProgressWindow holds the
 * window's handle and StageChanged raises each stage number received.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using PelmeRio.Core;
using Windows.Graphics;
using WinRT.Interop;

namespace PelmeRio;

/// <summary>The setup window. It hosts MainPage and hears the native engine's stage messages.</summary>
public sealed class MainWindow : Window
{
    // The native setup engine sends WM_APP + 1 to /BRANERO_HOST_WINDOW with its stage (1 to 5) in wParam.
    private const uint StageMessage = 0x8001;
    /// <summary>
    /// Kept in a field so the delegate handed to native code is not collected while the subclass is
    /// installed; a collected delegate would leave Windows calling freed code.
    /// </summary>
    private readonly SubclassProc _subclass;

    public MainWindow(InstallerOptions options, bool preview, bool runningDialogPreview)
    {
        Title = "Branero Setup";
        var page = new MainPage();
        Content = page;
        ProgressWindow = WindowNative.GetWindowHandle(this);

        // The page shows its visual from 900 × 620 view pixels on.
        var scale = GetDpiForWindow((nint)ProgressWindow) / 96.0;
        // The 1040 × 680 view pixels are scaled by DPI: at 144 DPI the scale is 1.5, giving 1560 ×
        // 1020 physical pixels.
        AppWindow.ResizeClient(new SizeInt32((int)(1040 * scale), (int)(680 * scale)));
        // The close request is cancelled exactly while InstallationRunning is true and honoured
        // otherwise.
        AppWindow.Closing += (_, args) => args.Cancel = InstallationRunning;

        _subclass = WindowMessage;
        // Installs the subclass with id 1 and no reference data.
        SetWindowSubclass((nint)ProgressWindow, _subclass, 1, 0);

        page.Configure(this, options, preview);
        // The running-dialog preview waits until the page has loaded rather than running during
        // construction.
        if (runningDialogPreview) page.Loaded += (_, _) => page.ShowRunningDialogPreview();
    }

    public event Action<int>? StageChanged;

    public long ProgressWindow { get; }

    public bool InstallationRunning { get; set; }

    private nint WindowMessage(nint window, uint message, nint wParam, nint lParam, nuint id, nuint data)
    {
        // The stage comes from wParam; this and every other message still go on to default
        // handling.
        if (message == StageMessage) StageChanged?.Invoke((int)wParam);
        return DefSubclassProc(window, message, wParam, lParam);
    }

    private delegate nint SubclassProc(nint window, uint message, nint wParam, nint lParam, nuint id, nuint data);

    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(nint window, SubclassProc procedure, nuint id, nuint data);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint window);
}
