/*
 * Puts the app icon in the Windows notification area and turns drive engine events into balloon
 * tips, which are posted to the WPF dispatcher. The right-click menu is rebuilt from the saved
 * drives and their current mount state each time it opens. Clicking a drive mounts it, after a
 * license expiry check and with the cached policy applied, or unmounts it, and then refreshes the
 * Settings window. The constructor subscribes to the mount manager's events. Dispose must run to
 * detach those handlers and take the icon away.
 */
using System.Drawing;
using System.Windows;
using S3Driver.Common.Configuration;
using S3Driver.Common.Licensing;
using S3Driver.Common.Models;
using S3Driver.DriveEngine;
using WinForms = System.Windows.Forms;

namespace S3Driver.SettingsApp;

/// <summary>
/// Owns the <see cref="WinForms.NotifyIcon"/> shown in the Windows notification area.
/// The icon is the app's own brand icon loaded from Assets/AppIcon.ico via the embedded WPF resource.
/// Double-click restores the (possibly hidden) Settings window.
/// Right-click shows a context menu with mount/unmount quick toggles + Exit.
/// </summary>
public sealed class TrayIconManager : IDisposable
{
    private readonly WinForms.NotifyIcon _notifyIcon;
    private readonly MainWindow _mainWindow;
    private readonly DriveMountManager _mountManager;
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Read again on every menu rebuild, so drives saved in the Settings window show up the next
    /// time the menu opens.
    /// </summary>
    private readonly SettingsStore _settingsStore = new(null);

    public TrayIconManager(
        MainWindow mainWindow,
        DriveMountManager mountManager,
        ILicenseService licenseService)
    {
        _mainWindow = mainWindow;
        _mountManager = mountManager;
        _licenseService = licenseService;

        _notifyIcon = new WinForms.NotifyIcon
        {
            Icon = LoadAppIcon(),
            Visible = true,
            Text = Localization.Strings.Get("AppTitle"),
            ContextMenuStrip = new WinForms.ContextMenuStrip()
        };

        // Rebuild the context menu just before it opens so the mount/unmount toggle reflects the
        // current mount state.
        _notifyIcon.ContextMenuStrip.Opening += (_, _) => RebuildContextMenu();
        _notifyIcon.DoubleClick += (_, _) => ShowMainWindow();

        // Each handler wraps its UI work in Dispatcher.BeginInvoke, so the code raising the event
        // does not wait for the balloon or dialog. If Application.Current is null, the event is
        // silently dropped.
        _mountManager.ConflictDetected += OnConflictDetected;
        _mountManager.OfflineWriteQueued += OnOfflineWriteQueued;
        _mountManager.OfflineWriteSynced += OnOfflineWriteSynced;
        _mountManager.AnomalyDetected += OnAnomalyDetected;
        _mountManager.EncryptedFileBlocked += OnEncryptedFileBlocked;

        // Build the menu once at startup.
        RebuildContextMenu();
    }

    public void ShowBalloon(string title, string text, WinForms.ToolTipIcon icon = WinForms.ToolTipIcon.Warning)
    {
        // The timeout is in milliseconds, so 6000 asks for six seconds.
        _notifyIcon.ShowBalloonTip(timeout: 6000, title, text, icon);
    }

    private void OnConflictDetected(FileConflictInfo info)
    {
        Application.Current?.Dispatcher.BeginInvoke(() =>
            ShowBalloon(
                Localization.Strings.Get("ConflictBalloonTitle"),
                Localization.Strings.Format("ConflictBalloonText", info.OriginalKey, info.ConflictKey),
                WinForms.ToolTipIcon.Warning));
    }

    private void OnOfflineWriteQueued(Common.Offline.OfflineWriteInfo info)
    {
        Application.Current?.Dispatcher.BeginInvoke(() =>
            ShowBalloon(
                Localization.Strings.Get("OfflineQueuedBalloonTitle"),
                Localization.Strings.Format("OfflineQueuedBalloonText", info.Key),
                WinForms.ToolTipIcon.Warning));
    }

    private void OnOfflineWriteSynced(Common.Offline.OfflineWriteInfo info)
    {
        Application.Current?.Dispatcher.BeginInvoke(() =>
            ShowBalloon(
                Localization.Strings.Get("OfflineSyncedBalloonTitle"),
                Localization.Strings.Format("OfflineSyncedBalloonText", info.Key),
                WinForms.ToolTipIcon.Info));
    }

    private void OnAnomalyDetected(AnomalyDetectedInfo info)
    {
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            ShowBalloon(
                Localization.Strings.Get("AnomalyBalloonTitle"),
                Localization.Strings.Format("AnomalyBalloonText", info.DriveDisplayName, info.OperationCount),
                WinForms.ToolTipIcon.Error);
            // The dialog is modal inside the dispatcher callback. The drive resumes only on Yes.
            // On No it stays paused, and the tray menu then offers a resume item for it.
            var result = MessageBox.Show(
                Localization.Strings.Format("AnomalyDialogText", info.DriveDisplayName, info.OperationCount),
                Localization.Strings.Get("AnomalyDialogTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
                _mountManager.ResumeAfterAnomaly(info.DriveId);
        });
    }

    private void OnEncryptedFileBlocked(EncryptedFileBlockedInfo info)
    {
        Application.Current?.Dispatcher.BeginInvoke(() =>
            ShowBalloon(
                Localization.Strings.Get("EncryptedFileBlockedBalloonTitle"),
                Localization.Strings.Format("EncryptedFileBlockedBalloonText", info.Key, info.DriveDisplayName),
                WinForms.ToolTipIcon.Warning));
    }

