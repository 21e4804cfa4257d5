namespace S3Driver.Common.Models;

/// <summary>
/// USD prices used by the cost estimate; the defaults are the S3 Standard list prices.
/// </summary>
public sealed class S3PricingSettings
{
    public decimal PutRequestPricePer1000 { get; set; } = 0.005m;
    public decimal GetRequestPricePer1000 { get; set; } = 0.0004m;
    public decimal ListRequestPricePer1000 { get; set; } = 0.005m;
    public decimal DeleteRequestPricePer1000 { get; set; }
    public decimal DataTransferOutPricePerGB { get; set; } = 0.09m;
}
