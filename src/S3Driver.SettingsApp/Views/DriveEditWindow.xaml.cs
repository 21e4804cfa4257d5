/*
 * A WPF dialog that edits one drive's mount settings. The constructor fills every control from an
 * existing DriveMountSettings, and the click handlers show or hide dependent fields as checkboxes
 * and combo boxes change. Ok_Click checks the input, builds a new settings object in Result and
 * may report the passphrase for escrow before it closes the dialog. An optional mount manager lets
 * the window show and resume an anomaly pause and read live cache statistics. Test-connection and
 * clear-cache buttons act on the values typed so far and leave Result alone.
 */
using System.IO;
using System.Windows;
using S3Driver.Common.Models;
using S3Driver.SettingsApp.Localization;

namespace S3Driver.SettingsApp.Views;

public partial class DriveEditWindow : Window
{
    /// <summary>
    /// Identity of the drive being edited. It is copied into Result on OK and also keys the
    /// anomaly-pause lookup, the cache-stats lookup and the cache folder name.
    /// </summary>
    private readonly Guid _id;
    /// <summary>
    /// Optional. When it is null, the anomaly pause notice never appears and cache statistics are
    /// read from a newly created store.
    /// </summary>
    private readonly S3Driver.DriveEngine.DriveMountManager? _mountManager;
    private readonly S3Driver.Common.Licensing.RemoteLicenseService? _licenseService;
    /// <summary>
    /// Salt loaded from the existing settings. When present, Ok_Click reuses it unchanged, so a
    /// saved salt is never replaced by a new one from this dialog.
    /// </summary>
    private string? _existingEncryptionSaltBase64;

    /// <summary>
    /// Stays null until Ok_Click passes every check. Callers read it after the dialog returns true.
    /// </summary>
    public DriveMountSettings? Result { get; private set; }

    /// <summary>
    /// The order matters. Controls must exist (InitializeComponent) before the handler is attached
    /// and values are loaded. Stats and pause state are refreshed last so they reflect the current
    /// manager state.
    /// </summary>
    public DriveEditWindow(
        DriveMountSettings existing,
        S3Driver.DriveEngine.DriveMountManager? mountManager = null,
        S3Driver.Common.Licensing.RemoteLicenseService? licenseService = null)
    {
        InitializeComponent();
        _id = existing.Id;
        _mountManager = mountManager;
        _licenseService = licenseService;
        // Attached before LoadFrom sets EncryptionModeBox.SelectedIndex, so the KMS and
        // customer-key fields follow later selection changes. LoadFrom also calls the update
        // method directly at its end.
        EncryptionModeBox.SelectionChanged += EncryptionModeBox_SelectionChanged;
        LoadFrom(existing);
        RefreshCacheStats();
        RefreshAnomalyPauseState();
    }

