using Fsp;
using S3Driver.Common.Activity;
using S3Driver.Common.Caching;
using S3Driver.Common.Encryption;
using S3Driver.Common.Models;
using S3Driver.Common.Offline;
using S3Driver.Common.S3;
using S3Driver.Common.Usage;
using S3Driver.DriveEngine.Interop;
using Serilog;

namespace S3Driver.DriveEngine;

/// <summary>
/// Mounts and unmounts drives. Each drive gets its own S3 client, usage meter, encryption layer
/// and file system, mounted through WinFsp on its drive letter; the file systems' events are
/// raised again here for the tray and windows. A timer retries each drive's offline writes and
/// flushes its usage and cache counters into their stores.
/// </summary>
public sealed class DriveMountManager : IDisposable
{
    private static readonly TimeSpan MaintenanceInterval = TimeSpan.FromSeconds(30);
    private readonly Dictionary<Guid, MountedDrive> _mounted = new();
    private readonly object _lock = new();
    private readonly Timer _maintenanceTimer;
    private int _maintenanceRunning;

    public DriveMountManager()
    {
        _maintenanceTimer = new Timer(_ => RunMaintenance(), null, MaintenanceInterval, MaintenanceInterval);
    }

    public event Action<FileConflictInfo>? ConflictDetected;
    public event Action<OfflineWriteInfo>? OfflineWriteQueued;
    public event Action<OfflineWriteInfo>? OfflineWriteSynced;
    public event Action<AnomalyDetectedInfo>? AnomalyDetected;
    public event Action<EncryptedFileBlockedInfo>? EncryptedFileBlocked;

    /// <summary>
    /// Drive display name, key, bytes sent so far, total bytes of an encrypted upload.
    /// </summary>
    public event Action<string, string, long, long>? EncryptionUploadProgress;

    public UsageStore UsageStore { get; } = new();
    public CacheStatsStore CacheStatsStore { get; } = new();
    /// <summary>
    /// File operations of every drive, drained by the license check that reports them.
    /// </summary>
    public OperationLogBuffer OperationLog { get; } = new();

    public IReadOnlyCollection<Guid> MountedIds
    {
        get
        {
            lock (_lock)
            {
                return _mounted.Keys.ToList();
            }
        }
    }

    public bool IsMounted(Guid id)
    {
        lock (_lock)
        {
            return _mounted.ContainsKey(id);
        }
    }

    /// <summary>
    /// Mounts the drive on "{DriveLetter}:", as a network drive unless it is shown as a fixed
    /// disk. Throws when it is already mounted or WinFsp refuses the mount.
    /// </summary>
    public void Mount(DriveMountSettings settings)
    {
        lock (_lock)
        {
            if (_mounted.ContainsKey(settings.Id))
            {
                throw new InvalidOperationException($"{settings.DisplayName} is already mounted.");
            }

            var client = new S3StorageClient(settings.Connection);
            var meter = new UsageMeter();
            var encryption = new EncryptingS3StorageClient(new MeteredS3StorageClient(client, meter), settings.ClientEncryption);
            var fileSystem = new S3FileSystem(encryption, settings, operationLog: OperationLog);
            fileSystem.ConflictDetected += info => ConflictDetected?.Invoke(info);
            fileSystem.OfflineWriteQueued += info => OfflineWriteQueued?.Invoke(info);
            fileSystem.OfflineWriteSynced += info => OfflineWriteSynced?.Invoke(info);
            fileSystem.AnomalyDetected += info => AnomalyDetected?.Invoke(info);
            fileSystem.EncryptedFileBlocked += info => EncryptedFileBlocked?.Invoke(info);
            encryption.UploadProgress += (key, sent, total) =>
                EncryptionUploadProgress?.Invoke(settings.DisplayName, key, sent, total);

            var host = new FileSystemHost(fileSystem)
            {
                SectorSize = 4096,
                SectorsPerAllocationUnit = 1,
                MaxComponentLength = 255,
                FileInfoTimeout = 1000,
                CaseSensitiveSearch = true,
                CasePreservedNames = true,
                UnicodeOnDisk = true,
                PersistentAcls = true,
                FileSystemName = "S3Driver",
                // A UNC prefix is what makes WinFsp present the volume as a network drive.
                Prefix = settings.ShowAsFixedDisk ? null : $@"\S3Driver\{settings.Connection.BucketName}"
            };
            var status = host.Mount($"{settings.DriveLetter}:");
            if (status != NtStatus.Success)
            {
                host.Dispose();
                client.Dispose();
                throw new IOException($"Mounting {settings.DriveLetter}: failed (NTSTATUS 0x{status:X8}).");
            }

            _mounted[settings.Id] = new MountedDrive(client, meter, fileSystem, host);
            Log.Information("Mounted {Drive} on {Letter}:", settings.DisplayName, settings.DriveLetter);
        }
    }

