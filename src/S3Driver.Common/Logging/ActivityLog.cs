/*
 * Writes one structured log line per audited drive event through Serilog's static Log, and every
 * line starts with "Activity:". Events that lose or divert a change go out as warnings: conflicts,
 * offline queueing, anomaly pauses, dropped changes and blocked encrypted files. All other events
 * go out as information. Named placeholders such as {Key} keep each value as a structured property
 * as well as in the text.
 */
using Serilog;

namespace S3Driver.Common.Logging;

/// <summary>
/// One log line for each file-system event worth auditing, written through Serilog's static
/// logger.
/// </summary>
public static class ActivityLog
{
    public static void FileWritten(string key, long size) => Log.Information("Activity: wrote {Key} ({Size} bytes)", key, size);

    public static void FileDeleted(string key) => Log.Information("Activity: deleted file {Key}", key);

    public static void DirectoryDeleted(string key) => Log.Information("Activity: deleted folder {Key}", key);

    public static void Renamed(string oldKey, string newKey) => Log.Information("Activity: renamed {OldKey} to {NewKey}", oldKey, newKey);

    public static void ConflictDetected(string key, string conflictKey) =>
        Log.Warning("Activity: {Key} changed elsewhere since it was opened; the edit was saved as {ConflictKey}", key, conflictKey);

    public static void OfflineWriteQueued(string key) => Log.Warning("Activity: {Key} could not be uploaded and was queued offline", key);

    public static void OfflineWriteSynced(string key) => Log.Information("Activity: queued offline write of {Key} synced", key);

    /// <summary>
    /// Placeholders bind by position, not by parameter order, so operationCount is passed first to
    /// match {OperationCount} leading the template; the same holds for key before driveDisplayName
    /// below.
    /// </summary>
    public static void AnomalyDetected(string driveDisplayName, int operationCount) =>
        Log.Warning("Activity: {OperationCount} destructive operations in the window on {Drive}; changes paused", operationCount, driveDisplayName);

    public static void BlockedByAnomalyPause(string key) => Log.Warning("Activity: change to {Key} dropped while paused after an anomaly", key);

    public static void AnomalyPauseResumed(string driveDisplayName) => Log.Information("Activity: {Drive} resumed after an anomaly pause", driveDisplayName);

    public static void EncryptedFileBlocked(string driveDisplayName, string key) =>
        Log.Warning("Activity: encrypted file {Key} opened on {Drive}, which has no passphrase", key, driveDisplayName);
}
