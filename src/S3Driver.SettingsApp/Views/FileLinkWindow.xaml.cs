/*
 * Lets the user pick a saved drive, browse its S3 keys as folders, choose one file and create a
 * time-limited shareable link for it. Picking a drive replaces the S3 client and resets the folder
 * to the root. LoadFolder lists the current prefix and is run again by the Up button and by
 * double-clicking a folder. Choosing a file enables Generate, which shows the link and, when a
 * drive is known, records it in the share-link store. The handlers share the client, current
 * prefix and selected key, and the client is disposed when the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using Serilog;
using S3Driver.Common.Configuration;
using S3Driver.Common.S3;
using S3Driver.Common.Sharing;

namespace S3Driver.SettingsApp.Views;

public partial class FileLinkWindow : Window
{
    private readonly SettingsStore _settingsStore = new();
    private readonly ShareLinkStore _shareLinkStore = new();
    /// <summary>
    /// Replaced on every drive change and disposed before being dropped, and disposed again on
    /// close.
    /// </summary>
    private S3StorageClient? _client;
    private S3Driver.Common.Models.DriveMountSettings? _selectedDrive;
    /// <summary>
    /// Empty means the bucket root; otherwise it ends with '/', as both Up and double-click set it.
    /// </summary>
    private string _currentPrefix = string.Empty;
    private string? _selectedKey;

    /// <summary>
    /// ドライブ選択肢の公開表現 (コンボボックスのItem)。
    /// DriveMountSettings全体をItemとすると、ToStringが未オーバーライドのため型名が
    /// 表示されてしまう。
    /// </summary>
    private sealed class DriveOption
    {
        public required string DisplayName { get; init; }
        public required S3Driver.Common.Models.DriveMountSettings Settings { get; init; }
    }

    /// <summary>
    /// S3の疑似フォルダ/ファイルを表すブラウザ項目。
    /// </summary>
    private sealed class BrowserItem
    {
        public required string Name { get; init; }
        public required string Key { get; init; }
        public required bool IsFolder { get; init; }
        public override string ToString() => (IsFolder ? "📁 " : "📄 ") + Name;
    }

    public FileLinkWindow()
    {
        InitializeComponent();

        // ドライブ選択肢は保存済み設定から生成する。
        var options = _settingsStore.Load()
            .Select(d => new DriveOption
            {
                DisplayName = $"{d.DriveLetter}: {d.DisplayName}",
                Settings = d,
            })
            .ToList();
        DriveBox.ItemsSource = options;
        // With no saved drives nothing is selected, no client is created and the list stays empty.
        if (options.Count > 0)
        {
            DriveBox.SelectedIndex = 0;
        }
    }

    private void DriveBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DriveBox.SelectedItem is not DriveOption option)
        {
            return;
        }

        // The previous drive's client is disposed before it is replaced.
        _client?.Dispose();
        _client = new S3StorageClient(option.Settings.Connection);
        _selectedDrive = option.Settings;
        _currentPrefix = string.Empty;
        LoadFolder();
    }

    private async void LoadFolder()
    {
        if (_client is null)
        {
            return;
        }

        // The old selection and link are cleared before listing, so Generate can't use a file from
        // the previous folder while the new one loads.
        PathText.Text = "/" + _currentPrefix;
        SelectedFileText.Text = string.Empty;
        _selectedKey = null;
        GenerateButton.IsEnabled = false;
        LinkText.Text = string.Empty;
        ItemsList.ItemsSource = null;

        // These copies are compared with the fields after the await to detect a drive or folder
        // change made during the listing.
        var client = _client;
        var prefix = _currentPrefix;
        try
        {
            var objects = await _client.ListObjectsAsync(_currentPrefix);
            // A listing that a later drive or folder has replaced is dropped.
            if (client != _client || prefix != _currentPrefix) return;
            // Descending on IsPrefix puts folders before files, then each group sorts by key. Name
            // is the last path segment: "docs/sub/" becomes "docs/sub" and then "sub", and
            // "docs/a.txt" becomes "a.txt".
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
            Log.Error(ex, "Failed to list objects under {Prefix}", _currentPrefix);
            MessageBox.Show(this, S3Driver.SettingsApp.Localization.Strings.Format("ListingFailed", ex.Message),
                S3Driver.SettingsApp.Localization.Strings.Get("MsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Up_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_currentPrefix))
        {
            return;
        }

        // Goes up one level: "a/b/" trims to "a/b", the last slash is at index 1 and the result is
        // "a/". "a/" trims to "a", has no slash and gives the root.
        var trimmed = _currentPrefix.TrimEnd('/');
        var slash = trimmed.LastIndexOf('/');
        _currentPrefix = slash < 0 ? string.Empty : trimmed[..(slash + 1)];
        LoadFolder();
    }

    private void ItemsList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ItemsList.SelectedItem is not BrowserItem item || !item.IsFolder)
        {
            return;
        }

        // A '/' is appended when missing so the prefix keeps the folder form that Up relies on.
        _currentPrefix = item.Key.EndsWith('/') ? item.Key : item.Key + "/";
        LoadFolder();
    }

    private void ItemsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a file enables Generate; a folder or an empty selection clears it.
        if (ItemsList.SelectedItem is BrowserItem item && !item.IsFolder)
        {
            _selectedKey = item.Key;
            SelectedFileText.Text = item.Key;
            GenerateButton.IsEnabled = true;
        }
        else
        {
            _selectedKey = null;
            SelectedFileText.Text = string.Empty;
            GenerateButton.IsEnabled = false;
        }

        // Any selection change clears the shown link and warning, so a visible link always belongs
        // to the selected file.
        LinkText.Text = string.Empty;
        EncryptionWarningText.Visibility = Visibility.Collapsed;
    }

    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        if (_client is null || _selectedKey is null)
        {
            return;
        }

        // The chosen expiry item's Tag holds an hour count as text; a Tag of "24" gives a 24-hour
        // link and a stored expiry 24 hours from now.
        var hours = int.Parse((string)((ComboBoxItem)ExpiryBox.SelectedItem).Tag);
        var useHttp = UseHttpBox.IsChecked == true;
        // The key is taken once, so the stored entry names the file the link was made for.
        var key = _selectedKey;

        try
        {
            var url = await _client.GetShareableLinkAsync(
                key,
                TimeSpan.FromHours(hours),
                useHttp);
            LinkText.Text = url;
            // The warning is shown only when the selected drive has client-side encryption
            // enabled.
            EncryptionWarningText.Visibility = _selectedDrive?.ClientEncryption.Enabled == true
                ? Visibility.Visible
                : Visibility.Collapsed;

            // The entry is stored only after the link call succeeds. Its expiry is measured from
            // the moment the link returns, so it can fall slightly after the link's own expiry.
            if (_selectedDrive is not null)
            {
                _shareLinkStore.Add(new ShareLinkEntry
                {
                    DriveId = _selectedDrive.Id,
                    DriveDisplayName = _selectedDrive.DisplayName,
                    Key = key,
                    Url = url,
                    ExpiresAtUtc = DateTime.UtcNow.AddHours(hours),
                });
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to generate shareable link for {Key}", key);
            MessageBox.Show(this, S3Driver.SettingsApp.Localization.Strings.Format("LinkGenerationFailed", ex.Message),
                S3Driver.SettingsApp.Localization.Strings.Get("MsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // With no link shown, nothing is copied.
        if (!string.IsNullOrEmpty(LinkText.Text))
        {
            Clipboard.SetText(LinkText.Text);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // Releases the client of the drive selected last.
        _client?.Dispose();
        base.OnClosed(e);
    }
}