    /// <summary>
    /// Unmounts the drive, then flushes its last counters so none are lost.
    /// </summary>
    public void Unmount(Guid id)
    {
        MountedDrive? drive;
        lock (_lock)
        {
            if (!_mounted.Remove(id, out drive))
            {
                return;
            }
        }

        drive.Host.Unmount();
        drive.Host.Dispose();
        Flush(id, drive);
        drive.Client.Dispose();
        Log.Information("Unmounted drive {Id}", id);
    }

    public void UnmountAll()
    {
        foreach (var id in MountedIds)
        {
            Unmount(id);
        }
    }

    /// <summary>
    /// Merges each mounted drive's usage since the last flush into <see cref="UsageStore"/>.
    /// </summary>
    public void FlushUsage()
    {
        foreach (var (id, drive) in Snapshot())
        {
            UsageStore.MergeDelta(id, drive.Meter.DrainDelta());
        }
    }

    /// <summary>
    /// Merges each mounted drive's cache counters since the last flush into
    /// <see cref="CacheStatsStore"/>.
    /// </summary>
    public void FlushCacheStats()
    {
        foreach (var (id, drive) in Snapshot())
        {
            CacheStatsStore.MergeDelta(id, drive.FileSystem.DrainCacheStats());
        }
    }

    public bool IsDrivePausedByAnomaly(Guid id) => Find(id)?.FileSystem.IsPausedByAnomaly ?? false;

    public void ResumeAfterAnomaly(Guid id) => Find(id)?.FileSystem.ResumeAfterAnomaly();

    /// <summary>
    /// Writes of the drive still waiting in its offline queue.
    /// </summary>
    public int GetInFlightUploadCount(Guid id) => Find(id)?.FileSystem.PendingWriteCount ?? 0;

    public void Dispose()
    {
        _maintenanceTimer.Dispose();
        UnmountAll();
    }

    /// <summary>
    /// Runs on the timer; a run still busy retrying uploads makes the next tick skip.
    /// </summary>
    private void RunMaintenance()
    {
        if (Interlocked.Exchange(ref _maintenanceRunning, 1) == 1)
        {
            return;
        }
        try
        {
            foreach (var (id, drive) in Snapshot())
            {
                try
                {
                    drive.FileSystem.RetryPendingWrites();
                    Flush(id, drive);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Maintenance failed for drive {Id}", id);
                }
            }
        }
        finally
        {
            Volatile.Write(ref _maintenanceRunning, 0);
        }
    }

    private void Flush(Guid id, MountedDrive drive)
    {
        UsageStore.MergeDelta(id, drive.Meter.DrainDelta());
        CacheStatsStore.MergeDelta(id, drive.FileSystem.DrainCacheStats());
    }

    private MountedDrive? Find(Guid id)
    {
        lock (_lock)
        {
            return _mounted.GetValueOrDefault(id);
        }
    }

    private List<(Guid Id, MountedDrive Drive)> Snapshot()
    {
        lock (_lock)
        {
            return _mounted.Select(pair => (pair.Key, pair.Value)).ToList();
        }
    }

    private sealed record MountedDrive(S3StorageClient Client, UsageMeter Meter, S3FileSystem FileSystem, FileSystemHost Host);
}
