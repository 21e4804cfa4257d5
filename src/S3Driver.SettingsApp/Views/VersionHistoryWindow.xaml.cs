/*
 * Lets the user pick a configured drive, browse its bucket by key prefix, list a file's stored
 * versions and restore an older one. Choosing a drive replaces the client and returns to the root.
 * Loading a folder clears the file and version panes, and selecting a file lists its versions. The
 * handlers share _client, _currentPrefix and _selectedKey. The async handlers compare captured
 * state after each await and drop results that have gone stale.
 */
using System.Windows;
using System.Windows.Controls;
using S3Driver.Common.Configuration;
using S3Driver.Common.Models;
using S3Driver.Common.S3;
using S3Driver.SettingsApp.Localization;
using Serilog;

namespace S3Driver.SettingsApp.Views;

public partial class VersionHistoryWindow : Window
{
    // Pick a configured drive, then browse its folders and list the versions of a file so one
    // can be restored. The browser works directly against the bucket.
    private readonly SettingsStore _settingsStore = new();
    /// <summary>
    /// Null until a drive is chosen; the loading and restore handlers return early while it is
    /// null.
    /// </summary>
    private S3StorageClient? _client;
    // Prefix of the current folder. Empty is the root; otherwise it always ends in "/".
    private string _currentPrefix = string.Empty;
    /// <summary>
    /// Key of the selected file. It is null when a folder or nothing is selected, and Restore_Click
    /// requires it.
    /// </summary>
    private string? _selectedKey;

    public VersionHistoryWindow()
    {
        InitializeComponent();

        // Each saved drive becomes an option labelled as its letter, a colon and its display name;
        // the first one is preselected when any exist.
        var drives = _settingsStore.Load()
            .Select(d => new DriveOption { DisplayName = $"{d.DriveLetter}: {d.DisplayName}", Settings = d })
            .ToList();
        DriveBox.ItemsSource = drives;
        if (drives.Count > 0)
        {
            DriveBox.SelectedIndex = 0;
        }
    }

