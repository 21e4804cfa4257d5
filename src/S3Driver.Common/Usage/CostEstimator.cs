using S3Driver.Common.Models;

namespace S3Driver.Common.Usage;

/// <summary>
/// Converts raw operation counts into an estimated USD cost using
/// the configured <see cref="S3PricingSettings"/>. Pure function —
/// no AWS calls, no persistence — so trivially unit-testable.
/// </summary>
public static class CostEstimator
{
    /// <summary>
    /// Estimates the USD cost of the given usage stats at the supplied
    /// pricing. When <paramref name="sameRegionEc2"/> is true, the data
    /// transfer-out component is skipped (AWS bills zero for same-region).
    /// Off-host clients pass false.
    /// </summary>
    public static decimal EstimateUsd(DriveUsageStats stats, S3PricingSettings pricing, bool sameRegionEc2 = false)
    {
        // Each request class is priced per 1,000 calls, so 2,500 PUTs at 0.005 per 1,000 cost
        // 0.0125.
        decimal putCost = stats.PutRequests / 1000m * pricing.PutRequestPricePer1000;
        // HEAD requests are billed at the GET rate, so they are folded into the GET count here.
        decimal getCost = (stats.GetRequests + stats.HeadRequests) / 1000m * pricing.GetRequestPricePer1000;
        decimal listCost = stats.ListRequests / 1000m * pricing.ListRequestPricePer1000;
        decimal deleteCost = stats.DeleteRequests / 1000m * pricing.DeleteRequestPricePer1000;

        // This uses binary gigabytes: 1,073,741,824 bytes divide down to exactly 1 GB. Upload
        // bytes are never priced.
        decimal gigabytesDownloaded = stats.BytesDownloaded / 1024m / 1024m / 1024m;
        decimal transferCost = sameRegionEc2 ? 0m : gigabytesDownloaded * pricing.DataTransferOutPricePerGB;

        return putCost + getCost + listCost + deleteCost + transferCost;
    }
}
