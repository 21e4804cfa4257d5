/*
 * Edits the logging settings held by AppSettingsStore: the log folder, verbose logging and the
 * number of retained log files. The constructor fills the controls from LoadLogging. Nothing is
 * written until OK passes validation and saves a new LoggingSettings. Cancel closes the window
 * without saving.
 */
using System.Windows;
using System.Windows.Controls;

using S3Driver.Common.Configuration;
using S3Driver.Common.Models;
using S3Driver.SettingsApp.Localization;

namespace S3Driver.SettingsApp.Views;

// Logging options: log folder, verbose logging and how many files to keep.
public partial class LoggingSettingsWindow : Window
{
    private readonly AppSettingsStore _store = new();

    public LoggingSettingsWindow()
    {
        InitializeComponent();

        LoggingSettings settings = _store.LoadLogging();

        LogFolderBox.Text = settings.LogFolder;
        VerboseBox.IsChecked = settings.VerboseLogging;
        RetainedCountBox.Text = settings.RetainedFileCountLimit.ToString();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        using System.Windows.Forms.FolderBrowserDialog dialog = new() {
            SelectedPath = LogFolderBox.Text,
        };

        // Cancelling the folder dialog leaves the current text unchanged. The dialog opens at
        // whatever path is already in the box.
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
            LogFolderBox.Text = dialog.SelectedPath;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The count must parse as an integer of at least 1. "0", "-3" and "abc" are rejected, and
        // the window stays open so the user can correct it.
        if (!int.TryParse(RetainedCountBox.Text, out int retainedCount) || retainedCount < 1) {
            MessageBox.Show(
                this,
                Strings.Get("LoggingInvalidRetainedCount"),
                Strings.Get("MsgBoxTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // A log folder is required.
        if (string.IsNullOrWhiteSpace(LogFolderBox.Text)) {
            MessageBox.Show(
                this,
                Strings.Get("LoggingFolderRequired"),
                Strings.Get("MsgBoxTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // The folder check uses IsNullOrWhiteSpace and the saved value is trimmed. An
        // indeterminate (null) IsChecked on the verbose box is saved as false.
        _store.SaveLogging(new LoggingSettings {
            LogFolder = LogFolderBox.Text.Trim(),
            VerboseLogging = VerboseBox.IsChecked == true,
            RetainedFileCountLimit = retainedCount,
        });

        MessageBox.Show(
            this,
            Strings.Get("LoggingSaved"),
            Strings.Get("MsgBoxTitle"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        Close();
    }

    /// <summary>
    /// Closes without saving, so any edits made in the window are discarded.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
