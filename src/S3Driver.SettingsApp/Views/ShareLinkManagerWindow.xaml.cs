/*
 * Shows the stored share links in a grid, newest first, and lets the user copy a link's URL,
 * switch its local disabled flag, or delete it after a Yes/No confirmation. Each change goes to
 * the ShareLinkStore first, and then Reload rebuilds every row from the store. Rows are snapshots,
 * so a status such as expired is worked out again only on the next reload. After each rebuild the
 * earlier selection is restored by Id and the button states are recomputed.
 */
using Microsoft.Win32;
using S3Driver.Common.Sharing;
using S3Driver.SettingsApp.Localization;
using System.Windows;
using System.Windows.Controls;

namespace S3Driver.SettingsApp.Views;

public partial class ShareLinkManagerWindow : Window
{
    private readonly ShareLinkStore _store = new();

    public ShareLinkManagerWindow()
    {
        InitializeComponent();
        Reload();
    }

    private void Reload()
    {
        // The Id is taken before ItemsSource is replaced, because the new LinkRow objects are
        // different instances and the old selection cannot match them by reference.
        var previousSelection = (LinksGrid.SelectedItem as LinkRow)?.Id;

        // Status order: a locally disabled link shows as disabled even if it has expired, and an
        // expiry exactly equal to the current UTC time already counts as expired.
        var rows = _store.LoadAll()
            .OrderByDescending(e => e.CreatedAtUtc)
            .Select(e => new LinkRow
            {
                Id = e.Id,
                DriveDisplayName = e.DriveDisplayName,
                Key = e.Key,
                Url = e.Url,
                CreatedDisplay = e.CreatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                ExpiresDisplay = e.ExpiresAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                StatusDisplay = e.IsDisabledLocally
                    ? Strings.Get("ShareLinkStatusDisabledLocally")
                    : e.ExpiresAtUtc <= DateTime.UtcNow
                        ? Strings.Get("ShareLinkStatusExpired")
                        : Strings.Get("ShareLinkStatusActive"),
                IsDisabledLocally = e.IsDisabledLocally,
            })
            .ToList();

        LinksGrid.ItemsSource = rows;

        if (previousSelection is { } id)
        {
            // If the link was deleted meanwhile, FirstOrDefault returns null and the grid is left
            // with no selection.
            LinksGrid.SelectedItem = rows.FirstOrDefault(r => r.Id == id);
        }

        // Called directly so the buttons match the rebuilt rows, whether or not a selection event
        // fired.
        UpdateButtonStates();
    }

    private void UpdateButtonStates()
    {
        var selected = LinksGrid.SelectedItem as LinkRow;
        CopyButton.IsEnabled = selected is not null;
        DeleteButton.IsEnabled = selected is not null;
        ToggleDisableButton.IsEnabled = selected is not null;
        // The label names the action a click would take, so a disabled row offers enabling. With
        // nothing selected it shows the disable text on a disabled button.
        ToggleDisableButton.Content = selected?.IsDisabledLocally == true
            ? Strings.Get("ButtonEnableLocally")
            : Strings.Get("ButtonDisableLocally");
    }

    private sealed class LinkRow
    {
        public required Guid Id { get; init; }
        public required string DriveDisplayName { get; init; }
        public required string Key { get; init; }
        public required string Url { get; init; }
        public required string CreatedDisplay { get; init; }
        public required string ExpiresDisplay { get; init; }
        public required string StatusDisplay { get; init; }
        public required bool IsDisabledLocally { get; init; }
    }

    private void LinksGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtonStates();

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (LinksGrid.SelectedItem is LinkRow row)
        {
            Clipboard.SetText(row.Url);
        }
    }

    private void ToggleDisable_Click(object sender, RoutedEventArgs e)
    {
        if (LinksGrid.SelectedItem is not LinkRow row)
        {
            return;
        }

        // The new flag is the inverse of the row snapshot, and the reload then shows what the
        // store holds.
        _store.SetDisabled(row.Id, !row.IsDisabledLocally);
        Reload();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (LinksGrid.SelectedItem is not LinkRow row)
        {
            return;
        }

        // Owned by this window. Only an explicit Yes goes on to remove the entry, and No or
        // closing the box leaves it in place.
        var result = MessageBox.Show(
            this,
            Strings.Get("ShareLinkDeleteConfirm"),
            Strings.Get("MsgBoxTitle"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        _store.Remove(row.Id);
        Reload();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
