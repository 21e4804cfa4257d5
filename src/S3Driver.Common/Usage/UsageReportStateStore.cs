using System.Text.Json;

namespace S3Driver.Common.Usage;

/// <summary>
/// Tracks per-drive lifetime usage-stat VALUES as of the last S3 upload.
/// The scheduled <c>usage-report</c> job reads the previous report from S3,
/// drains the local meter, and uploads a new report — but the drained value
/// is a DELTA since the last PROCESS drain, not since the last S3 report.
/// If S3 is unreachable when the job fires, or the user skips a day, those
/// operations would otherwise be lost when the report-owner's process
/// exits.
/// <para>
/// Each report's lifetime totals start from the DELTA between the
/// current local stats and a locally-persisted WATERMARK of what was in S3
/// at the last report. So a skipped report is caught up in the next one.
/// </para>
/// <para>
/// Single file, not per-drive — watermarks are tiny (7 numbers × N drives)
/// and this keeps the state to ONE file the user can find and reset.
/// A missing or corrupt watermark file is treated as ALL ZEROS, which
/// reproduces the pre-v1.3.10 delta semantics (the lifetime starts at this
/// device's last drain).
/// </para>
/// </summary>
public sealed class UsageReportStateStore
{
    /// <summary>
    /// The default directory segment is the one passed to Path.Combine below. Code wins over the
    /// summary text.
    /// </summary>
    private readonly string _filePath;

    /// <summary>
    /// <paramref name="filePathOverride"/> bypasses the default location
    /// %APPDATA%\GratiasLLC.\S3Driver\usage-report-state.json.
    /// </summary>
    public UsageReportStateStore(string? filePathOverride = null)
    {
        _filePath = filePathOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RenviNor.",
            "S3Driver",
            "usage-report-state.json");
    }

    /// <summary>
    /// Reads all drive watermarks. A missing file, a corrupt file, or a
    /// file that is not a Dictionary of (Guid, DriveUsageStats) all
    /// return an empty dictionary — callers treat absent drives as
    /// "start from zero," which reproduces pre-v1.3.10 delta semantics.
    /// </summary>
    public Dictionary<Guid, DriveUsageStats> Load()
    {
        // A missing file is an expected first-run state, so it yields empty watermarks rather than
        // an error.
        if (!File.Exists(_filePath))
        {
            return new Dictionary<Guid, DriveUsageStats>();
        }

        try
        {
            string json = File.ReadAllText(_filePath);
            // JSON that parses to a literal null also falls back to an empty dictionary.
            return JsonSerializer.Deserialize<Dictionary<Guid, DriveUsageStats>>(json)
                ?? new Dictionary<Guid, DriveUsageStats>();
        }
        catch (JsonException)
        {
            return new Dictionary<Guid, DriveUsageStats>();
        }
    }

    /// <summary>
    /// This overwrites the whole file with the given dictionary. Drives left out of it lose their
    /// watermark.
    /// </summary>
    public void Save(Dictionary<Guid, DriveUsageStats> watermarks)
    {
        string? dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // This write is not atomic. A crash mid-write leaves a corrupt file, which Load then reads
        // as all zeros.
        File.WriteAllText(_filePath, JsonSerializer.Serialize(watermarks, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Computes the watermark delta for one drive. Every counter is a
    /// plain subtraction; underflow is not guarded against.
    /// </summary>
    public static DriveUsageStats ComputeDelta(DriveUsageStats watermark, DriveUsageStats current)
    {
        // If current is below the watermark, for example after a local Reset, the result is
        // negative. For example, 5 current minus 8 watermark gives -3.
        return new DriveUsageStats
        {
            GetRequests = current.GetRequests - watermark.GetRequests,
            PutRequests = current.PutRequests - watermark.PutRequests,
            ListRequests = current.ListRequests - watermark.ListRequests,
            DeleteRequests = current.DeleteRequests - watermark.DeleteRequests,
            HeadRequests = current.HeadRequests - watermark.HeadRequests,
            BytesUploaded = current.BytesUploaded - watermark.BytesUploaded,
            BytesDownloaded = current.BytesDownloaded - watermark.BytesDownloaded,
            SinceUtc = watermark.SinceUtc
        };
    }

    /// <summary>
    /// True when every delta counter is zero — used to skip the report
    /// body for this drive on idle days, letting the lifetime numbers
    /// carry forward unchanged.
    /// </summary>
    public static bool IsZero(DriveUsageStats delta)
    {
        // SinceUtc is deliberately left out, because only the counters decide whether there was
        // any activity.
        return delta.GetRequests == 0
            && delta.PutRequests == 0
            && delta.ListRequests == 0
            && delta.DeleteRequests == 0
            && delta.HeadRequests == 0
            && delta.BytesUploaded == 0
            && delta.BytesDownloaded == 0;
    }
}
