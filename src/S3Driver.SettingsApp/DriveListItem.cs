using System.ComponentModel;
using S3Driver.Common.Models;

namespace S3Driver.SettingsApp;

/// <summary>
/// One row of the main window's drive grid. Rows are updated in place, so a change of
/// <see cref="IsMounted"/> is announced to the grid's binding.
/// </summary>
public sealed class DriveListItem : INotifyPropertyChanged
{
    private bool _isMounted;

    public event PropertyChangedEventHandler? PropertyChanged;

    public required DriveMountSettings Settings { get; init; }

    public string DisplayName => Settings.DisplayName;

    public bool IsMounted
    {
        get => _isMounted;
        set
        {
            if (_isMounted == value)
            {
                return;
            }
            _isMounted = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMounted)));
        }
    }
}