    /// <summary>
    /// Copies every setting into its control, then runs each visibility update. Assigning IsChecked
    /// in code does not raise the Click handlers, so the dependent fields would otherwise keep
    /// their XAML state.
    /// </summary>
    private void LoadFrom(DriveMountSettings settings)
    {
        DisplayNameBox.Text = settings.DisplayName;
        DriveLetterBox.Text = settings.DriveLetter.ToString();
        EndpointBox.Text = settings.Connection.EndpointUrl;
        BucketBox.Text = settings.Connection.BucketName;
        AccessKeyBox.Text = settings.Connection.AccessKey;
        SecretKeyBox.Password = settings.Connection.SecretKey;
        RegionBox.Text = settings.Connection.Region ?? string.Empty;
        // Only V2 maps to index 1, and every other signature version shows as index 0. Ok_Click
        // casts the index straight back to the enum.
        SignatureVersionBox.SelectedIndex = settings.Connection.SignatureVersion == SignatureVersion.V2 ? 1 : 0;
        UseTlsBox.IsChecked = settings.Connection.UseTls;
        ReadOnlyBox.IsChecked = settings.ReadOnly;
        FixedDiskBox.IsChecked = settings.ShowAsFixedDisk;
        MountOnStartupBox.IsChecked = settings.MountOnStartup;

        // Storage class and encryption mode convert between enum values and combo indices by a
        // plain int cast in both directions. The combo items must therefore stay in the same order
        // as the enum members.
        StorageClassBox.SelectedIndex = (int)settings.Connection.StorageClass;
        EncryptionModeBox.SelectedIndex = (int)settings.Connection.Encryption.Mode;
        KmsKeyBox.Text = settings.Connection.Encryption.KmsKeyId ?? string.Empty;
        CustomerKeyBox.Text = settings.Connection.Encryption.CustomerProvidedKeyBase64 ?? string.Empty;

        TransferAccelerationBox.IsChecked = settings.Connection.Transfer.TransferAccelerationEnabled;
        Md5CheckBox.IsChecked = settings.Connection.Transfer.VerifyMd5Integrity;
        SameRegionEc2Box.IsChecked = settings.Connection.Transfer.SameRegionEc2Enabled;
        MaxUploadsBox.Text = settings.Connection.Transfer.MaxConcurrentUploads.ToString();
        MultipartBox.IsChecked = settings.Connection.Transfer.MultipartUploadEnabled;
        MultipartThresholdBox.Text = settings.Connection.Transfer.MultipartThresholdMB.ToString();
        MaxDownloadsBox.Text = settings.Connection.Transfer.MaxConcurrentDownloads.ToString();

        ProxyEnabledBox.IsChecked = settings.Connection.Proxy?.Enabled ?? false;
        ProxyHostBox.Text = settings.Connection.Proxy?.Host ?? string.Empty;
        // A missing proxy section shows port 8080, so the port box still parses when Ok_Click
        // validates it.
        ProxyPortBox.Text = (settings.Connection.Proxy?.Port ?? 8080).ToString();
        ProxyUserBox.Text = settings.Connection.Proxy?.Username ?? string.Empty;
        ProxyPassBox.Password = settings.Connection.Proxy?.Password ?? string.Empty;

        UploadLimitBox.Text = settings.Bandwidth.UploadLimitKBps.ToString();
        DownloadLimitBox.Text = settings.Bandwidth.DownloadLimitKBps.ToString();

        CacheEnabledBox.IsChecked = settings.Cache.Enabled;
        CacheMaxSizeBox.Text = settings.Cache.MaxSizeMB.ToString();
        EncryptionEnabledBox.IsChecked = settings.ClientEncryption.Enabled;
        EncryptionPassphraseBox.Password = settings.ClientEncryption.Passphrase ?? string.Empty;
        // The status text only reports whether a salt exists; the salt value itself is never
        // shown.
        _existingEncryptionSaltBase64 = settings.ClientEncryption.SaltBase64;
        EncryptionSaltStatusText.Text = string.IsNullOrEmpty(_existingEncryptionSaltBase64)
            ? Strings.Get("EncryptionNotYetSet")
            : Strings.Get("EncryptionAlreadySet");

        EscrowEnabledBox.IsChecked = settings.ClientEncryption.EscrowEnabled;
        AnomalyEnabledBox.IsChecked = settings.Anomaly.Enabled;
        AnomalyMaxOpsBox.Text = settings.Anomaly.MaxOperationsPerWindow.ToString();
        AnomalyWindowBox.Text = settings.Anomaly.WindowSeconds.ToString();

        UpdateEncryptionFieldVisibility();
        UpdateProxyFieldVisibility();
        UpdateCacheFieldVisibility();
        UpdateEncryptionSectionVisibility();
        UpdateAnomalySectionVisibility();
    }

    private void EncryptionEnabledBox_Click(object sender, RoutedEventArgs e) => UpdateEncryptionSectionVisibility();