    private void RebuildContextMenu()
    {
        var menu = _notifyIcon.ContextMenuStrip!;
        // Clearing first keeps items from piling up, since this runs on every menu open as well as
        // at startup.
        menu.Items.Clear();

        menu.Items.Add(CreateItem(Localization.Strings.Get("TrayOpenSettings"), (_, _) => ShowMainWindow()));
        menu.Items.Add(new WinForms.ToolStripSeparator());

        // Quick mount/unmount toggles.
        var drives = _settingsStore.Load();
        // With no saved drives, a disabled placeholder is shown so the menu still has Open
        // Settings and Exit around it.
        if (drives.Count == 0)
        {
            menu.Items.Add(CreateItem(Localization.Strings.Get("TrayNoDrives"), null, enabled: false));
        }
        else
        {
            foreach (var drive in drives)
            {
                // isMounted is captured when the menu is built, and the click handler acts on that
                // snapshot. For example, the item "E: Backups (Mounted)" unmounts E even if the
                // drive's state changed while the menu was open.
                bool isMounted = _mountManager.IsMounted(drive.Id);
                string status = isMounted
                    ? Localization.Strings.Get("DriveMounted")
                    : Localization.Strings.Get("DriveNotMounted");
                string label = $"{drive.DriveLetter}: {drive.DisplayName} ({status})";
                menu.Items.Add(CreateItem(label, (_, _) =>
                {
                    // The expiry gate applies only to mounting. An already mounted drive can
                    // always be unmounted.
                    if (!isMounted && LicenseGate.IsExpired(_licenseService))
                    {
                        ShowBalloon(
                            Localization.Strings.Get("TrayLicenseTitle"),
                            LicenseGate.ExpiredMessage,
                            WinForms.ToolTipIcon.Warning);
                        return;
                    }

                    try
                    {
                        if (isMounted) _mountManager.Unmount(drive.Id);
                        else
                        {
                            // The cached policy is loaded on each click and applied to the drive
                            // settings before they are handed to Mount.
                            LicensePolicy policy = new AppSettingsStore(null).LoadCachedPolicy();
                            _mountManager.Mount(LicensePolicyEnforcer.ApplyPolicy(drive, policy));
                        }
                        // Runs only when Mount or Unmount did not throw, so the window is not
                        // refreshed after a failure.
                        _mainWindow.RefreshMountedStates();
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged and shown as a balloon instead of escaping the
                        // WinForms click handler.
                        Serilog.Log.Error(ex, "Tray mount/unmount toggle failed for {DisplayName}", drive.DisplayName);
                        ShowBalloon(
                            Localization.Strings.Get("AppTitle"),
                            Localization.Strings.Format("TrayOperationFailed", ex.Message),
                            WinForms.ToolTipIcon.Error);
                    }
                }));

                // "Resume after anomaly" option for drives paused by the anomaly detector.
                if (isMounted && _mountManager.IsDrivePausedByAnomaly(drive.Id))
                {
                    // The four leading spaces indent this item under its drive. It appears only
                    // for a mounted drive that the anomaly detector has paused.
                    string resumeLabel = "    " + Localization.Strings.Format("TrayResumeSync", drive.DisplayName);
                    menu.Items.Add(CreateItem(resumeLabel, (_, _) => _mountManager.ResumeAfterAnomaly(drive.Id)));
                }
            }
        }

        menu.Items.Add(new WinForms.ToolStripSeparator());
        // Shuts down the whole WPF application, not just the tray icon.
        menu.Items.Add(CreateItem(Localization.Strings.Get("TrayExit"), (_, _) => System.Windows.Application.Current.Shutdown()));
    }

    private static WinForms.ToolStripMenuItem CreateItem(string text, EventHandler? onClick, bool enabled = true)
    {
        var item = new WinForms.ToolStripMenuItem(text) { Enabled = enabled };
        // A null handler leaves an item that does nothing when clicked, as used for the disabled
        // placeholder.
        if (onClick is not null) item.Click += onClick;
        return item;
    }

    private void ShowMainWindow()
    {
        // Show makes a window hidden to the tray visible, setting Normal restores it if it was
        // minimised, and Activate brings it to the front.
        _mainWindow.Show();
        _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }

    /// <summary>
    /// Load the shared brand icon from the embedded WPF resource (AppIcon.ico).
    /// </summary>
    private static Icon LoadAppIcon()
    {
        // Resolves the icon from the application's embedded resources through a pack URI rather
        // than from a file on disk.
        var resource = Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/AppIcon.ico"));
        // The resource stream is disposed once the Icon has been built from it.
        using (resource.Stream)
            return new Icon(resource.Stream);
    }

    /// <summary>
    /// Detaching the handlers stops the mount manager from calling back into a disposed icon.
    /// Hiding the icon before Dispose takes it out of the notification area straight away.
    /// </summary>
    public void Dispose()
    {
        // Detach engine events before disposing the icon.
        _mountManager.ConflictDetected -= OnConflictDetected;
        _mountManager.OfflineWriteQueued -= OnOfflineWriteQueued;
        _mountManager.OfflineWriteSynced -= OnOfflineWriteSynced;
        _mountManager.AnomalyDetected -= OnAnomalyDetected;
        _mountManager.EncryptedFileBlocked -= OnEncryptedFileBlocked;
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
    }
}
