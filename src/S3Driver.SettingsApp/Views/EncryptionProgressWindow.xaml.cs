/*
 * Shows encryption progress for one drive and object key, updating the labels and progress bar on
 * each call.
 */
namespace S3Driver.SettingsApp.Views;

using System.Windows;

public partial class EncryptionProgressWindow : Window {
  public EncryptionProgressWindow() {
    InitializeComponent();
  }

  public void UpdateProgress(string driveDisplayName, string key, long bytesTransferred, long totalBytes) {
    DriveNameText.Text = driveDisplayName;
    FileNameText.Text = key;
    // The percentage is truncated and capped at 100, so 50 of 200 bytes gives 25. A zero or
    // negative total shows 100 instead of dividing by zero.
    int percent = totalBytes > 0
      ? Math.Min(100, (int)(bytesTransferred * 100 / totalBytes))
      : 100;
    ProgressBarControl.Value = percent;
    PercentText.Text = S3Driver.SettingsApp.Localization.Strings.Format("EncryptionProgressPercent", percent);
  }
}
