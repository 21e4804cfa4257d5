/*
 * Opens a progress window for large encrypted uploads reported by the mount manager and closes it
 * shortly after a transfer completes. Each progress event is marshalled to the WPF dispatcher,
 * where the single reused window and the hide timer live. Dispose unsubscribes before closing the
 * window.
 */
using System.Windows;
using System.Windows.Threading;
using S3Driver.DriveEngine;
using S3Driver.SettingsApp.Views;

namespace S3Driver.SettingsApp;

/// <summary>
/// Shows <see cref="EncryptionProgressWindow"/> while an encrypted upload is transferring bytes,
/// and hides it after the transfer settles.
/// </summary>
public sealed class EncryptionProgressController : IDisposable
{
    private static readonly TimeSpan HideDelay = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Transfers whose total is under 1,048,576 bytes are ignored entirely; for example, a 500 KB
    /// upload never opens the window.
    /// </summary>
    private const long MinBytesToShow = 1024 * 1024;

    private readonly DriveMountManager _mountManager;
    private EncryptionProgressWindow? _window;
    private DispatcherTimer? _hideTimer;

    public EncryptionProgressController(DriveMountManager mountManager)
    {
        _mountManager = mountManager;
        _mountManager.EncryptionUploadProgress += OnProgress;
    }

    private void OnProgress(string driveDisplayName, string key, long bytesTransferred, long totalBytes)
    {
        if (totalBytes < MinBytesToShow)
        {
            return;
        }

        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // Any new report cancels a pending hide, so an upload that starts within the
            // one-second delay keeps the same window open.
            _hideTimer?.Stop();

            if (_window is null)
            {
                _window = new EncryptionProgressWindow();
                // Clearing the field when the window closes, whichever way it closes, makes the
                // next report create a new window.
                _window.Closed += (_, _) => _window = null;
                _window.Show();
            }

            _window.UpdateProgress(driveDisplayName, key, bytesTransferred, totalBytes);

            // Completion schedules a close one second later instead of closing at once, so the
            // final progress stays visible briefly.
            if (bytesTransferred >= totalBytes)
            {
                _hideTimer = new DispatcherTimer { Interval = HideDelay };
                _hideTimer.Tick += (_, _) =>
                {
                    _hideTimer?.Stop();
                    _window?.Close();
                };
                _hideTimer.Start();
            }
        });
    }

    public void Dispose()
    {
        _mountManager.EncryptionUploadProgress -= OnProgress;
        _hideTimer?.Stop();
        _window?.Close();
    }
}