    /// <summary>
    /// Hides the passphrase, the salt status and the escrow controls whenever client encryption is
    /// unchecked. Escrow additionally depends on the edition.
    /// </summary>
    private void UpdateEncryptionSectionVisibility()
    {
        var requested = EncryptionEnabledBox.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
        EncryptionPassphraseLabel.Visibility = EncryptionPassphraseBox.Visibility = requested;
        EncryptionSaltStatusText.Visibility = requested;

        // The Personal edition never sees the escrow control,
        // regardless of the user's EncryptionEnabledBox state.
        EscrowEnabledBox.Visibility = EscrowExplanationText.Visibility = EditionInfo.IsPersonal
            ? Visibility.Collapsed
            : requested;
    }

    private void AnomalyEnabledBox_Click(object sender, RoutedEventArgs e) => UpdateAnomalySectionVisibility();

    private void UpdateAnomalySectionVisibility()
    {
        var visibility = AnomalyEnabledBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        AnomalyMaxOpsLabel.Visibility = AnomalyMaxOpsBox.Visibility = visibility;
        AnomalyWindowLabel.Visibility = AnomalyWindowBox.Visibility = visibility;
    }

    /// <summary>
    /// This only ever switches the notice and the resume button on. When the drive is not paused,
    /// both keep whatever state the XAML gives them.
    /// </summary>
    private void RefreshAnomalyPauseState()
    {
        if (_mountManager is not null && _mountManager.IsDrivePausedByAnomaly(_id))
        {
            AnomalyPausedText.Text = Strings.Get("AnomalyPausedNotice");
            ResumeAnomalyButton.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// The text and button change even when no manager is present, in which case nothing is
    /// actually resumed.
    /// </summary>
    private void ResumeAnomaly_Click(object sender, RoutedEventArgs e)
    {
        _mountManager?.ResumeAfterAnomaly(_id);
        AnomalyPausedText.Text = Strings.Get("AnomalyResumed");
        ResumeAnomalyButton.Visibility = Visibility.Collapsed;
    }

    private void EncryptionModeBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => UpdateEncryptionFieldVisibility();

    /// <summary>
    /// The selected index is read as a ServerSideEncryptionMode. The KMS key field appears only for
    /// SseKms, the customer key field only for SseCustomerKey, and both are hidden for any other
    /// mode.
    /// </summary>
    private void UpdateEncryptionFieldVisibility()
    {
        var mode = (ServerSideEncryptionMode)EncryptionModeBox.SelectedIndex;
        KmsKeyLabel.Visibility = KmsKeyBox.Visibility = mode == ServerSideEncryptionMode.SseKms ? Visibility.Visible : Visibility.Collapsed;
        CustomerKeyLabel.Visibility = CustomerKeyBox.Visibility = mode == ServerSideEncryptionMode.SseCustomerKey ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ProxyEnabledBox_Click(object sender, RoutedEventArgs e) => UpdateProxyFieldVisibility();

    private void UpdateProxyFieldVisibility()
    {
        var visibility = ProxyEnabledBox.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
        ProxyHostLabel.Visibility = ProxyHostBox.Visibility = visibility;
        ProxyPortLabel.Visibility = ProxyPortBox.Visibility = visibility;
        ProxyUserLabel.Visibility = ProxyUserBox.Visibility = visibility;
        ProxyPassLabel.Visibility = ProxyPassBox.Visibility = visibility;
    }

    private void CacheEnabledBox_Click(object sender, RoutedEventArgs e) => UpdateCacheFieldVisibility();

    /// <summary>
    /// This disables the threshold controls rather than hiding them, so the last typed value stays
    /// visible. Ok_Click ignores that value while multipart is off.
    /// </summary>
    private void Multipart_Changed(object sender, RoutedEventArgs e)
    {
        var enabled = MultipartBox.IsChecked == true;
        MultipartThresholdBox.IsEnabled = enabled;
        MultipartThresholdLabel.IsEnabled = enabled;
        MultipartThresholdHint.IsEnabled = enabled;
    }

    private void UpdateCacheFieldVisibility()
    {
        var visibility = CacheEnabledBox.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
        CacheMaxSizeLabel.Visibility = CacheMaxSizeBox.Visibility = visibility;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure shows a warning and returns, leaving
    /// Result null. The order is: required text, numeric fields, multipart range, passphrase,
    /// bucket policy. The method is async void because it may await the escrow report before
    /// closing.
    /// </summary>
    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The drive letter must be exactly one ASCII letter: "e" passes and is upper-cased later,
        // while "E:" or "1" fail.
        if (string.IsNullOrWhiteSpace(DisplayNameBox.Text)
            || DriveLetterBox.Text.Length != 1 || !char.IsAsciiLetter(DriveLetterBox.Text[0])
            || string.IsNullOrWhiteSpace(EndpointBox.Text)
            || string.IsNullOrWhiteSpace(BucketBox.Text)
            || string.IsNullOrWhiteSpace(AccessKeyBox.Text))
        {
            MessageBox.Show(this, Strings.Get("DriveEditRequiredFields"), Strings.Get("MsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Every numeric box must parse, including fields in hidden sections such as cache size,
        // anomaly limits and proxy port. Limits: concurrency, cache size and anomaly values must
        // be at least 1, bandwidth limits at least 0, and the proxy port has no range check.
        if (!int.TryParse(MaxUploadsBox.Text, out var maxUploads) || maxUploads < 1
            || !int.TryParse(MaxDownloadsBox.Text, out var maxDownloads) || maxDownloads < 1
            || !int.TryParse(UploadLimitBox.Text, out var uploadLimit) || uploadLimit < 0
            || !int.TryParse(DownloadLimitBox.Text, out var downloadLimit) || downloadLimit < 0
            || !int.TryParse(ProxyPortBox.Text, out var proxyPort)
            || !int.TryParse(CacheMaxSizeBox.Text, out var cacheMaxMb) || cacheMaxMb < 1
            || !int.TryParse(AnomalyMaxOpsBox.Text, out var anomalyMaxOps) || anomalyMaxOps < 1
            || !int.TryParse(AnomalyWindowBox.Text, out var anomalyWindowSeconds) || anomalyWindowSeconds < 1)
        {
            MessageBox.Show(this, Strings.Get("DriveEditInvalidNumbers"), Strings.Get("MsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Used unchanged when multipart is off, so a disabled setting still saves a threshold of
        // 100 MB.
        var multipartThresholdMb = 100;
        if (MultipartBox.IsChecked == true)
        {
            // Bounds are inclusive. For example, 5 and 300 pass, 4 or 301 show the range message
            // built from the same two numbers.
            if (!int.TryParse(MultipartThresholdBox.Text, out multipartThresholdMb) || multipartThresholdMb < 5 || multipartThresholdMb > 300)
            {
                MessageBox.Show(this, Strings.Format("MultipartThresholdOutOfRange", 5, 300), Strings.Get("MsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // An enabled encryption needs a passphrase. The check runs before the salt decision below,
        // so a newly generated salt always comes with a passphrase.
        if (EncryptionEnabledBox.IsChecked == true && string.IsNullOrEmpty(EncryptionPassphraseBox.Password))
        {
            MessageBox.Show(this, Strings.Get("EncryptionPassphraseRequired"), Strings.Get("MsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The tier policy is loaded from the cached app settings on each OK. The trimmed bucket
        // name tested here is the same value saved into Connection.
        var tierPolicy = new S3Driver.Common.Configuration.AppSettingsStore().LoadCachedPolicy();
        var bucketName = BucketBox.Text.Trim();
        if (!S3Driver.Common.Licensing.LicensePolicyEnforcer.IsBucketAllowed(bucketName, tierPolicy))
        {
            MessageBox.Show(this, Strings.Format("BucketNotAllowedByPolicy", bucketName), Strings.Get("MsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Built as a fresh object, not by changing the one passed in. Optional text fields that
        // are blank become null, and the salt is either the existing one, a newly generated one
        // (encryption on, passphrase set, no salt yet) or null.
        Result = new DriveMountSettings
        {
            Id = _id,
            DisplayName = DisplayNameBox.Text.Trim(),
            DriveLetter = char.ToUpperInvariant(DriveLetterBox.Text[0]),
            ReadOnly = ReadOnlyBox.IsChecked == true,
            ShowAsFixedDisk = FixedDiskBox.IsChecked == true,
            MountOnStartup = MountOnStartupBox.IsChecked == true,
            Bandwidth = new BandwidthLimitSettings
            {
                UploadLimitKBps = uploadLimit,
                DownloadLimitKBps = downloadLimit
            },
            Cache = new DriveCacheSettings
            {
                Enabled = CacheEnabledBox.IsChecked == true,
                MaxSizeMB = cacheMaxMb
            },
            ClientEncryption = new ClientEncryptionSettings
            {
                Enabled = EncryptionEnabledBox.IsChecked == true,
                Passphrase = string.IsNullOrEmpty(EncryptionPassphraseBox.Password) ? null : EncryptionPassphraseBox.Password,
                SaltBase64 = string.IsNullOrEmpty(_existingEncryptionSaltBase64)
                    ? (EncryptionEnabledBox.IsChecked == true && !string.IsNullOrEmpty(EncryptionPassphraseBox.Password)
                        ? Convert.ToBase64String(S3Driver.Crypto.EncryptionKeyDerivation.GenerateSalt())
                        : null)
                    : _existingEncryptionSaltBase64,
                // Personal users never get escrow, regardless of any UI state.
                EscrowEnabled = !EditionInfo.IsPersonal && EscrowEnabledBox.IsChecked == true
            },
            Anomaly = new DriveAnomalySettings
            {
                Enabled = AnomalyEnabledBox.IsChecked == true,
                MaxOperationsPerWindow = anomalyMaxOps,
                WindowSeconds = anomalyWindowSeconds
            },
            Connection = new S3ConnectionSettings
            {
                EndpointUrl = EndpointBox.Text.Trim(),
                BucketName = bucketName,
                AccessKey = AccessKeyBox.Text.Trim(),
                SecretKey = SecretKeyBox.Password,
                Region = string.IsNullOrWhiteSpace(RegionBox.Text) ? null : RegionBox.Text.Trim(),
                SignatureVersion = (SignatureVersion)SignatureVersionBox.SelectedIndex,
                UseTls = UseTlsBox.IsChecked == true,
                StorageClass = (S3StorageClassOption)StorageClassBox.SelectedIndex,
                Encryption = new ServerSideEncryptionSettings
                {
                    Mode = (ServerSideEncryptionMode)EncryptionModeBox.SelectedIndex,
                    KmsKeyId = string.IsNullOrWhiteSpace(KmsKeyBox.Text) ? null : KmsKeyBox.Text.Trim(),
                    CustomerProvidedKeyBase64 = string.IsNullOrWhiteSpace(CustomerKeyBox.Text) ? null : CustomerKeyBox.Text.Trim()
                },
                Transfer = new TransferSettings
                {
                    TransferAccelerationEnabled = TransferAccelerationBox.IsChecked == true,
                    VerifyMd5Integrity = Md5CheckBox.IsChecked == true,
                    SameRegionEc2Enabled = SameRegionEc2Box.IsChecked == true,
                    MultipartUploadEnabled = MultipartBox.IsChecked == true,
                    MultipartThresholdMB = multipartThresholdMb,
                    MaxConcurrentUploads = maxUploads,
                    MaxConcurrentDownloads = maxDownloads
                },
                Proxy = ProxyEnabledBox.IsChecked == true
                    ? new ProxySettings
                    {
                        Enabled = true,
                        Host = ProxyHostBox.Text.Trim(),
                        Port = proxyPort,
                        Username = string.IsNullOrWhiteSpace(ProxyUserBox.Text) ? null : ProxyUserBox.Text.Trim(),
                        Password = string.IsNullOrWhiteSpace(ProxyPassBox.Password) ? null : ProxyPassBox.Password
                    }
                    : null
            }
        };

        // Best-effort escrow report only when the drive is actually encrypted
        // (non-empty passphrase); a drive with no passphrase has nothing to escrow.
        // A failure here doesn't block saving the drive.
        var encryption = Result.ClientEncryption;
        var passphrase = encryption?.Passphrase;
        if (encryption is not null && encryption.Enabled && encryption.EscrowEnabled
            && passphrase is { Length: > 0 } && _licenseService is not null)
        {
            // OK and Cancel are disabled while the report is awaited, so it is sent once and the
            // dialog is not closed under it.
            IsEnabled = false;
            (bool ok, string error) = await _licenseService.ReportEscrowAsync(Result.Id, Result.DisplayName, passphrase);
            // A failed report only warns. The dialog still closes with Result set.
            if (!ok)
            {
                // One exact error text gets its own localized message. Any other error, or a null
                // one shown as "unknown", goes into the general escrow-failure message.
                var detail = error == "no license server configured"
                    ? Strings.Get("EscrowNotSiteServer")
                    : Strings.Format("EscrowFailed", error ?? "unknown");
                MessageBox.Show(this, detail, Strings.Get("MsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // Setting DialogResult closes the dialog. This runs after the awaited escrow call, so the
        // window stays open until that report returns; a dialog closed from its title bar
        // meanwhile is left closed.
        if (IsVisible) DialogResult = true;
    }

    /// <summary>
    /// Result is left as it was, null unless an earlier OK set it before the dialog stayed open.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// The task is discarded. TestConnectionAsync catches exceptions from the client and path calls
    /// itself, so failures appear in the result text and not as unobserved exceptions.
    /// </summary>
    private void TestConnection_Click(object sender, RoutedEventArgs e) => _ = TestConnectionAsync();

    private async Task TestConnectionAsync()
    {
        // ListObjectsAsync can legitimately return empty (a fresh-but-empty bucket,
        // or a prefix nothing is under yet) -- an empty result is not the same as a
        // failure. We don't need the contents at all: any non-exception completion is
        // proof the bucket/endpoint/credentials are good.
        if (string.IsNullOrWhiteSpace(EndpointBox.Text) || string.IsNullOrWhiteSpace(BucketBox.Text) || string.IsNullOrWhiteSpace(AccessKeyBox.Text))
        {
            TestConnectionResultText.Foreground = System.Windows.Media.Brushes.Red;
            TestConnectionResultText.Text = Strings.Get("TestConnectionRequiredFields");
            NetworkPathText.Text = string.Empty;
            return;
        }

        // Only connection fields are copied, so storage class, encryption, transfer and proxy
        // settings play no part in the test.
        var settings = new S3Driver.Common.Models.S3ConnectionSettings
        {
            EndpointUrl = EndpointBox.Text.Trim(),
            BucketName = BucketBox.Text.Trim(),
            AccessKey = AccessKeyBox.Text.Trim(),
            SecretKey = SecretKeyBox.Password,
            Region = string.IsNullOrWhiteSpace(RegionBox.Text) ? null : RegionBox.Text.Trim(),
            SignatureVersion = (S3Driver.Common.Models.SignatureVersion)SignatureVersionBox.SelectedIndex,
            UseTls = UseTlsBox.IsChecked == true
        };

        // The button stays disabled until the finally block, which prevents a second test
        // overlapping the first.
        TestConnectionButton.IsEnabled = false;
        TestConnectionResultText.Foreground = System.Windows.Media.Brushes.Gray;
        TestConnectionResultText.Text = Strings.Get("TestConnectionInProgress");
        NetworkPathText.Text = string.Empty;

        try
        {
            using var client = new S3Driver.Common.S3.S3StorageClient(settings);
            // An empty prefix lists from the bucket root.
            _ = await client.ListObjectsAsync(string.Empty);
            TestConnectionResultText.Foreground = System.Windows.Media.Brushes.Green;
            TestConnectionResultText.Text = Strings.Get("TestConnectionSuccess");

            // The connection itself is already proven above;
            // the network path is an extra context label on top.
            NetworkPathText.Text = Strings.Get("NetworkPathChecking");
            // An exception from path detection reaches the same catch, replacing the success
            // message with the failure text.
            var path = await S3Driver.Common.Network.NetworkPathDetector.DetectAsync(settings);
            NetworkPathText.Text = Strings.Format("NetworkPathLabel", path.DescriptionJa);
        }
        catch (Exception ex)
        {
            // The exception message is shown directly to the user inside the localized failure
            // text.
            TestConnectionResultText.Foreground = System.Windows.Media.Brushes.Red;
            TestConnectionResultText.Text = Strings.Format("TestConnectionFailed", ex.Message);
            NetworkPathText.Text = string.Empty;
        }
        finally
        {
            TestConnectionButton.IsEnabled = true;
        }
    }

    private void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        // The folder is per drive, named by the Id in "N" format (32 hex digits, no hyphens) under
        // the local application data folder.
        var cacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenviNor.", "S3Driver", "ContentCache", _id.ToString("N"));
        try
        {
            if (Directory.Exists(cacheDir))
            {
                // A missing folder is not an error, so clearing an already empty cache still
                // reports success. An IOException from the delete is shown in red instead.
                Directory.Delete(cacheDir, recursive: true);
            }

            ClearCacheResultText.Foreground = System.Windows.Media.Brushes.Green;
            ClearCacheResultText.Text = Strings.Get("CacheClearedSuccess");
        }
        catch (IOException ex)
        {
            ClearCacheResultText.Foreground = System.Windows.Media.Brushes.Red;
            ClearCacheResultText.Text = Strings.Format("CacheClearFailed", ex.Message);
        }

        // Runs after both success and failure so the stats text matches what is left on disk.
        RefreshCacheStats();
    }

    private void RefreshCacheStats_Click(object sender, RoutedEventArgs e) => RefreshCacheStats();

    private void RefreshCacheStats()
    {
        // A running drive's stats are buffered in memory until DriveMountManager's
        // periodic flush or unmount -- flush it here so the read-back below sees
        // the current in-process counts.
        _mountManager?.FlushCacheStats();

        // Without a manager, a new store is created on each refresh and reads whatever the store
        // loads.
        var store = _mountManager?.CacheStatsStore ?? new S3Driver.Common.Caching.CacheStatsStore();
        // Both a missing entry and an entry with zero hits and zero misses show the empty-stats
        // text, so no hit rate is computed from zero operations.
        if (!store.LoadAll().TryGetValue(_id, out var stats) || (stats.Hits == 0 && stats.Misses == 0))
        {
            CacheStatsText.Text = Strings.Get("CacheStatsEmpty");
            return;
        }

        var servedSize = FormatBytes(stats.BytesServedFromCache);
        CacheStatsText.Text = Strings.Format(
            "CacheStatsSummary", stats.Hits, stats.Misses, stats.HitRatePercent, servedSize);
    }

    /// <summary>
    /// Divides by 1024 twice for megabytes and switches to gigabytes from 1024 MB. For example,
    /// 1,610,612,736 bytes is 1536 MB, shown as "1.50 GB", and 524,288 bytes is shown as "0.50 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        var megabytes = bytes / 1024.0 / 1024.0;
        return megabytes >= 1024
            ? $"{megabytes / 1024.0:F2} GB"
            : $"{megabytes:F2} MB";
    }
}
