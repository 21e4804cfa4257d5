/*
 * Displays the license state reported by ILicenseService and lets the user import a license file,
 * activate a key, release this machine, reclaim a seat held by another machine, open the purchase
 * page, and save the team-edition server URL and department. Activation, seat reclaim and release
 * each end by calling Refresh, which re-reads GetInfo and rebuilds the status and detail texts,
 * the warning banner, the release and purchase buttons, and the image-deployment notice. The
 * server URL exists twice: the text box holds the user's edit, while AppSettingsStore holds the
 * saved value that the deployment notice reads.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Microsoft.Win32;

using S3Driver.Common.Configuration;
using S3Driver.Common.Licensing;
using S3Driver.SettingsApp.Localization;

namespace S3Driver.SettingsApp.Views;

// Shows the license state — trial, grace period or a paid license — with a
// place to activate, release and purchase one.
public partial class LicenseWindow : Window
{
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Each window builds its own store. ShowImageDeploymentState reads the saved URL from here, so
    /// an unsaved edit in ServerUrlBox does not count.
    /// </summary>
    private readonly AppSettingsStore _appSettingsStore = new();

    public LicenseWindow(ILicenseService licenseService)
    {
        _licenseService = licenseService;
        InitializeComponent();

        // The server URL and department belong to the team edition; the
        // personal edition has neither one nor a license server to talk to.
        ServerSettingsPanel.Visibility = EditionInfo.IsPersonal ? Visibility.Collapsed : Visibility.Visible;

        // The URL is loaded even in the personal edition, where its panel is collapsed. A null
        // department is shown as an empty box.
        ServerUrlBox.Text = _appSettingsStore.LoadLicenseServerUrl();
        DepartmentBox.Text = _appSettingsStore.LoadDepartment() ?? string.Empty;

        // Refresh runs after InitializeComponent because it writes to the named controls.
        Refresh();
    }

    private void ShowImageDeploymentState(LicenseInfo info)
    {
        // Registration is meaningless without a license server to register
        // against, so the notice stays hidden until one is configured.
        bool applicable = !EditionInfo.IsPersonal && info.Status == LicenseStatus.Active
            && !string.IsNullOrWhiteSpace(_appSettingsStore.LoadLicenseServerUrl());

        // The notice is hidden for the personal edition, for any status other than Active, and
        // while no non-blank server URL is saved.
        if (!applicable) {
            ImageDeploymentText.Visibility = Visibility.Collapsed;
            return;
        }

        ImageDeploymentKeyState keyState = _licenseService.ImageDeploymentKey;
        ImageDeploymentText.Visibility = Visibility.Visible;
        // Only Stale and LocalSeat have their own texts. Every other key state falls back to the
        // missing-key message.
        ImageDeploymentText.Text = Strings.Get(keyState switch {
            ImageDeploymentKeyState.Stale => "ImageDeploymentKeyStale",
            ImageDeploymentKeyState.LocalSeat => "ImageDeploymentKeySaved",
            _ => "ImageDeploymentKeyMissing"
        });
        // The gray brush marks LocalSeat alone. Stale and missing both get the other colour.
        ImageDeploymentText.Foreground = keyState == ImageDeploymentKeyState.LocalSeat
            ? Brushes.Gray
            : new SolidColorBrush(Color.FromRgb(0x85, 0x64, 0x04));
    }

    private void Refresh()
    {
        LicenseInfo info = _licenseService.GetInfo();
        ShowImageDeploymentState(info);
        // The release button is only shown for an active, non-grace license. A grace license has
        // nothing on the server to release.
        ReleaseButton.Visibility = info.Status == LicenseStatus.Active && !info.IsGraceLicense
            ? Visibility.Visible : Visibility.Collapsed;

        (StatusText.Text, DetailText.Text) = (info.Status, info.IsGraceLicense) switch {
            (LicenseStatus.Active, true) => (
                Strings.Get("LicenseGraceStatus"),
                Strings.Format("LicenseGraceDetailActive", info.RemainingDays)),

            (LicenseStatus.Expired, true) => (
                Strings.Get("LicenseExpiredStatus"),
                Strings.Get("LicenseGraceDetailExpired")),

            (LicenseStatus.Active, false) => (
                Strings.Get("LicenseActiveStatus"),
                Strings.Format("LicenseActiveDetailWithExpiry",
                    info.LicenseKey, FormatDate(info.ExpiresAt), info.RemainingDays)),

            (LicenseStatus.Expired, false) => (
                Strings.Get("LicenseExpiredStatus"),
                Strings.Get("LicenseExpiredDetail")),

            (LicenseStatus.Trial, _) => (
                Strings.Get("LicenseTrialStatus"),
                Strings.Format("LicenseTrialDetail", FormatDate(info.ExpiresAt), info.RemainingDays)),

            _ => (Strings.Get("LicenseUnknownStatus"), string.Empty)
        };

        // Closer than a month, say what is going to happen.
        if (info.Status == LicenseStatus.Trial && info.RemainingDays <= 7) {
            // The branches are checked in order, so only one warning is shown. A trial warns at 7
            // or fewer remaining days, so 7 shows the warning and 8 does not. An expired license
            // always warns. An active grace license always gets its grace text, even at 30 days or
            // less, because that check comes before the 30-day check.
            ExpiryWarning.Visibility = Visibility.Visible;
            ExpiryWarningText.Text = Strings.Format("LicenseExpiryWarningTrial", info.RemainingDays);
        } else if (info.Status == LicenseStatus.Expired) {
            ExpiryWarning.Visibility = Visibility.Visible;
            ExpiryWarningText.Text = info.IsGraceLicense
                ? Strings.Get("LicenseGraceDetailExpired")
                : Strings.Get("LicenseExpiryWarningExpired");
        } else if (info.Status == LicenseStatus.Active && info.IsGraceLicense) {
            ExpiryWarning.Visibility = Visibility.Visible;
            ExpiryWarningText.Text = Strings.Format("LicenseGraceDetailActive", info.RemainingDays);
        } else if (info.Status == LicenseStatus.Active && info.RemainingDays <= 30) {
            ExpiryWarning.Visibility = Visibility.Visible;
            // An active paid license with 30 days left shows LicenseExpiringSoon; with 31 days
            // left the banner is collapsed.
            ExpiryWarningText.Text = Strings.Format("LicenseExpiringSoon", info.RemainingDays);
        } else {
            ExpiryWarning.Visibility = Visibility.Collapsed;
        }

        // When no purchase URL is set, the button is disabled and its tooltip explains why. When
        // the URL is set, the tooltip is cleared.
        PurchaseButton.IsEnabled = !string.IsNullOrEmpty(_licenseService.PurchaseUrl);
        PurchaseButton.ToolTip = PurchaseButton.IsEnabled ? null : Strings.Get("PurchaseUrlNotSet");
    }

    // The dialog language, not the OS locale, decides the format.
    private static string FormatDate(DateTime? date)
    {
        if (date is null) {
            // A missing expiry yields an empty string, so the detail texts show a blank date
            // instead of throwing.
            return string.Empty;
        } else if (Strings.Current == UiLanguage.English) {
            // English uses en-US month names explicitly, so the output does not depend on the
            // thread culture.
            return date.Value.ToString("MMMM d, yyyy", CultureInfo.GetCultureInfo("en-US"));
        } else {
            // Every other language uses the fixed year-month-day pattern with unit characters.
            return date.Value.ToString("yyyy年M月d日");
        }
    }

    // Reads a license file issued by the server and fills in its key. A
    // server address carried in the file replaces the configured one.
    private void ImportLicenseFile_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new() {
            Title = Strings.Get("ImportLicenseFileDialogTitle"),
            Filter = Strings.Get("ImportLicenseFileFilter"),
        };

        if (dialog.ShowDialog(this) != true) {
            return;
        }

        // A null result covers an unreadable file, malformed JSON, and a missing Payload or Key.
        ImportedLicenseFile? imported = TryExtractLicenseFile(dialog.FileName);

        if (imported is null) {
            MessageBox.Show(this, Strings.Get("LicenseFileInvalid"), Strings.Get("MsgBoxTitle"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The key is only placed in the box. Activation still waits for the user to click
        // Activate.
        LicenseKeyBox.Text = imported.Key;

        // The comparison trims the box text and ignores case, so only a real change replaces the
        // URL. When it does change, the new URL is saved at once, but the department is not
        // touched.
        if (!string.IsNullOrWhiteSpace(imported.ServerUrl)
            && !string.Equals(imported.ServerUrl, ServerUrlBox.Text.Trim(), StringComparison.OrdinalIgnoreCase)) {
            ServerUrlBox.Text = imported.ServerUrl;
            _appSettingsStore.SaveLicenseServerUrl(imported.ServerUrl);
            MessageBox.Show(this, Strings.Get("LicenseFileImportedServerChanged"), Strings.Get("MsgBoxTitle"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        MessageBox.Show(this, Strings.Get("LicenseFileImported"), Strings.Get("MsgBoxTitle"),
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private sealed record ImportedLicenseFile(string Key, string? ServerUrl);

    private static ImportedLicenseFile? TryExtractLicenseFile(string filePath)
    {
        try {
            // The Payload property holds JSON text of its own.
            using JsonDocument wrapper = JsonDocument.Parse(File.ReadAllText(filePath));

            // The file is a wrapper object whose Payload is a JSON string, so the text is parsed a
            // second time below.
            if (!wrapper.RootElement.TryGetProperty("Payload", out JsonElement payloadElement)) {
                return null;
            }

            using JsonDocument payload = JsonDocument.Parse(payloadElement.GetString() ?? string.Empty);

            if (!payload.RootElement.TryGetProperty("Key", out JsonElement keyElement)
                || keyElement.GetString() is not { } key) {
                // A missing Key, or a Key that is JSON null, rejects the whole file. ServerUrl
                // below is optional.
                return null;
            }

            string? serverUrl = payload.RootElement.TryGetProperty("ServerUrl", out JsonElement urlElement)
                ? urlElement.GetString() : null;

            return new ImportedLicenseFile(key, serverUrl);
        } catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException) {
            // A null Payload is parsed as empty text, which raises JsonException and so also
            // returns null here. These three exception types are turned into a null result, which
            // the caller reports as an invalid file.
            return null;
        }
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        // Any result other than the three named ones is reported as an invalid key. Only Success
        // refreshes the window.
        switch (_licenseService.Activate(LicenseKeyBox.Text)) {
            case LicenseActivationResult.Success:
                MessageBox.Show(this, Strings.Get("LicenseActivated"), Strings.Get("MsgBoxTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                Refresh();
                break;
            case LicenseActivationResult.Unreachable:
                MessageBox.Show(this, Strings.Get("LicenseServerUnreachable"), Strings.Get("MsgBoxTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
                break;
            case LicenseActivationResult.NoSeatsAvailable:
                // Offer to take the seat back from another machine first.
                if (!OfferToTakeTheSeatBack()) {
                    MessageBox.Show(this, Strings.Get("LicenseNoSeatsAvailable"), Strings.Get("MsgBoxTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                break;
            default:
                MessageBox.Show(this, Strings.Get("LicenseKeyInvalid"), Strings.Get("MsgBoxTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                break;
        }
    }

    // Removing another machine's claim on the license is only attempted on
    // explicit consent.
    private bool OfferToTakeTheSeatBack()
    {
        MessageBoxResult confirm = MessageBox.Show(
            this,
            Strings.Get("ConfirmReclaimSingleSeat"),
            Strings.Get("MsgBoxTitle"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.Yes) {
            // Returning false here and on a failed reclaim makes the caller fall back to the
            // no-seats message.
            return false;
        }

        ReclaimSeatOutcome outcome = _licenseService.ReclaimSingleSeat(LicenseKeyBox.Text);

        if (!outcome.Success) {
            return false;
        }

        // The seat is free now — go through the normal activation path so a
        // failure here is the same failure it always is.
        string machineName = outcome.ReleasedMachineName ?? Strings.Get("UnknownMachineName");

        // Activate is called again with the same key, now that the seat is free.
        LicenseActivationResult result = _licenseService.Activate(LicenseKeyBox.Text);

        MessageBox.Show(
            this,
            Strings.Format(result == LicenseActivationResult.Success
                ? "LicenseSeatReclaimed"
                : "LicenseSeatReclaimedButNotActivated", machineName),
            Strings.Get("MsgBoxTitle"),
            MessageBoxButton.OK,
            result == LicenseActivationResult.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);

        Refresh();

        // True means a seat was freed, whether or not reactivation succeeded. The message above
        // already told the user which of the two happened.
        return true;
    }

    private void Release_Click(object sender, RoutedEventArgs e)
    {
        MessageBoxResult result = MessageBox.Show(
            this,
            Strings.Get("ConfirmReleaseThisMachine"),
            Strings.Get("MsgBoxTitle"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) {
            return;
        }

        // A false result is reported with the released-locally-only text. Refresh runs in both
        // cases.
        bool released = _licenseService.Deactivate();

        MessageBox.Show(this,
            Strings.Get(released ? "LicenseReleased" : "LicenseReleasedLocallyOnly"),
            Strings.Get("MsgBoxTitle"),
            MessageBoxButton.OK,
            released ? MessageBoxImage.Information : MessageBoxImage.Warning);

        Refresh();
    }

    private void Purchase_Click(object sender, RoutedEventArgs e)
    {
        string url = _licenseService.PurchaseUrl;

        // The button is already disabled when no purchase URL is set; this guards the handler as
        // well.
        if (string.IsNullOrEmpty(url)) {
            return;
        }

        // UseShellExecute hands the URL to the shell, so it opens in the default browser rather
        // than being started as an executable.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private void SaveServerUrl_Click(object sender, RoutedEventArgs e)
    {
        // An empty URL may be saved; that hides the image-deployment notice the next time Refresh
        // runs.
        _appSettingsStore.SaveLicenseServerUrl(ServerUrlBox.Text.Trim());

        string department = DepartmentBox.Text.Trim();
        // A blank department is stored as null, matching the constructor, which turns null back
        // into an empty box.
        _appSettingsStore.SaveDepartment(string.IsNullOrEmpty(department) ? null : department);

        MessageBox.Show(this, Strings.Get("ServerSettingsSaved"), Strings.Get("MsgBoxTitle"),
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
