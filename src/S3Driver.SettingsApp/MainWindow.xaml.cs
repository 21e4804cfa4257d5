/*
 * Settings window that lists drive configurations from the settings store and lets the user add,
 * edit, delete, mount and unmount them through the shared mount manager. The Drives collection is
 * both the grid's binding source and the list that PersistDrives writes back after each change.
 * Mounting, whether by click or at startup, first checks license expiry and then mounts the result
 * of applying the cached license policy, not the stored settings. Per-item IsMounted flags are set
 * here and re-synced from the manager by RefreshMountedStates.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using S3Driver.Common.Configuration;
using S3Driver.Common.Models;
using S3Driver.DriveEngine;
using S3Driver.SettingsApp.Views;
using Serilog;
using S3Driver.Common.Licensing;
using S3Driver.SettingsApp.Localization;

namespace S3Driver.SettingsApp;

public partial class MainWindow : Window
{
    private readonly DriveMountManager _mountManager;
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// The same store instance loads the list in ReloadDrives and saves it in PersistDrives.
    /// </summary>
    private readonly SettingsStore _settingsStore = new();

    public ObservableCollection<DriveListItem> Drives { get; } = new();

    public MainWindow(DriveMountManager mountManager, ILicenseService licenseService)
    {
        _mountManager = mountManager;
        _licenseService = licenseService;
        InitializeComponent();
        // Setting the window itself as DataContext lets the XAML bind to Drives.
        DataContext = this;
        ReloadDrives();
        RefreshLicenseStatus();
    }

    private void ReloadDrives()
    {
        // The list is rebuilt from scratch, so any state held on the previous items is discarded.
        Drives.Clear();
        foreach (var settings in _settingsStore.Load())
        {
            Drives.Add(new DriveListItem { Settings = settings });
        }
    }

    private void RefreshLicenseStatus()
    {
        var info = _licenseService.GetInfo();
        // Only Trial includes the remaining days; any status outside the three named ones shows
        // the unknown text.
        LicenseStatusText.Text = info.Status switch
        {
            LicenseStatus.Active => Strings.Get("LicenseStatusActive"),
            LicenseStatus.Trial => Strings.Format("LicenseStatusTrial", info.RemainingDays),
            LicenseStatus.Expired => Strings.Get("LicenseStatusExpired"),
            _ => Strings.Get("LicenseStatusUnknown")
        };
    }

    private void AddDrive_Click(object sender, RoutedEventArgs e)
    {
        // A new Guid identifies the new drive. It defaults to letter Z and the public S3 endpoint,
        // with an empty bucket and keys for the user to fill in.
        var template = new DriveMountSettings
        {
            Id = Guid.NewGuid(),
            DisplayName = Strings.Get("NewDriveDefaultName"),
            DriveLetter = 'Z',
            Connection = new S3ConnectionSettings
            {
                EndpointUrl = "https://s3.amazonaws.com",
                BucketName = string.Empty,
                AccessKey = string.Empty,
                SecretKey = string.Empty
            }
        };

        // The `as` cast hands the dialog null when the service is not a RemoteLicenseService.
        var editWindow = new DriveEditWindow(template, _mountManager, _licenseService as RemoteLicenseService) { Owner = this };
        // ShowDialog returns a nullable bool, so cancel and a plain close both leave the list
        // unchanged.
        if (editWindow.ShowDialog() != true)
        {
            return;
        }

        Drives.Add(new DriveListItem { Settings = editWindow.Result! });
        PersistDrives();
    }

    private void EditDrive_Click(object sender, RoutedEventArgs e)
    {
        if (DriveGrid.SelectedItem is not DriveListItem item)
        {
            MessageBox.Show(this, Strings.Get("SelectDriveToEdit"), Strings.Get("MsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Mounted drives must be unmounted before editing, which is why the replacement item below
        // needs no mounted state.
        if (item.IsMounted)
        {
            MessageBox.Show(this, Strings.Get("CannotEditMounted"), Strings.Get("MsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var editWindow = new DriveEditWindow(item.Settings, _mountManager, _licenseService as RemoteLicenseService) { Owner = this };
        if (editWindow.ShowDialog() != true)
        {
            return;
        }

        var index = Drives.IndexOf(item);
        // Replacing at the same index keeps the row's position in the grid and in the saved order.
        Drives[index] = new DriveListItem { Settings = editWindow.Result! };
        PersistDrives();
    }

    private void DeleteDrive_Click(object sender, RoutedEventArgs e)
    {
        if (DriveGrid.SelectedItem is not DriveListItem item)
        {
            MessageBox.Show(this, Strings.Get("SelectDriveToDelete"), Strings.Get("MsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (item.IsMounted)
        {
            MessageBox.Show(this, Strings.Get("CannotDeleteMounted"), Strings.Get("MsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 削除対象は明示的に選択された行 1 件のみ - 全件削除などは行わない。
        var result = MessageBox.Show(
            this,
            Strings.Format("ConfirmDeleteDrive", item.DisplayName),
            Strings.Get("MsgBoxTitle"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // Removing before persisting means the saved list no longer contains the drive.
        Drives.Remove(item);
        PersistDrives();
    }

    private void Mount_Click(object sender, RoutedEventArgs e)
    {
        if (DriveGrid.SelectedItem is not DriveListItem item)
        {
            return;
        }

        if (item.IsMounted)
        {
            return;
        }

        // Expiry is read from the service's current info when the button is clicked.
        if (LicenseGate.IsExpired(_licenseService))
        {
            MessageBox.Show(this, LicenseGate.ExpiredMessage, Strings.Get("MsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The policy comes from the last cached copy rather than a live fetch.
            var policy = new AppSettingsStore().LoadCachedPolicy();
            var effective = LicensePolicyEnforcer.ApplyPolicy(item.Settings, policy);
            _mountManager.Mount(effective);
            // The flag is set only after Mount returns; if it throws, the item stays unmounted and
            // the error is logged and shown to the user.
            item.IsMounted = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to mount {DisplayName}", item.DisplayName);
            MessageBox.Show(this, Strings.Format("MountFailed", ex.Message), Strings.Get("MsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Invoked by <c>App</c> on launch so drives flagged "mount on startup"
    /// come back automatically.</summary>
    public void MountDrivesFlaggedForStartup()
    {
        // When the license is expired, no startup mounts happen and no message is shown.
        if (LicenseGate.IsExpired(_licenseService))
        {
            return;
        }

        // Apply the most recent cached policy.
        var cachedPolicy = new AppSettingsStore().LoadCachedPolicy();
        // Each drive is tried on its own, so one failure is only logged and the loop continues
        // with the rest.
        foreach (var item in Drives)
        {
            // マウント済みドライブの再マウントは行わない。
            if (!item.Settings.MountOnStartup || _mountManager.IsMounted(item.Settings.Id))
            {
                continue;
            }

            try
            {
                var effective = LicensePolicyEnforcer.ApplyPolicy(item.Settings, cachedPolicy);
                _mountManager.Mount(effective);
                item.IsMounted = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Startup auto-mount failed for {DisplayName}", item.DisplayName);
            }
        }
    }

    /// <summary>Reconciles the UI with the mount manager after code outside this window
    /// (e.g. license-expiry enforcement) has mounted or unmounted drives.</summary>
    public void RefreshMountedStates()
    {
        foreach (var item in Drives)
        {
            // The flag is taken from the manager for every item, which corrects it in both
            // directions after external mounts or unmounts.
            item.IsMounted = _mountManager.IsMounted(item.Settings.Id);
        }
    }

    private void Unmount_Click(object sender, RoutedEventArgs e)
    {
        if (DriveGrid.SelectedItem is not DriveListItem item)
        {
            return;
        }

        if (!item.IsMounted)
        {
            // マウント済み以外を取り出そうとしたら何もせず終了する。
            return;
        }

        // 未完了のアップロードがあれば取り出しを確認する。
        var inFlight = _mountManager.GetInFlightUploadCount(item.Settings.Id);
        // The confirmation defaults to No, so pressing Enter keeps the drive mounted while uploads
        // are still running.
        if (inFlight > 0)
        {
            var confirm = MessageBox.Show(
                this,
                Strings.Format("UnmountWhileUploading", inFlight),
                Strings.Get("MsgBoxTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // The flag is cleared only after the unmount call returns.
        _mountManager.Unmount(item.Settings.Id);
        item.IsMounted = false;
    }

    private void LoggingSettings_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new LoggingSettingsWindow { Owner = this };
        dialog.ShowDialog();
    }

    private void License_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new LicenseWindow(_licenseService) { Owner = this };
        dialog.ShowDialog();
        // The status text is refreshed after the dialog closes, so any license change made there
        // shows up.
        RefreshLicenseStatus();
    }

    private void Language_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new LanguageWindow { Owner = this };
        dialog.ShowDialog();
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AboutWindow { Owner = this };
        dialog.ShowDialog();
    }

    private void FileLink_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new FileLinkWindow { Owner = this };
        dialog.ShowDialog();
    }

    private void Usage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new UsageWindow(_mountManager) { Owner = this };
        dialog.ShowDialog();
    }

    private void VersionHistory_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new VersionHistoryWindow { Owner = this };
        dialog.ShowDialog();
    }

    private void ShareLinkManager_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ShareLinkManagerWindow { Owner = this };
        dialog.ShowDialog();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        // This is the only way this window ends the process. App.OnExit then stops the timer and
        // disposes the managers.
        Application.Current.Shutdown();
    }

    /// <summary>設定値を保存する。</summary>
    private void PersistDrives()
    {
        // The whole list is written each time, and ToList takes a snapshot of the settings in
        // their current order.
        _settingsStore.Save(Drives.Select(d => d.Settings).ToList());
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Outside explicit-shutdown mode the window closes normally; otherwise closing
        // (close button, Alt+F4) means "hide to the tray" and keeps mounted drives alive.
        if (Application.Current.ShutdownMode != ShutdownMode.OnExplicitShutdown)
        {
            base.OnClosing(e);
            return;
        }

        // Cancelling the close and hiding the window keeps the process and any mounted drives
        // running.
        e.Cancel = true;
        Hide();
    }
}
