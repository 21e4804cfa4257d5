/*
 * Covers usage metering. Counts recorded on a UsageMeter are drained into a UsageStore that sums
 * them per drive, CostEstimator prices the totals, and UsageReportStateStore computes differences
 * between snapshots and survives a damaged state file.
 */
using S3Driver.Common.Models;
using S3Driver.Common.Usage;

namespace S3Driver.Tests;

public class UsageTests
{
    [Fact]
    public void MeterDrainedIntoStore_Accumulates_AndResetRestartsThePeriod()
    {
        using var dir = new TempDir();
        var store = new UsageStore(dir.File("usage.json"));
        var meter = new UsageMeter();
        var id = Guid.NewGuid();

        meter.RecordGet();
        meter.RecordPut(100);
        meter.RecordDownloadBytes(40);
        // DrainDelta hands over the counts gathered so far and restarts the meter from zero, so
        // merging twice adds each count only once.
        store.MergeDelta(id, meter.DrainDelta());
        meter.RecordPut(50);
        store.MergeDelta(id, meter.DrainDelta());

        var stats = new UsageStore(dir.File("usage.json")).LoadAll()[id];
        // Expected totals: 1 GET; 2 PUTs; 100 + 50 = 150 bytes uploaded; 40 bytes downloaded.
        // These are summed over both merges and read back from the file.
        Assert.Equal((1, 2, 150L, 40L), (stats.GetRequests, stats.PutRequests, stats.BytesUploaded, stats.BytesDownloaded));
        Assert.Equal(0, meter.DrainDelta().PutRequests);

        var before = DateTime.UtcNow;
        store.Reset(id);
        var reset = store.LoadAll()[id];
        Assert.Equal(0, reset.PutRequests);
        // After Reset the counters are zero and SinceUtc is no earlier than the time taken just
        // before the reset.
        Assert.True(reset.SinceUtc >= before);
    }

    [Fact]
    public void CostEstimator_SkipsTransferOnlyForSameRegionEc2()
    {
        var stats = new DriveUsageStats { PutRequests = 2000, GetRequests = 500, HeadRequests = 500, BytesDownloaded = 1L << 30 };
        var pricing = new S3PricingSettings();

        Assert.Equal(0.01m + 0.0004m + 0.09m, CostEstimator.EstimateUsd(stats, pricing));
        // The 0.09 term is the only one dropped for same-region EC2, so it is the charge for the 1
        // GiB (1L << 30 bytes) downloaded; the request charges stay.
        Assert.Equal(0.01m + 0.0004m, CostEstimator.EstimateUsd(stats, pricing, sameRegionEc2: true));
    }

    [Fact]
    public void ReportWatermarks_DeltaAndZero_AndCorruptFileReadsEmpty()
    {
        var delta = UsageReportStateStore.ComputeDelta(
            new DriveUsageStats { PutRequests = 8, BytesUploaded = 10 },
            new DriveUsageStats { PutRequests = 5, BytesUploaded = 30 });
        // The delta is the second snapshot minus the first: 5 - 8 = -3 PUTs and 30 - 10 = 20
        // bytes, so a negative result is kept as is.
        Assert.Equal((-3L, 20L), (delta.PutRequests, delta.BytesUploaded));
        Assert.False(UsageReportStateStore.IsZero(delta));
        Assert.True(UsageReportStateStore.IsZero(new DriveUsageStats { SinceUtc = DateTime.MinValue }));

        using var dir = new TempDir();
        var path = dir.File("state.json");
        var store = new UsageReportStateStore(path);
        var id = Guid.NewGuid();
        store.Save(new() { [id] = new DriveUsageStats { GetRequests = 7 } });
        Assert.Equal(7, store.Load()[id].GetRequests);
        File.WriteAllText(path, "{ not json");
        // A file that is not valid JSON loads as an empty map instead of throwing.
        Assert.Empty(store.Load());
    }
}
