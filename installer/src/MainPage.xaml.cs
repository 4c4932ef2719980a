/*
 * Runs a four-step setup wizard (welcome, choices, installing, ready) and a separate removal flow
 * on one page. It does this by switching which screen is visible and relabelling a shared Primary
 * and Back button pair. Configure must run after construction to supply the window, options and
 * preview flag. Configure then picks fresh install, update or repair from what is already
 * installed, or goes straight to the removal screen. Install and removal run through
 * BeginInstallAsync and BeginUninstallAsync, which share a re-entrancy flag and the window's
 * InstallationRunning flag. Both first ask, through an in-page modal dialog backed by a
 * TaskCompletionSource, to close a running Branero. In preview mode a timer advances the
 * installing copy and removal uses a fixed successful result.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using PelmeRio.Core;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using Windows.UI;
using Windows.UI.ViewManagement;
using WinRT.Interop;

namespace PelmeRio;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Used only on the preview installing step: it fires at about 2 s and 4 s to change the copy,
    /// and at about 6 s to move to step 3.
    /// </summary>
    private readonly DispatcherTimer _previewTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Both settings are read once when the page is constructed, so a change made while setup is
    /// open is not picked up.
    /// </summary>
    private readonly bool _highContrast = new AccessibilitySettings().HighContrast;
    /// <summary>
    /// Motion is off whenever high contrast is on, even if animations are enabled.
    /// </summary>
    private readonly bool _motionEnabled =
        new UISettings().AnimationsEnabled && !new AccessibilitySettings().HighContrast;
    private MainWindow? _window;
    /// <summary>
    /// Parsed from an empty argument list so the page has usable defaults before Configure provides
    /// the real options.
    /// </summary>
    private InstallerOptions _options = InstallerOptions.Parse([]);
    /// <summary>
    /// Starts as true, so until Configure runs the page behaves as a design preview.
    /// </summary>
    private bool _preview = true;
    /// <summary>
    /// Set when an installed directory is found; it switches the copy to update or repair and locks
    /// the install location.
    /// </summary>
    private bool _existingInstall;
    /// <summary>
    /// True only for an existing install of the same version; the labels then say Repair instead of
    /// Update.
    /// </summary>
    private bool _repair;
    /// <summary>
    /// Keeps the Try again and Back buttons visible on step 2 after a failed real install.
    /// </summary>
    private bool _installFailed;
    /// <summary>
    /// Once set, the Primary button closes setup instead of starting another removal.
    /// </summary>
    private bool _uninstallDone;
    /// <summary>
    /// Copied from the last removal result. When the app is already gone, a retry only deletes
    /// local data, and Back closes setup.
    /// </summary>
    private bool _appRemoved;
    /// <summary>
    /// Guards against a second install or removal starting while the first is awaiting a dialog or
    /// the installer.
    /// </summary>
    private bool _operationInProgress;
    /// <summary>
    /// Non-null exactly while the dialog is open; ShowDialogAsync refuses a second dialog while it
    /// is set.
    /// </summary>
    private TaskCompletionSource<bool>? _dialogCompletion;
    private Control? _dialogReturnFocus;
    /// <summary>
    /// Always kept in the range 0–3 by ShowStep.
    /// </summary>
    private int _step;
    private int _installationMoment;
    /// <summary>
    /// Filled while the dialog is open with the background controls it disabled; CompleteDialog
    /// restores them and then clears both lists.
    /// </summary>
    private readonly List<Control> _backgroundTabStops = [];
    private readonly List<Control> _backgroundEnabledControls = [];

    public MainPage()
    {
        InitializeComponent();
        _previewTimer.Tick += PreviewTimer_Tick;
        // Applied on Loaded because the recolouring walks the visual tree, which must exist first.
        Loaded += (_, _) => ApplyHighContrast();
        // Shows the welcome screen right away; Configure calls ShowStep(0) again once it has set
        // the install-versus-update copy.
        ShowStep(0);
    }

    public void Configure(MainWindow window, InstallerOptions options, bool preview)
    {
        _window = window;
        _options = options;
        _preview = preview;
        // The handler is removed again when the page unloads.
        window.StageChanged += NativeStageChanged;
        Unloaded += (_, _) => window.StageChanged -= NativeStageChanged;
        FooterNote.Text = preview ? "DESIGN PREVIEW · NO SYSTEM CHANGES" : "BRANERO CONTROL SYSTEM · WINDOWS";

        // Uninstall mode skips install detection and path selection entirely.
        if (options.Mode == InstallerMode.InteractiveUninstall)
        {
            ShowUninstall();
            return;
        }

        // In preview the installed directory is never queried, so the preview always shows
        // fresh-install copy.
        var installedDirectory = preview ? null : InstallerRunner.InstalledDirectory();
        _existingInstall = installedDirectory is not null;
        _repair = _existingInstall && InstallerRunner.IsSameVersionInstalled();
        // The location comes from the existing install, else the remembered directory, else
        // Program Files\Branero Control System. In preview both lookups are skipped, so the
        // Program Files default is shown.
        InstallPath.Text = installedDirectory ?? (preview ? null : InstallerRunner.RememberedDirectory())
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Branero Control System");
        // Update and repair must reuse the current location, so Browse is only offered for a real
        // fresh install.
        BrowseButton.IsEnabled = !preview && !_existingInstall;
        if (_existingInstall)
        {
            ChoicesHeading.Text = _repair ? "Repair Branero on this PC." : "Update Branero on this PC.";
            ChoicesDescription.Text = _repair
                ? "Setup will refresh the application files in your current location. Your local preferences and factory account remain in place."
                : "The new version will use your current installation location. Your local preferences and factory account remain in place.";
            DesktopShortcut.Visibility = Visibility.Collapsed;
            ReadyHeading.Text = "Branero is up to date.";
        }
        ShowStep(0);
        // A passive update starts installing as soon as the page loads, with no clicks.
        if (options.Mode == InstallerMode.PassiveUpdate && !preview) Loaded += async (_, _) => await BeginInstallAsync();
    }

    /// <summary>
    /// Preview-only entry point: it shows the choices step with the running-app dialog. The
    /// dialog's result is discarded.
    /// </summary>
    public void ShowRunningDialogPreview()
    {
        if (!_preview) return;
        ChoicesHeading.Text = "Repair Branero on this PC.";
        ShowStep(1);
        _ = ShowDialogAsync(
            "Branero is still open",
            "Branero stays active beside the Windows clock after its window closes. It must close before setup can continue.",
            "Force quit and continue",
            "Not now",
            "Design preview only — no app will be closed. Save your work before force quitting in real setup.");
    }

    private void LayoutGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // On narrow or short setup windows, and in high contrast, hide the
        // visual so the instructions keep the full width.
        var compactVisual = _highContrast || e.NewSize.Width < 900 || e.NewSize.Height < 620;
        // For example, a 1000×600 window is compact because its height is under 620, so the visual
        // column collapses to zero width.
        VisualPanel.Visibility = compactVisual ? Visibility.Collapsed : Visibility.Visible;
        VisualColumn.Width = compactVisual ? new GridLength(0) : new GridLength(5, GridUnitType.Star);
    }

    private void ShowStep(int next)
    {
        // Stopping here cancels pending preview ticks whenever the step changes. The timer is
        // restarted below only when entering step 2 in preview.
        _previewTimer.Stop();
        _step = Math.Clamp(next, 0, 3);
        TourPreview.Pause();
        // The tour preview stays paused on the installing step and resumes on every other step.
        if (_step != 2) TourPreview.Resume();

        // Each step becomes its own full surface. Only one exists in the
        // layout at any time, so its vertical origin is independent of the
        // other steps' heights and the Continue button never shifts.
        FrameworkElement[] screens =
        [
            WelcomeScreen, ChoicesScreen, InstallingScreen, ReadyScreen
        ];
        for (var i = 0; i < screens.Length; i++)
            screens[i].Visibility = i == _step ? Visibility.Visible : Visibility.Collapsed;
        UninstallScreen.Visibility = Visibility.Collapsed;
        UninstallProgressScreen.Visibility = Visibility.Collapsed;
        ProgressRail.Visibility = Visibility.Visible;

        TextBlock[] markers = [StepOne, StepTwo, StepThree, StepFour];
        Border[] connectors = [LineTwo, LineThree, LineFour];
        // Markers up to and including the current step get the first colour. Connector i−1 is lit
        // once marker i is reached. For example, at step 2 the first three markers are bright,
        // LineTwo and LineThree are lit, and LineFour is dim.
        for (var i = 0; i < markers.Length; i++)
        {
            markers[i].Foreground = new SolidColorBrush(i <= _step
                ? Color.FromArgb(0xFF, 0xEA, 0xEF, 0xF5)
                : Color.FromArgb(0xFF, 0x9A, 0xA5, 0xB2));
            if (i > 0) connectors[i - 1].Background = new SolidColorBrush(i <= _step
                ? Color.FromArgb(0xFF, 0x00, 0xD4, 0xFF)
                : Color.FromArgb(0xFF, 0x37, 0x41, 0x4A));
        }

        // Back appears on choices and ready; from ready it returns to choices and skips the
        // installing step.
        BackButton.Visibility = _step is 1 or 3 ? Visibility.Visible : Visibility.Collapsed;
        PrimaryButton.Visibility = Visibility.Visible;
        // The step 2 label only shows during a real install after a failure, or in preview,
        // because the button is collapsed below otherwise.
        PrimaryButton.Content = _step switch
        {
            0 => _existingInstall ? "Review update" : "Get started",
            1 => _preview
                ? "Preview installation"
                : _repair ? "Repair Branero" : _existingInstall ? "Update Branero" : "Install Branero",
            2 => _preview ? "View completion" : "Try again",
            _ => _preview ? "Close preview" : "Finish"
        };
        // The button is hidden while a real install runs so it cannot be clicked mid-install.
        if (_step == 2 && !_preview && !_installFailed)
            PrimaryButton.Visibility = Visibility.Collapsed;
        if (_step == 2 && _installFailed)
            BackButton.Visibility = Visibility.Visible;
        // These texts and the launch checkbox only apply after a real install; the preview keeps
        // the markup defaults.
        if (_step == 3 && !_preview)
        {
            ReadyDescription.Text = "Sign in with your Branero account to see your factory. The app can remain beside the clock when its main window closes.";
            ReadyFootnote.Text = "Installed on this PC";
            LaunchAfterSetup.Visibility = Visibility.Visible;
        }

        FadeIn(screens[_step]);
        // Each entry into the preview installing step restarts the copy from the first moment.
        if (_step == 2 && _preview)
        {
            _installationMoment = 0;
            InstallStageText.Text = "Preparing Branero Control System";
            InstallDetailText.Text =
                "This preview demonstrates the setup flow. It does not change files on this PC.";
            _previewTimer.Start();
        }

        // Runs after the new screen's content is set, so the recolouring pass covers what was just
        // shown.
        if (_highContrast) ApplyHighContrast();
    }

    /// <summary>
    /// Hides every wizard screen and the progress rail. In this mode only the Primary button is
    /// offered.
    /// </summary>
    private void ShowUninstall()
    {
        _previewTimer.Stop();
        TourPreview.Pause();
        WelcomeScreen.Visibility = Visibility.Collapsed;
        ChoicesScreen.Visibility = Visibility.Collapsed;
        InstallingScreen.Visibility = Visibility.Collapsed;
        ReadyScreen.Visibility = Visibility.Collapsed;
        UninstallScreen.Visibility = Visibility.Visible;
        UninstallProgressScreen.Visibility = Visibility.Collapsed;
        ProgressRail.Visibility = Visibility.Collapsed;
        BackButton.Visibility = Visibility.Collapsed;
        PrimaryButton.Visibility = Visibility.Visible;
        PrimaryButton.Content = "Remove Branero";
        FadeIn(UninstallScreen);
        if (_highContrast) ApplyHighContrast();
    }

    /// <summary>
    /// The first two ticks swap in new copy. The third tick calls ShowStep(3), which also stops the
    /// timer.
    /// </summary>
    private void PreviewTimer_Tick(object? sender, object? e)
    {
        _installationMoment++;
        if (_installationMoment == 1)
        {
            InstallStageText.Text = "Checking Windows components";
            InstallDetailText.Text =
                "The real setup checks for WebView2 and only downloads it when this PC needs it.";
            return;
        }

        if (_installationMoment == 2)
        {
            InstallStageText.Text = "Installing the desktop app";
            InstallDetailText.Text =
                "The real setup copies Branero and creates the shortcuts you choose.";
            return;
        }

        ShowStep(3);
    }

    /// <summary>
    /// Stages 1–5 map to fixed copy; any other stage number leaves the current text unchanged.
    /// </summary>
    private void NativeStageChanged(int stage)
    {
        (string Heading, string Detail) copy = stage switch
        {
            1 => ("Preparing setup", "Checking this Windows PC before installation."),
            2 => ("Checking Windows components", "WebView2 will be downloaded only if this PC needs it."),
            3 => ("Installing Branero", "Copying the application files to this PC."),
            4 => ("Creating shortcuts", "Finishing the selected Windows shortcuts."),
            5 => ("Finishing setup", "Waiting for Windows to confirm installation completed."),
            _ => (InstallStageText.Text, InstallDetailText.Text)
        };
        InstallStageText.Text = copy.Heading;
        InstallDetailText.Text = copy.Detail;
    }

    /// <summary>
    /// In removal mode, Primary starts or retries removal until it succeeds, then exits. In install
    /// mode, step 3 exits and may launch the app first, and steps 1 and 2 run the real install.
    /// Every other case just advances one step.
    /// </summary>
    private async void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_options.Mode == InstallerMode.InteractiveUninstall)
        {
            if (_uninstallDone) Application.Current.Exit();
            else await BeginUninstallAsync();
            return;
        }

        if (_step == 3)
        {
            if (!_preview && LaunchAfterSetup.IsChecked == true &&
                !await OpenInstalledAppAsync()) return;
            Application.Current.Exit();
            return;
        }

        if (_step == 1 && !_preview)
        {
            await BeginInstallAsync();
            return;
        }

        if (_step == 2 && !_preview)
        {
            // Step 2 only shows Primary after a failed real install, so this path is the retry.
            await BeginInstallAsync();
            return;
        }

        ShowStep(_step + 1);
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // In removal mode Back is only shown, relabelled Close, after the app was removed but data
        // deletion failed, so it exits setup.
        if (_options.Mode == InstallerMode.InteractiveUninstall && _appRemoved)
        {
            Application.Current.Exit();
            return;
        }

        ShowStep(_step == 3 ? 1 : _step - 1);
    }

    private async void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_preview || _existingInstall || _window is null) return;
        // The picker needs the native window handle before it can open. A cancelled pick returns
        // null and leaves the path unchanged.
        var picker = new FolderPicker { FileTypeFilter = { "*" } };
        InitializeWithWindow.Initialize(picker, (nint)_window.ProgressWindow);
        var folder = await picker.PickSingleFolderAsync();
        if (folder is not null) InstallPath.Text = folder.Path;
    }

    private async Task BeginInstallAsync()
    {
        // Both flags are checked: the window's flag covers a running removal, and the local flag
        // covers the awaits before the window flag is set.
        if (_window is null || _window.InstallationRunning || _operationInProgress) return;
        _operationInProgress = true;
        try
        {
            if (!await EnsureBraneroClosedAsync("setup")) return;
            // For example, C:\Apps\Branero passes, but Apps\Branero and C:Apps are rejected.
            if (!Path.IsPathFullyQualified(InstallPath.Text))
            {
                await ShowNoticeAsync("Choose an install location", "Select a full Windows folder path before installing.");
                return;
            }
            // An existing install passes no directory, so the installer keeps the current
            // location.
            var options = _options with
            {
                InstallDirectory = _existingInstall ? null : InstallPath.Text,
                SkipDesktopShortcut = DesktopShortcut.IsChecked != true
            };
            // Cleared before ShowStep(2) so that ShowStep hides the Primary button for the new
            // attempt.
            _installFailed = false;
            ShowStep(2);
            // Cleared in the inner finally whether the installer succeeds, fails or throws.
            _window.InstallationRunning = true;
            try
            {
                var result = await InstallerRunner.InstallAsync(options, _window.ProgressWindow, _existingInstall);
                if (result.Success)
                {
                    ShowStep(3);
                    return;
                }

                // Failure stays on step 2 without calling ShowStep, so the error text replaces the
                // stage copy.
                _installFailed = true;
                InstallStageText.Text = "Setup did not finish";
                InstallDetailText.Text = result.Error ?? "Windows could not complete installation.";
                PrimaryButton.Content = "Try again";
                PrimaryButton.Visibility = Visibility.Visible;
                BackButton.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                _installFailed = true;
                InstallStageText.Text = "Setup did not finish";
                InstallDetailText.Text = ex.Message;
                PrimaryButton.Content = "Try again";
                PrimaryButton.Visibility = Visibility.Visible;
                BackButton.Visibility = Visibility.Visible;
            }
            finally
            {
                _window.InstallationRunning = false;
            }
        }
        finally { _operationInProgress = false; }
    }

    private async Task BeginUninstallAsync()
    {
        if (_window is null || _window.InstallationRunning || _operationInProgress) return;
        _operationInProgress = true;
        try
        {
            if (!await EnsureBraneroClosedAsync("removal")) return;
            // Data deletion is confirmed only on the first attempt; a retry after the app was
            // removed asks nothing.
            if (!_appRemoved && DeleteLocalData.IsChecked == true &&
                !await ShowDialogAsync(
                    "Delete local Branero data?",
                    "This removes local preferences and cached app data from this Windows account. Your cloud factory account is not deleted.",
                    "Delete and remove", "Cancel",
                    "Local app data cannot be restored after deletion.")) return;

            UninstallScreen.Visibility = Visibility.Collapsed;
            UninstallProgressScreen.Visibility = Visibility.Visible;
            UninstallProgressBar.Visibility = Visibility.Visible;
            PrimaryButton.Visibility = Visibility.Collapsed;
            BackButton.Visibility = Visibility.Collapsed;
            _window.InstallationRunning = true;
            try
            {
                // There are three paths: preview returns a fixed success, a retry after removal
                // only deletes local data, and otherwise the full removal runs.
                var result = _preview
                    ? new InstallerRunResult(true, 0, null, true)
                    : _appRemoved
                        ? InstallerRunner.DeleteLocalDataAfterRemoval()
                        : await InstallerRunner.UninstallAsync(DeleteLocalData.IsChecked == true);
                // Recorded before Success is checked, so a partial result (app gone, data left)
                // makes the next click run only the data deletion.
                _appRemoved = result.AppRemoved;
                if (result.Success)
                {
                    _uninstallDone = true;
                    UninstallProgressScreen.Visibility = Visibility.Collapsed;
                    ReadyScreen.Visibility = Visibility.Visible;
                    ReadyHeading.Text = "Branero has been removed.";
                    ReadyDescription.Text = DeleteLocalData.IsChecked == true
                        ? "Branero and this PC’s local app data have been removed. Your cloud factory account remains."
                        : "Branero has been removed. This PC’s local app data was kept, and your cloud factory account remains.";
                    ReadyFootnote.Text = _preview ? "Design preview only · nothing was removed" : "Removal complete";
                    LaunchAfterSetup.Visibility = Visibility.Collapsed;
                    PrimaryButton.Content = "Close";
                    PrimaryButton.Visibility = Visibility.Visible;
                    BackButton.Visibility = Visibility.Collapsed;
                    FadeIn(ReadyScreen);
                    return;
                }
                UninstallProgressBar.Visibility = Visibility.Collapsed;
                // On a partial result, Primary offers to retry deleting data and Back becomes a
                // visible Close button. On a full failure, Back stays hidden.
                UninstallProgressHeading.Text = result.AppRemoved
                    ? "Branero was removed.\nLocal data remains."
                    : "Removal did not finish.";
                UninstallDetailText.Text = result.Error ?? "Windows could not complete removal.";
                PrimaryButton.Content = result.AppRemoved ? "Try deleting data" : "Try again";
                PrimaryButton.Visibility = Visibility.Visible;
                BackButton.Content = "Close";
                BackButton.Visibility = result.AppRemoved ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // An exception leaves _appRemoved at its previous value and leaves Back collapsed.
                UninstallProgressBar.Visibility = Visibility.Collapsed;
                UninstallProgressHeading.Text = "Removal did not finish.";
                UninstallDetailText.Text = ex.Message;
                PrimaryButton.Content = "Try again";
                PrimaryButton.Visibility = Visibility.Visible;
            }
            finally
            {
                _window.InstallationRunning = false;
            }
        }
        finally { _operationInProgress = false; }
    }

    /// <summary>
    /// Returns true when removal or setup may proceed: in preview, when Branero isn't running, or
    /// after a successful force quit. Declining the dialog or a failed quit returns false.
    /// </summary>
    private async Task<bool> EnsureBraneroClosedAsync(string action)
    {
        if (_preview || !RunningBranero.IsRunning()) return true;
        if (!await ShowDialogAsync(
                "Branero is still open",
                $"Branero stays active beside the Windows clock after its window closes. It must close before {action} can continue.",
                "Force quit and continue", "Not now",
                "Save your work first. Force quitting closes Branero immediately and may lose unsaved changes.")) return false;
        PrimaryButton.IsEnabled = false;
        string? error;
        // Branero is checked again after the dialog because it may have exited while the dialog
        // was open. A non-null result from ForceQuitAsync is treated as an error message.
        try { if (!RunningBranero.IsRunning()) return true; error = await RunningBranero.ForceQuitAsync(); }
        finally { PrimaryButton.IsEnabled = true; }
        if (error is not null)
        {
            await ShowNoticeAsync("Branero could not close", error);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Has a single OK button, so the result is ignored. If another dialog is already open, no
    /// notice appears.
    /// </summary>
    private async Task ShowNoticeAsync(string title, string body)
        => await ShowDialogAsync(title, body, "OK", null, null);

    private Task<bool> ShowDialogAsync(
        string title, string body, string primary, string? secondary = null, string? warning = null)
    {
        // A request made while a dialog is open resolves to false at once, which callers treat as
        // a decline.
        if (_dialogCompletion is not null) return Task.FromResult(false);
        _dialogReturnFocus = FocusManager.GetFocusedElement(XamlRoot) as Control;
        _dialogCompletion = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        DialogTitle.Text = title;
        DialogBody.Text = body;
        DialogPrimary.Content = primary;
        DialogSecondary.Content = secondary;
        DialogSecondary.Visibility = secondary is null ? Visibility.Collapsed : Visibility.Visible;
        DialogWarningText.Text = warning ?? "";
        DialogWarningPanel.Visibility = warning is null ? Visibility.Collapsed : Visibility.Visible;
        // Only controls that are currently tab stops or enabled are recorded, so controls that
        // were already disabled stay disabled afterwards.
        RememberBackgroundTabStops(LayoutGrid);
        foreach (var control in _backgroundTabStops) control.IsTabStop = false;
        foreach (var control in _backgroundEnabledControls) control.IsEnabled = false;
        LayoutGrid.IsHitTestVisible = false;
        TourPreview.Pause();
        DialogOverlay.Visibility = Visibility.Visible;
        FadeIn(DialogCard);
        if (_highContrast) ApplyHighContrast();
        (secondary is null ? DialogPrimary : DialogSecondary).Focus(FocusState.Keyboard);
        return _dialogCompletion.Task;
    }

    private void CompleteDialog(bool confirmed)
    {
        var completion = _dialogCompletion;
        if (completion is null) return;
        // The field is cleared first, so a second click or Escape during teardown does nothing.
        _dialogCompletion = null;
        DialogOverlay.Visibility = Visibility.Collapsed;
        LayoutGrid.IsHitTestVisible = true;
        foreach (var control in _backgroundEnabledControls) control.IsEnabled = true;
        _backgroundEnabledControls.Clear();
        foreach (var control in _backgroundTabStops) control.IsTabStop = true;
        _backgroundTabStops.Clear();
        // The tour preview stays paused on the installing step, matching ShowStep.
        if (_step != 2) TourPreview.Resume();
        (_dialogReturnFocus ?? PrimaryButton).Focus(FocusState.Programmatic);
        _dialogReturnFocus = null;
        // The result is set last, after the page is interactive again.
        completion.TrySetResult(confirmed);
    }

    private void DialogPrimary_Click(object sender, RoutedEventArgs e) => CompleteDialog(true);
    private void DialogSecondary_Click(object sender, RoutedEventArgs e) => CompleteDialog(false);

    private void DialogOverlay_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape counts as declining; other keys pass through to the dialog.
        if (e.Key != Windows.System.VirtualKey.Escape) return;
        e.Handled = true;
        CompleteDialog(false);
    }

    /// <summary>
    /// Depth-first walk of the whole tree below root; controls nested inside other controls are
    /// also visited.
    /// </summary>
    private void RememberBackgroundTabStops(DependencyObject root)
    {
        if (root is Control control)
        {
            if (control.IsTabStop) _backgroundTabStops.Add(control);
            if (control.IsEnabled) _backgroundEnabledControls.Add(control);
        }
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            RememberBackgroundTabStops(VisualTreeHelper.GetChild(root, i));
    }

    /// <summary>
    /// The install directory is looked up again rather than reused from Configure. A missing
    /// directory, a missing executable or a start failure each shows a notice and returns false.
    /// </summary>
    private async Task<bool> OpenInstalledAppAsync()
    {
        var directory = InstallerRunner.InstalledDirectory();
        if (directory is null)
        {
            await ShowNoticeAsync("Branero could not open", "Windows could not find Branero’s installation folder. You can close setup and open Branero from the Start menu.");
            return false;
        }
        var executable = Path.Combine(directory, "branero-control-system.exe");
        if (!File.Exists(executable))
        {
            await ShowNoticeAsync("Branero could not open", "Windows could not find the Branero app file. Setup can be closed, then run repair from the installer.");
            return false;
        }

        try
        {
            // The process is started through the shell with the install folder as its working
            // directory.
            Process.Start(new ProcessStartInfo(executable)
            {
                UseShellExecute = true,
                WorkingDirectory = directory
            });
            return true;
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception)
        {
            await ShowNoticeAsync("Branero could not open", ex.Message);
            return false;
        }
    }

    private void FadeIn(FrameworkElement content)
    {
        // A no-op when motion is off, so content simply appears at full opacity.
        if (!_motionEnabled) return;
        // Runs a 240 ms ease-out fade of Opacity from 0 to 1, with a new storyboard on each call.
        var animation = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Duration(TimeSpan.FromMilliseconds(240)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(animation, content);
        Storyboard.SetTargetProperty(animation, "Opacity");
        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        storyboard.Begin();
    }

    /// <summary>
    /// Replaces the page's custom colours with the system background and foreground from
    /// UISettings. It also hides the visual panel whatever the window size.
    /// </summary>
    private void ApplyHighContrast()
    {
        if (!_highContrast) return;
        var settings = new UISettings();
        var background = new SolidColorBrush(settings.GetColorValue(UIColorType.Background));
        var foreground = new SolidColorBrush(settings.GetColorValue(UIColorType.Foreground));
        Background = background;
        RightPanel.Background = background;
        VisualPanel.Visibility = Visibility.Collapsed;
        VisualColumn.Width = new GridLength(0);
        RecolorText(RightPanel, foreground, background);
        DialogCard.Background = background;
        DialogCard.BorderBrush = foreground;
        RecolorText(DialogCard, foreground, background);
        // Clearing local button brushes lets the buttons fall back to their styled high-contrast
        // appearance.
        PrimaryButton.ClearValue(Button.BackgroundProperty);
        PrimaryButton.ClearValue(Button.ForegroundProperty);
        DialogPrimary.ClearValue(Button.BackgroundProperty);
        DialogPrimary.ClearValue(Button.ForegroundProperty);
        DialogSecondary.ClearValue(Button.BackgroundProperty);
        DialogSecondary.ClearValue(Button.ForegroundProperty);
    }

    /// <summary>
    /// Sets every TextBlock's foreground and every Border's background under root, recursively.
    /// </summary>
    private static void RecolorText(DependencyObject root, Brush foreground, Brush background)
    {
        if (root is TextBlock text) text.Foreground = foreground;
        if (root is Border border) border.Background = background;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            RecolorText(VisualTreeHelper.GetChild(root, i), foreground, background);
    }

    /// <summary>
    /// Each tab shows a fixed slide index: Floor shows 0, Alerts 1 and Reports 2.
    /// </summary>
    private void FloorTab_Click(object sender, RoutedEventArgs e) => TourPreview.ShowSlide(0);
    private void ReportsTab_Click(object sender, RoutedEventArgs e) => TourPreview.ShowSlide(2);
    private void AlertsTab_Click(object sender, RoutedEventArgs e) => TourPreview.ShowSlide(1);
}