    private void DriveBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DriveBox.SelectedItem is not DriveOption drive)
        {
            return;
        }

        // The old client is disposed before it is replaced. A listing from it that finishes later
        // is dropped by the stale check in LoadFolder.
        _client?.Dispose();
        _client = new S3StorageClient(drive.Settings.Connection);
        _currentPrefix = string.Empty;
        LoadFolder();
    }

    private async void LoadFolder()
    {
        if (_client is null)
        {
            return;
        }

        // For the prefix "docs/reports/" the path shows as "/docs/reports/", and at the root it
        // shows as "/".
        PathText.Text = "/" + _currentPrefix;
        SelectedFileText.Text = string.Empty;
        _selectedKey = null;
        VersionGrid.ItemsSource = null;
        RestoreButton.IsEnabled = false;
        StatusText.Text = string.Empty;

        // Captured before the await so the result can be checked against the state current when it
        // arrives.
        var client = _client;
        var prefix = _currentPrefix;
        try
        {
            // Folders first, then files, each sorted by key.
            // Only the last path segment is shown as the item name; the full Key is kept.
            var objects = await _client.ListObjectsAsync(_currentPrefix);
            // A listing that a later drive or folder has replaced is dropped.
            if (client != _client || prefix != _currentPrefix) return;
            // Sorting descending on IsPrefix puts folders (true) first. Name example:
            // "docs/reports/" trims to "docs/reports", giving "reports"; "docs/a.txt" gives
            // "a.txt".
            ItemsList.ItemsSource = objects
                .OrderByDescending(i => i.IsPrefix)
                .ThenBy(i => i.Key)
                .Select(i => new BrowserItem
                {
                    Name = i.Key.TrimEnd('/').Split('/').Last(),
                    Key = i.Key,
                    IsFolder = i.IsPrefix,
                })
                .ToList();
        }
        catch (Exception ex)
        {
            // On failure the previous folder's items remain in the list.
            Log.Error(ex, "Failed to list objects under {Prefix}", _currentPrefix);
            MessageBox.Show(this, Strings.Format("ListingFailed", ex.Message),
                            Strings.Get("MsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Up_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_currentPrefix))
        {
            return; // Already at the root.
        }

        // Example: "docs/reports/" trims to "docs/reports", the last slash is at index 4, and the
        // result is "docs/". "docs/" trims to "docs", which has no slash, so the result is the
        // root.
        var trimmed = _currentPrefix.TrimEnd('/');
        var slash = trimmed.LastIndexOf('/');
        _currentPrefix = slash < 0 ? string.Empty : trimmed[..(slash + 1)];
        LoadFolder();
    }

    private void ItemsList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Double-clicking a file does nothing; restores always go through the explicit button.
        if (ItemsList.SelectedItem is not BrowserItem item || !item.IsFolder)
        {
            return;
        }

        // Keeps the trailing-slash rule for _currentPrefix.
        _currentPrefix = item.Key.EndsWith('/') ? item.Key : item.Key + "/";
        LoadFolder();
    }

    private async void ItemsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Runs on every selection change, including when LoadFolder replaces the item list.
        VersionGrid.ItemsSource = null;
        RestoreButton.IsEnabled = false;
        StatusText.Text = string.Empty;

        if (ItemsList.SelectedItem is not BrowserItem item || item.IsFolder || _client is null)
        {
            _selectedKey = null;
            SelectedFileText.Text = string.Empty;
            return;
        }

        _selectedKey = item.Key;
        SelectedFileText.Text = item.Key;

        try
        {
            var versions = await _client.ListVersionsAsync(item.Key);
            // Versions of a file that is no longer selected are dropped.
            if (ItemsList.SelectedItem != item) return;
            if (versions.Count == 0)
            {
                // No version history available for this object.
                StatusText.Text = Strings.Get("VersionHistoryNotAvailable");
                return;
            }

            // Timestamps are shown in local time. Example sizes: 1572864 bytes show as "1.50 MB".
            VersionGrid.ItemsSource = versions.Select(v => new VersionRow
            {
                VersionId = v.VersionId,
                ModifiedDisplay = v.LastModified.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                SizeDisplay = FormatBytes(v.Size),
                CurrentDisplay = v.IsLatest ? Strings.Get("VersionCurrentLabel") : string.Empty,
                IsLatest = v.IsLatest
            }).ToList();
        }
        catch (Exception ex)
        {
            // Version errors go to the status line, not a message box.
            Log.Error(ex, "Failed to list versions for {Key}", item.Key);
            StatusText.Text = Strings.Format("VersionListFailed", ex.Message);
        }
    }

    private void VersionGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The current version cannot be restored, so the button is enabled only for an older row.
        RestoreButton.IsEnabled = VersionGrid.SelectedItem is VersionRow row && !row.IsLatest;
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (_client is null || _selectedKey is null || VersionGrid.SelectedItem is not VersionRow row)
        {
            return;
        }

        var confirm = MessageBox.Show(
            this,
            Strings.Format("VersionRestoreConfirm", _selectedKey, row.ModifiedDisplay),
            Strings.Get("MsgBoxTitle"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // The selection handler ignores its arguments. It clears StatusText before its first
            // await, so the done message set below stays visible.
            await _client.RestoreVersionAsync(_selectedKey, row.VersionId);

            // Refresh the version list so the restored version shows as current.
            ItemsList_SelectionChanged(this, null!);
            StatusText.Text = Strings.Get("VersionRestoreDone");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to restore version {VersionId} of {Key}", row.VersionId, _selectedKey);
            StatusText.Text = Strings.Format("VersionRestoreFailed", ex.Message);
        }
    }

    private static string FormatBytes(long bytes)
    {
        // Example: 512000 bytes is under 1 MB, so it shows as "500.00 KB".
        var mb = bytes / 1024.0 / 1024.0;
        return mb >= 1 ? $"{mb:F2} MB" : $"{bytes / 1024.0:F2} KB";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // Earlier clients were disposed on drive change, so only the current one is left here.
        _client?.Dispose();
        base.OnClosed(e);
    }

    private sealed class DriveOption
    {
        public required string DisplayName { get; init; }
        public required DriveMountSettings Settings { get; init; }
    }

    private sealed class BrowserItem
    {
        public required string Name { get; init; }
        public required string Key { get; init; }
        public required bool IsFolder { get; init; }
        /// <summary>
        /// Adds a folder or file icon in front of Name for display.
        /// </summary>
        public override string ToString() => (IsFolder ? "📁 " : "📄 ") + Name;
    }

    private sealed class VersionRow
    {
        public required string VersionId { get; init; }
        public required string ModifiedDisplay { get; init; }
        public required string SizeDisplay { get; init; }
        public required string CurrentDisplay { get; init; }
        /// <summary>
        /// Not required, so it defaults to false.
        /// </summary>
        public bool IsLatest { get; init; }
    }
}
