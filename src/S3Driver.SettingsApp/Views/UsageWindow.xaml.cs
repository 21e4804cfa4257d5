/*
 * Shows request counts, transfer volumes and an estimated cost for each configured drive, lets the
 * user edit four prices, and can reset one drive's counters. Reload first flushes pending usage
 * through the mount manager so the stored counts include recent activity. It then pairs each drive
 * from the settings store with its stored stats and prices them using the saved pricing. The price
 * boxes are filled once in the constructor in invariant culture. Saving prices and resetting
 * counters both end in Reload, which rebuilds the grid and the reset drive list.
 */
using Microsoft.Win32;
using S3Driver.Common.Configuration;
using S3Driver.Common.Models;
using S3Driver.Common.Usage;
using S3Driver.DriveEngine;
using S3Driver.SettingsApp.Localization;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace S3Driver.SettingsApp.Views;

public partial class UsageWindow : Window
{
    private readonly SettingsStore _settingsStore = new();
    private readonly AppSettingsStore _appSettingsStore = new();
    private readonly DriveMountManager _mountManager;

    public UsageWindow(DriveMountManager mountManager)
    {
        InitializeComponent();
        _mountManager = mountManager;
        var pricing = _appSettingsStore.LoadPricing();
        PricePutBox.Text = pricing.PutRequestPricePer1000.ToString(CultureInfo.InvariantCulture);
        PriceGetBox.Text = pricing.GetRequestPricePer1000.ToString(CultureInfo.InvariantCulture);
        PriceListBox.Text = pricing.ListRequestPricePer1000.ToString(CultureInfo.InvariantCulture);
        PriceTransferBox.Text = pricing.DataTransferOutPricePerGB.ToString(CultureInfo.InvariantCulture);
        Reload();
    }

    private void Reload()
    {
        // The flush has to come before UsageStore.LoadAll, or activity still held by the mount
        // manager would be missing from the counts.
        _mountManager.FlushUsage();
        var pricing = _appSettingsStore.LoadPricing();
        var usage = _mountManager.UsageStore.LoadAll();
        var drives = _settingsStore.Load();

        var rows = drives.Select(drive =>
        {
            // A drive with no stored stats is shown with a fresh DriveUsageStats instead of being
            // left out of the grid.
            if (!usage.TryGetValue(drive.Id, out var stats))
            {
                stats = new DriveUsageStats();
            }

            // The same-region EC2 flag is passed to the estimator and also adds a localized suffix
            // to the cost text. That text uses four decimals in the current culture.
            var cost = CostEstimator.EstimateUsd(stats, pricing, drive.Connection.Transfer.SameRegionEc2Enabled);
            return new UsageRow
            {
                Id = drive.Id,
                DisplayName = $"{drive.DriveLetter}: {drive.DisplayName}",
                GetRequests = stats.GetRequests,
                PutRequests = stats.PutRequests,
                ListRequests = stats.ListRequests,
                DeleteRequests = stats.DeleteRequests,
                UploadedDisplay = FormatBytes(stats.BytesUploaded),
                DownloadedDisplay = FormatBytes(stats.BytesDownloaded),
                CostDisplay = drive.Connection.Transfer.SameRegionEc2Enabled
                    ? $"${cost:F4} ({Strings.Get("UsageSameRegionEc2Suffix")})"
                    : $"${cost:F4}",
                SinceDisplay = stats.SinceUtc.ToLocalTime().ToString("yyyy-MM-dd"),
            };
        }).ToList();

        UsageGrid.ItemsSource = rows;

        // Setting a new ItemsSource drops the combo's selection, so the selected drive Id is saved
        // first and restored afterwards. A saved Id that no longer matches any drive leaves
        // nothing selected. Only a combo with no earlier selection falls back to the first entry.
        var previousDriveId = ResetDriveBox.SelectedValue;
        // Each item is an anonymous object, and DisplayMemberPath and SelectedValuePath point to
        // its Label and Id properties by name.
        ResetDriveBox.ItemsSource = drives.Select(d => new { d.Id, Label = $"{d.DriveLetter}: {d.DisplayName}" }).ToList();
        ResetDriveBox.DisplayMemberPath = "Label";
        ResetDriveBox.SelectedValuePath = "Id";
        if (previousDriveId is not null)
        {
            ResetDriveBox.SelectedValue = previousDriveId;
        }
        else if (ResetDriveBox.Items.Count > 0)
        {
            ResetDriveBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Binary units are used. For example, 1,572,864 bytes is 1.5 MB and shows as "1.50 MB", while
    /// 1,610,612,736 bytes is 1536 MB and shows as "1.50 GB". The decimal separator follows the
    /// current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        // Simple prot: MB mit zwei Nachkommastellen, GB ab 1024 MB.
        var mb = bytes / 1024d / 1024d;
        return mb >= 1024
            ? $"{mb / 1024:F2} GB"
            : $"{mb:F2} MB";
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

    private void SavePricing_Click(object sender, RoutedEventArgs e)
    {
        // The parses run in order and stop at the first failure, and nothing is saved unless all
        // four succeed. NumberStyles.Number with invariant culture accepts a sign, "." as the
        // decimal point and "," as the group separator, so "1,000.5" parses.
        if (!decimal.TryParse(PricePutBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var put) ||
            !decimal.TryParse(PriceGetBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var get) ||
            !decimal.TryParse(PriceListBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var list) ||
            !decimal.TryParse(PriceTransferBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var transfer))
        {
            StatusText.Text = Strings.Get("UsageInvalidPricing");
            return;
        }

        _appSettingsStore.SavePricing(new S3PricingSettings
        {
            PutRequestPricePer1000 = put,
            GetRequestPricePer1000 = get,
            ListRequestPricePer1000 = list,
            DataTransferOutPricePerGB = transfer,
        });
        StatusText.Text = Strings.Get("UsagePricingSaved");
        // Reload reads the pricing back from the store, so the cost column is recalculated with
        // the new prices.
        Reload();
    }

    private void ResetUsage_Click(object sender, RoutedEventArgs e)
    {
        // SelectedValue holds the boxed Guid of the chosen drive. When nothing is selected it is
        // null, and the handler does nothing.
        if (ResetDriveBox.SelectedValue is not Guid id)
        {
            return;
        }

        _mountManager.UsageStore.Reset(id);
        StatusText.Text = Strings.Get("UsageResetDone");
        Reload();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The four request counts are not required and default to 0. The display strings must be set
    /// when a row is created.
    /// </summary>
    private sealed class UsageRow
    {
        public required Guid Id { get; init; }
        public required string DisplayName { get; init; }
        public long GetRequests { get; init; }
        public long PutRequests { get; init; }
        public long ListRequests { get; init; }
        public long DeleteRequests { get; init; }
        public required string UploadedDisplay { get; init; }
        public required string DownloadedDisplay { get; init; }
        public required string CostDisplay { get; init; }
        public required string SinceDisplay { get; init; }
    }
}
