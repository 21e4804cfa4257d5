/*
 * Presents an S3 bucket as a WinFsp file system: paths become object keys, and directories are key
 * prefixes that may also have a zero-byte "key/" marker object. Open only looks up metadata.
 * Content is fetched by EnsureMaterialized on the first read, write or resize, into a per-handle
 * stream: a MemoryStream, or a private temp copy of the disk cache file. Writes mark the handle
 * dirty, and Cleanup uploads it. The upload goes to a conflict key if the ETag changed since open,
 * and into the pending queue when the network is unreachable. Short-lived stat and listing caches
 * are shared by all handles and invalidated by every mutating callback, and deletes and uploads
 * feed an optional anomaly detector that can pause them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Fsp;
using Fsp.Interop;
using S3Driver.Common.Activity;
using S3Driver.Common.Caching;
using S3Driver.Common.Encryption;
using S3Driver.Common.Io;
using S3Driver.Common.Logging;
using S3Driver.Common.Models;
using S3Driver.Common.Offline;
using S3Driver.Common.S3;
using S3Driver.Common.Security;
using S3Driver.DriveEngine.Interop;
using Serilog;
using FileInfo = Fsp.Interop.FileInfo;

namespace S3Driver.DriveEngine;

/// <summary>
/// Each open handle is an S3FileDesc returned to WinFsp as FileDesc; FileNode is always set to null
/// and never read, so all per-handle state lives in the descriptor and all shared state lives in
/// the fields below.
/// </summary>
internal sealed class S3FileSystem : FileSystemBase
{
    /// <summary>
    /// Bit tested in the Flags argument of Cleanup; when set, Cleanup deletes the object instead of
    /// uploading the handle's content.
    /// </summary>
    private const uint FspCleanupDelete = 0x01;
    /// <summary>
    /// Stat and listing results are reused for ten seconds, so changes made to the bucket by other
    /// clients can stay invisible for up to that long.
    /// </summary>
    private static readonly TimeSpan MetadataCacheTtl = TimeSpan.FromSeconds(10);
    /// <summary>
    /// At most one EncryptedFileBlocked event is raised per key in any thirty-second window; the
    /// activity log entry is still written every time.
    /// </summary>
    private static readonly TimeSpan BlockedNotificationCooldown = TimeSpan.FromSeconds(30);
    private readonly IS3StorageClient _s3;
    private readonly DriveMountSettings _settings;
    private readonly OperationLogBuffer? _operationLog;
    private readonly SharedBandwidthLimiter _uploadLimiter;
    private readonly SharedBandwidthLimiter _downloadLimiter;
    private readonly DiskContentCache? _contentCache;
    private readonly PendingWriteQueue _pendingWrites;
    private readonly AnomalyDetector? _anomalyDetector;
    /// <summary>
    /// Volatile because WinFsp callbacks read it on many threads, while RecordDestructiveOperation
    /// and ResumeAfterAnomaly write it without taking any lock.
    /// </summary>
    private volatile bool _pausedByAnomaly;
    /// <summary>
    /// Keyed by object key without a trailing slash; filled by TryStatEntry after a lookup and by
    /// BuildDirectoryEntries from listings.
    /// </summary>
    private readonly TtlCache<string, StatEntry> _statCache = new(MetadataCacheTtl);
    /// <summary>
    /// Keyed by the listing prefix, which ends in "/" or is empty for the bucket root.
    /// </summary>
    private readonly TtlCache<string, IReadOnlyList<S3ObjectSummary>> _listCache = new(MetadataCacheTtl);
    private readonly TtlCache<string, bool> _blockedNotificationCooldown = new(BlockedNotificationCooldown);

    public event Action<FileConflictInfo>? ConflictDetected;
    public event Action<OfflineWriteInfo>? OfflineWriteQueued;
    public event Action<OfflineWriteInfo>? OfflineWriteSynced;
    public event Action<AnomalyDetectedInfo>? AnomalyDetected;
    public event Action<EncryptedFileBlockedInfo>? EncryptedFileBlocked;

    public int PendingWriteCount => _pendingWrites.Count;
    public bool IsPausedByAnomaly => _pausedByAnomaly;

    /// <summary>
    /// Clears the pause and resets the detector, so the next destructive operation starts counting
    /// afresh instead of tripping again at once.
    /// </summary>
    public void ResumeAfterAnomaly()
    {
        _pausedByAnomaly = false;
        _anomalyDetector?.Reset();
        ActivityLog.AnomalyPauseResumed(_settings.DisplayName);
    }

    /// <summary>
    /// Returns an empty delta when the disk content cache is disabled.
    /// </summary>
    public CacheStatsDelta DrainCacheStats() => _contentCache?.DrainStatsDelta() ?? default;

    /// <summary>
    /// The upload and download limiters are each shared by every stream this mount throttles, so
    /// the configured limits apply to the mount as a whole. The pending queue and the cache
    /// directory are both keyed by the drive id, which keeps separate mounts apart.
    /// </summary>
    public S3FileSystem(
        IS3StorageClient s3,
        DriveMountSettings settings,
        string? contentCacheRootOverride = null,
        string? pendingWriteRootOverride = null,
        OperationLogBuffer? operationLog = null)
    {
        _s3 = s3;
        _settings = settings;
        _operationLog = operationLog;
        _uploadLimiter = new SharedBandwidthLimiter(settings.Bandwidth.UploadLimitKBps);
        _downloadLimiter = new SharedBandwidthLimiter(settings.Bandwidth.DownloadLimitKBps);
        _pendingWrites = new PendingWriteQueue(settings.Id, pendingWriteRootOverride);
        if (settings.Anomaly.Enabled)
        {
            _anomalyDetector = new AnomalyDetector(
                settings.Anomaly.MaxOperationsPerWindow,
                TimeSpan.FromSeconds(settings.Anomaly.WindowSeconds));
        }
        if (settings.Cache.Enabled)
        {
            // The drive id is formatted with "N", which gives 32 hex digits without hyphens, as
            // the last directory name.
            var root = contentCacheRootOverride ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RenviNor.", "S3Driver", "ContentCache", settings.Id.ToString("N"));
            // Converts megabytes to bytes in long arithmetic; for example, MaxSizeMB 512 becomes
            // 536870912.
            _contentCache = new DiskContentCache(root, settings.Cache.MaxSizeMB * 1024L * 1024L);
        }
    }

    /// <summary>
    /// Any exception escaping a callback is logged and reported to WinFsp as an I/O error instead
    /// of propagating out of the callback.
    /// </summary>
    public override int ExceptionHandler(Exception ex)
    {
        Log.Error(ex, "Unhandled exception in WinFsp callback");
        return NtStatus.UnexpectedIoError;
    }

    // ---------------------------------------------------------------- metadata

    public override int GetVolumeInfo(out VolumeInfo VolumeInfo)
    {
        // The total and free sizes are constants, not derived from the bucket; the free size is
        // half the total.
        VolumeInfo = default;
        VolumeInfo.TotalSize = 1099511627776L;
        VolumeInfo.FreeSize = 549755813888L;
        VolumeInfo.SetVolumeLabel(_settings.DisplayName);
        return NtStatus.Success;
    }

    /// <summary>
    /// Built once when the type is initialised and returned for every path by GetSecurityByName and
    /// GetSecurity.
    /// </summary>
    private static readonly byte[] DefaultSecurityDescriptor = BuildDefaultSecurityDescriptor();

    private static byte[] BuildDefaultSecurityDescriptor()
    {
        // Parses the SDDL text and serialises it into the self-relative binary form that the
        // WinFsp security arguments carry.
        var raw = new RawSecurityDescriptor("O:BAG:BAD:PAI(A;OICI;FA;;;WD)");
        var buf = new byte[raw.BinaryLength];
        raw.GetBinaryForm(buf, 0);
        return buf;
    }

    public override int GetSecurityByName(string FileName, out uint FileAttributes,
        ref byte[] SecurityDescriptor)
    {
        // The empty key is the drive root, which is always reported as an existing directory
        // without asking S3.
        var key = S3PathUtil.ToKey(FileName);
        SecurityDescriptor = DefaultSecurityDescriptor;
        if (key.Length == 0)
        {
            FileAttributes = (uint)System.IO.FileAttributes.Directory;
            return NtStatus.Success;
        }
        // Files are reported Normal plus Offline, and the read-only mount setting adds ReadOnly; a
        // key found neither as an object nor as a prefix gives ObjectNameNotFound.
        if (TryStat(key, out var isDir, out var size, out var modified))
        {
            FileAttributes = (uint)(isDir
                ? System.IO.FileAttributes.Directory
                : System.IO.FileAttributes.Normal | System.IO.FileAttributes.Offline);
            if (_settings.ReadOnly) FileAttributes |= (uint)System.IO.FileAttributes.ReadOnly;
            return NtStatus.Success;
        }
        FileAttributes = 0;
        return NtStatus.ObjectNameNotFound;
    }

    public override int Create(string FileName, uint CreateOptions, uint GrantedAccess,
        uint FileAttributes, byte[] SecurityDescriptor, ulong AllocationSize,
        out object? FileNode, out object? FileDesc, out Fsp.Interop.FileInfo FileInfo,
        out string NormalizedName)
    {
        FileNode = null;
        FileDesc = null;
        FileInfo = default;
        NormalizedName = FileName;
        // On a read-only mount nothing is created, and the out parameters keep the defaults set
        // above.
        if (_settings.ReadOnly) return NtStatus.MediaWriteProtected;

        var key = S3PathUtil.ToKey(FileName);
        // FILE_DIRECTORY_FILE in CreateOptions separates directory creation from file creation.
        var isDirectory = (CreateOptions & FILE_DIRECTORY_FILE) != 0;
        var desc = new S3FileDesc { Key = key, IsDirectory = isDirectory };

        if (isDirectory)
        {
            // A directory exists in S3 at once, as an empty "key/" marker object, while a new file
            // is not uploaded until Cleanup.
            _s3.PutObjectAsync(key + "/", Stream.Null, default).GetAwaiter().GetResult();
            FillDirectoryInfo(ref desc.Info);
        }
        else
        {
            desc.ContentStream = new MemoryStream();
            // Materialized stops EnsureMaterialized from downloading a key that may not exist yet,
            // and Dirty makes Cleanup upload the file even if nothing is ever written to it.
            desc.Materialized = true;
            desc.Dirty = true;
            FillFileInfo(ref desc.Info, 0);
        }
        // Both caches are dropped so that the next stat and the next listing of the parent
        // directory go back to S3.
        _statCache.Invalidate(key);
        _listCache.Invalidate(ParentPrefix(key));
        FileDesc = desc;
        FileInfo = desc.Info;
        return NtStatus.Success;
    }

    public override int Open(string FileName, uint CreateOptions, uint GrantedAccess,
        out object? FileNode, out object? FileDesc, out Fsp.Interop.FileInfo FileInfo,
        out string NormalizedName)
    {
        FileNode = null;
        FileDesc = null;
        FileInfo = default;
        NormalizedName = FileName;
        var key = S3PathUtil.ToKey(FileName);

        // The root descriptor is built directly because its empty key cannot be looked up as an
        // object.
        if (key.Length == 0)
        {
            var root = new S3FileDesc { Key = string.Empty, IsDirectory = true };
            FillDirectoryInfo(ref root.Info);
            FileDesc = root;
            FileInfo = root.Info;
            return NtStatus.Success;
        }

        // Opening reads only metadata, from the stat cache or S3; the content is left untouched
        // until the first read or write.
        if (!TryStatEntry(key, out var entry))
            return NtStatus.ObjectNameNotFound;

        var desc = new S3FileDesc { Key = key, IsDirectory = entry.IsDirectory };
        if (entry.IsDirectory)
        {
            FillDirectoryInfo(ref desc.Info);
        }
        else
        {
            FillFileInfo(ref desc.Info, entry.Size, entry.LastModified);
            // Recorded for Cleanup's conflict check; when it is null, as for a newly created file,
            // Cleanup uploads without comparing ETags.
            desc.OpenETag = entry.ETag;
        }
        FileDesc = desc;
        FileInfo = desc.Info;
        return NtStatus.Success;
    }

    /// <summary>
    /// Replaces the handle's content with an empty dirty buffer, which is uploaded at Cleanup. The
    /// cached copy of the old content is removed because it no longer matches what will be stored.
    /// </summary>
    public override int Overwrite(object FileNode, object FileDesc, uint FileAttributes,
        bool ReplaceFileAttributes, ulong AllocationSize, out Fsp.Interop.FileInfo FileInfo)
    {
        var desc = (S3FileDesc)FileDesc;
        if (_settings.ReadOnly) { FileInfo = desc.Info; return NtStatus.MediaWriteProtected; }
        lock (desc.SyncRoot)
        {
            // Releases the previous stream first, so that an owned temp copy is not leaked when
            // the stream is replaced.
            desc.ReleaseContentStream();
            desc.ContentStream = new MemoryStream();
            desc.Materialized = true;
            desc.Dirty = true;
            FillFileInfo(ref desc.Info, 0);
            FileInfo = desc.Info;
        }
        _statCache.Invalidate(desc.Key);
        _listCache.Invalidate(ParentPrefix(desc.Key));
        _contentCache?.Remove(desc.Key);
        return NtStatus.Success;
    }

    /// <summary>
    /// Runs when the last user handle closes: first the anomaly pause check, then the delete path,
    /// then the upload path. Every failure is caught and logged, so WinFsp never sees an error from
    /// Cleanup, and a failure that is not a connectivity problem leaves the change only in the log.
    /// </summary>
    public override void Cleanup(object FileNode, object FileDesc, string? FileName, uint Flags)
    {
        var desc = (S3FileDesc)FileDesc;
        try
        {
            lock (desc.SyncRoot)
            {
                // While paused, both deletes and uploads for this handle are dropped; clearing
                // Dirty means the buffered changes are not uploaded.
                if (_pausedByAnomaly)
                {
                    ActivityLog.BlockedByAnomalyPause(desc.Key);
                    desc.Dirty = false;
                    return;
                }
                if ((Flags & FspCleanupDelete) != 0)
                {
                    if (desc.IsDirectory)
                    {
                        // Only the marker object is removed; CanDelete has already refused
                        // directories that still have children.
                        _s3.DeleteObjectAsync(desc.Key + "/", default).GetAwaiter().GetResult();
                        ActivityLog.DirectoryDeleted(desc.Key);
                        _operationLog?.Record(_settings.Id, OperationEventType.DirectoryDeleted, desc.Key);
                    }
                    else
                    {
                        _s3.DeleteObjectAsync(desc.Key).GetAwaiter().GetResult();
                        ActivityLog.FileDeleted(desc.Key);
                        _operationLog?.Record(_settings.Id, OperationEventType.FileDeleted, desc.Key);
                        // The cached content is removed so that a later object with the same key
                        // cannot be served the old bytes.
                        _contentCache?.Remove(desc.Key);
                    }
                    _statCache.Invalidate(desc.Key);
                    _listCache.Invalidate(ParentPrefix(desc.Key));
                    desc.ReleaseContentStream();
                    // Deletes count toward the anomaly detector's window.
                    RecordDestructiveOperation();
                    return;
                }
                // Directories, clean handles and handles that never got a content stream have
                // nothing to upload.
                if (!desc.IsDirectory && desc.Dirty && desc.ContentStream != null)
                {
                    try
                    {
                        // Conflict check: compare the object's current ETag with the
                        // ETag observed at open time.
                        var currentETag = desc.OpenETag != null ? TryGetCurrentETag(desc.Key) : null;
                        // If the object changed since open, the local content is stored under a
                        // new key and the remote object is left as is. For example,
                        // "docs/report.txt" would be written as "docs/report (conflict
                        // <stamp>).txt".
                        if (desc.OpenETag != null && currentETag != null &&
                            currentETag != desc.OpenETag)
                        {
                            var conflictKey = BuildConflictKey(desc.Key);
                            // Rewinds the stream because earlier writes leave its position at the
                            // end of the written data.
                            desc.ContentStream.Position = 0;
                            // leaveInnerOpen keeps the handle's stream usable after the upload,
                            // since it is still used for the write-through and is released only
                            // later.
                            using (var throttled = new ThrottledStream(desc.ContentStream, _uploadLimiter, leaveInnerOpen: true))
                                _s3.PutObjectAsync(conflictKey, throttled, default).GetAwaiter().GetResult();
                            ActivityLog.ConflictDetected(desc.Key, conflictKey);
                            _listCache.Invalidate(ParentPrefix(conflictKey));
                            desc.Dirty = false;
                            ConflictDetected?.Invoke(new FileConflictInfo(
                                _settings.DisplayName, desc.Key, conflictKey, DateTime.UtcNow));
                        }
                        else
                        {
                            // The length is taken before the upload, for the activity log.
                            long uploadedSize = desc.ContentStream.Length;
                            desc.ContentStream.Position = 0;
                            string? newETag;
                            using (var throttled = new ThrottledStream(desc.ContentStream, _uploadLimiter, leaveInnerOpen: true))
                                newETag = _s3.PutObjectAsync(desc.Key, throttled, default).GetAwaiter().GetResult();
                            ActivityLog.FileWritten(desc.Key, uploadedSize);
                            _operationLog?.Record(_settings.Id, OperationEventType.FileUploaded, desc.Key);
                            desc.Dirty = false;
                            _statCache.Invalidate(desc.Key);
                            _listCache.Invalidate(ParentPrefix(desc.Key));
                            // Uploads count toward the anomaly window just as deletes do.
                            RecordDestructiveOperation();
                            if (!string.IsNullOrEmpty(newETag))
                            {
                                // Later conflict checks on this descriptor compare against the
                                // version just written, not the one seen at open.
                                desc.OpenETag = newETag;
                                // write-through: the freshly written content is also valid cache content
                                if (_contentCache != null)
                                {
                                    desc.ContentStream.Position = 0;
                                    _contentCache.Put(desc.Key, newETag, desc.ContentStream);
                                }
                            }
                        }
                    }
                    catch (Exception ex) when (ConnectivityClassifier.IsConnectivityFailure(ex))
                    {
                        // Offline-friendly write path: keep the changes in the local
                        // pending queue instead of failing the save.
                        desc.ContentStream.Position = 0;
                        // The catch also covers the conflict branch, so an unreachable network
                        // queues the content under the original key. The rewound stream is copied
                        // into the queue, and RetryPendingWrites uploads it later.
                        _pendingWrites.Enqueue(desc.Key, desc.ContentStream);
                        desc.Dirty = false;
                        ActivityLog.OfflineWriteQueued(desc.Key);
                        OfflineWriteQueued?.Invoke(new OfflineWriteInfo(_settings.DisplayName, desc.Key));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Cleanup failed for {Key}", desc.Key);
        }
    }

    public override void Close(object FileNode, object FileDesc)
    {
        var desc = (S3FileDesc)FileDesc;
        // Releases the handle's stream; a temp copy owned by the descriptor is removed along with
        // it.
        desc.ReleaseContentStream();
    }

    private void RecordDestructiveOperation()
    {
        // Does nothing without a detector or while already paused, so the event fires once per
        // pause.
        if (_anomalyDetector == null || _pausedByAnomaly) return;
        // When the detector reports that its limit is crossed, the mount is paused; the reported
        // count is the detector's current count after this operation.
        if (_anomalyDetector.RecordOperation())
        {
            _pausedByAnomaly = true;
            var count = _anomalyDetector.CurrentCount;
            ActivityLog.AnomalyDetected(_settings.DisplayName, count);
            AnomalyDetected?.Invoke(new AnomalyDetectedInfo(
                _settings.Id, _settings.DisplayName, count, DateTime.UtcNow));
        }
    }

    /// <summary>
    /// Uploads queued offline writes in the order GetAll returns them. An entry whose local file
    /// has vanished is dropped. A connectivity failure marks that entry and ends the pass, leaving
    /// the rest for later, while any other failure is logged, marked, and the loop continues.
    /// </summary>
    public void RetryPendingWrites()
    {
        foreach (var entry in _pendingWrites.GetAll())
        {
            var localPath = _pendingWrites.GetLocalPath(entry);
            if (!File.Exists(localPath)) { _pendingWrites.Remove(entry.Key); continue; }
            try
            {
                // The throttled stream is created without leaveInnerOpen, so disposing it also
                // closes the file it opened.
                using (var throttled = new ThrottledStream(File.OpenRead(localPath), _uploadLimiter))
                    _s3.PutObjectAsync(entry.Key, throttled).GetAwaiter().GetResult();
                // The entry is removed only after a successful put, and the caches are then
                // dropped so the uploaded version becomes visible.
                _pendingWrites.Remove(entry.Key);
                _statCache.Invalidate(entry.Key);
                _listCache.Invalidate(ParentPrefix(entry.Key));
                ActivityLog.OfflineWriteSynced(entry.Key);
                OfflineWriteSynced?.Invoke(new OfflineWriteInfo(_settings.DisplayName, entry.Key));
            }
            catch (Exception ex) when (ConnectivityClassifier.IsConnectivityFailure(ex))
            {
                _pendingWrites.MarkAttempt(entry.Key);
                break; // still offline; stop and retry later
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to sync queued offline write for {Key}", entry.Key);
                _pendingWrites.MarkAttempt(entry.Key);
            }
        }
    }

    // ---------------------------------------------------------------- io

    public override int Read(object FileNode, object FileDesc, IntPtr Buffer, ulong Offset,
        uint Length, out uint BytesTransferred)
    {
        // The whole object is materialized on the first read, and each read then copies a slice of
        // it. For example, with a 100-byte stream, Offset 90 and Length 4096, count is 10. An
        // Offset at or beyond the end gives EndOfFile, and blocked encrypted content gives
        // AccessDenied.
        BytesTransferred = 0;
        var desc = (S3FileDesc)FileDesc;
        // The lock serialises reads, writes and resizes on the same handle, because they share one
        // stream and its position.
        lock (desc.SyncRoot)
        {
            try { EnsureMaterialized(desc); }
            catch (EncryptedContentBlockedException) { return NtStatus.AccessDenied; }
            var stream = desc.ContentStream!;
            if ((long)Offset >= stream.Length) return NtStatus.EndOfFile;
            stream.Seek((long)Offset, SeekOrigin.Begin);
            var count = (int)Math.Min(Length, stream.Length - (long)Offset);
            var managed = new byte[count];
            var read = stream.Read(managed, 0, count);
            Marshal.Copy(managed, 0, Buffer, read);
            BytesTransferred = (uint)read;
            return NtStatus.Success;
        }
    }

    /// <summary>
    /// Writes into the materialized stream, and Cleanup uploads the result later. WriteToEndOfFile
    /// appends at the current length. Otherwise the write goes at Offset, and a position past the
    /// end lengthens the stream, with the gap read back as zeros.
    /// </summary>
    public override int Write(object FileNode, object FileDesc, IntPtr Buffer, ulong Offset,
        uint Length, bool WriteToEndOfFile, bool ConstrainedIo,
        out uint BytesTransferred, out Fsp.Interop.FileInfo FileInfo)
    {
        BytesTransferred = 0;
        var desc = (S3FileDesc)FileDesc;
        if (_settings.ReadOnly) { FileInfo = desc.Info; return NtStatus.MediaWriteProtected; }
        lock (desc.SyncRoot)
        {
            try { EnsureMaterialized(desc); }
            catch (EncryptedContentBlockedException) { FileInfo = desc.Info; return NtStatus.AccessDenied; }
            var stream = desc.ContentStream!;
            long position = WriteToEndOfFile ? stream.Length : (long)Offset;
            // Constrained I/O never grows the file: a write starting at or past the end transfers
            // nothing, and a longer write is clipped. For example, with length 100, position 90
            // and Length 20, only 10 bytes are written.
            if (ConstrainedIo)
            {
                if (position >= stream.Length) { BytesTransferred = 0; FillFileInfo(ref desc.Info, stream.Length); FileInfo = desc.Info; return NtStatus.Success; }
                Length = (uint)Math.Min(Length, stream.Length - position);
            }
            var managed = new byte[Length];
            Marshal.Copy(Buffer, managed, 0, (int)Length);
            stream.Seek(position, SeekOrigin.Begin);
            stream.Write(managed, 0, (int)Length);
            BytesTransferred = Length;
            desc.Dirty = true;
            // FillFileInfo rebuilds the attributes and times too, so values set through
            // SetBasicInfo are replaced here.
            FillFileInfo(ref desc.Info, stream.Length);
            FileInfo = desc.Info;
            return NtStatus.Success;
        }
    }

    /// <summary>
    /// Flush uploads nothing; content reaches S3 only in Cleanup.
    /// </summary>
    public override int Flush(object FileNode, object FileDesc, out Fsp.Interop.FileInfo FileInfo)
    {
        var desc = (S3FileDesc)FileDesc;
        FileInfo = desc.Info;
        return NtStatus.Success;
    }

    public override int GetFileInfo(object FileNode, object FileDesc, out Fsp.Interop.FileInfo FileInfo)
    {
        var desc = (S3FileDesc)FileDesc;
        lock (desc.SyncRoot)
        {
            // For a file whose content is loaded, the size comes from the live stream, because it
            // may have changed through writes or resizes.
            if (!desc.IsDirectory && desc.ContentStream != null)
                FillFileInfo(ref desc.Info, desc.ContentStream.Length);
            FileInfo = desc.Info;
        }
        return NtStatus.Success;
    }

    public override int SetBasicInfo(object FileNode, object FileDesc, uint FileAttributes,
        ulong CreationTime, ulong LastAccessTime, ulong LastWriteTime, ulong ChangeTime,
        out Fsp.Interop.FileInfo FileInfo)
    {
        var desc = (S3FileDesc)FileDesc;
        lock (desc.SyncRoot)
        {
            // A zero time means leave it unchanged, and uint.MaxValue means leave the attributes
            // unchanged. The values are kept only in the descriptor and are never sent to S3.
            if (CreationTime != 0) desc.Info.CreationTime = CreationTime;
            if (LastAccessTime != 0) desc.Info.LastAccessTime = LastAccessTime;
            if (LastWriteTime != 0) desc.Info.LastWriteTime = LastWriteTime;
            if (ChangeTime != 0) desc.Info.ChangeTime = ChangeTime;
            if (FileAttributes != uint.MaxValue) desc.Info.FileAttributes = FileAttributes;
            FileInfo = desc.Info;
        }
        return NtStatus.Success;
    }

    public override int SetFileSize(object FileNode, object FileDesc, ulong NewSize,
        bool SetAllocationSize, out Fsp.Interop.FileInfo FileInfo)
    {
        var desc = (S3FileDesc)FileDesc;
        if (_settings.ReadOnly) { FileInfo = desc.Info; return NtStatus.MediaWriteProtected; }
        // Allocation-size requests are accepted without any effect; only real size changes alter
        // the content.
        if (SetAllocationSize) { FileInfo = desc.Info; return NtStatus.Success; }
        lock (desc.SyncRoot)
        {
            // Content is loaded first, so that truncating or extending works on the real object
            // bytes instead of an empty buffer.
            try { EnsureMaterialized(desc); }
            catch (EncryptedContentBlockedException) { FileInfo = desc.Info; return NtStatus.AccessDenied; }
            desc.ContentStream!.SetLength((long)NewSize);
            desc.Dirty = true;
            FillFileInfo(ref desc.Info, (long)NewSize);
            FileInfo = desc.Info;
        }
        return NtStatus.Success;
    }

    public override int CanDelete(object FileNode, object FileDesc, string FileName)
    {
        // Files can always be deleted on a writable mount; the deletion itself happens in Cleanup.
        if (_settings.ReadOnly) return NtStatus.MediaWriteProtected;
        var desc = (S3FileDesc)FileDesc;
        if (desc.IsDirectory)
        {
            // Any object under "key/" blocks the delete; the listing leaves out the directory's
            // own marker object.
            var children = _s3.ListObjectsAsync(desc.Key + "/").GetAwaiter().GetResult();
            if (children.Count > 0) return NtStatus.DirectoryNotEmpty;
        }
        return NtStatus.Success;
    }

    public override int Rename(object FileNode, object FileDesc, string FileName,
        string NewFileName, bool ReplaceIfExists)
    {
        if (_settings.ReadOnly) return NtStatus.MediaWriteProtected;
        var desc = (S3FileDesc)FileDesc;
        var oldKey = S3PathUtil.ToKey(FileName);
        var newKey = S3PathUtil.ToKey(NewFileName);
        // The collision check goes through TryStat and may therefore answer from the stat cache.
        if (!ReplaceIfExists && TryStat(newKey, out _, out _, out _))
            return NtStatus.ObjectNameCollision;

        if (desc.IsDirectory)
        {
            var oldPrefix = oldKey + "/";
            var newPrefix = newKey + "/";
            // Each key under the old prefix is copied to the matching key under the new prefix and
            // then deleted.
            foreach (var child in _s3.ListAllKeysAsync(oldPrefix).GetAwaiter().GetResult())
            {
                // For example, renaming "a" to "x" maps "a/b/c.txt" to "x/b/c.txt".
                var target = newPrefix + child.Substring(oldPrefix.Length);
                _s3.CopyObjectAsync(child, target).GetAwaiter().GetResult();
                _s3.DeleteObjectAsync(child).GetAwaiter().GetResult();
            }
            // The directory's own marker object, where it has one, is moved last, after its
            // children.
            if (_s3.ObjectExistsAsync(oldPrefix).GetAwaiter().GetResult())
            {
                _s3.CopyObjectAsync(oldPrefix, newPrefix).GetAwaiter().GetResult();
                _s3.DeleteObjectAsync(oldPrefix).GetAwaiter().GetResult();
            }
        }
        else
        {
            // A file is renamed by a server-side copy followed by a delete of the old key.
            _s3.CopyObjectAsync(oldKey, newKey).GetAwaiter().GetResult();
            _s3.DeleteObjectAsync(oldKey).GetAwaiter().GetResult();
        }
        // Updated under the lock so that I/O on this handle never sees the key change midway
        // through an operation.
        lock (desc.SyncRoot) desc.Key = newKey;
        _statCache.Invalidate(oldKey);
        _statCache.Invalidate(newKey);
        _listCache.Invalidate(ParentPrefix(oldKey));
        _listCache.Invalidate(ParentPrefix(newKey));
        // The listings of both directories themselves are dropped, along with those of both
        // parents.
        _listCache.Invalidate(oldKey + "/");
        _listCache.Invalidate(newKey + "/");
        // Only the old key's cached content is removed; nothing is cached under the new key until
        // it is next downloaded or uploaded.
        _contentCache?.Remove(oldKey);
        ActivityLog.Renamed(oldKey, newKey);
        _operationLog?.Record(_settings.Id, OperationEventType.FileRenamed, oldKey + " -> " + newKey);
        return NtStatus.Success;
    }

    public override int GetSecurity(object FileNode, object FileDesc,
        ref byte[] SecurityDescriptor)
    {
        // Every object reports the same descriptor.
        SecurityDescriptor = DefaultSecurityDescriptor;
        return NtStatus.Success;
    }

    public override int SetSecurity(object FileNode, object FileDesc, AccessControlSections Sections,
        byte[] SecurityDescriptor)
    {
        // Security changes are accepted and discarded, so the next query still returns the shared
        // descriptor.
        return NtStatus.Success;
    }

    public override bool ReadDirectoryEntry(object FileNode, object FileDesc, string Pattern,
        string Marker, ref object? Context, out string FileName, out Fsp.Interop.FileInfo FileInfo)
    {
        var desc = (S3FileDesc)FileDesc;
        // The enumerator is kept in Context between calls, so one listing serves every call of a
        // single enumeration.
        var enumerator = (IEnumerator<(string Name, Fsp.Interop.FileInfo Info)>?)Context;
        if (enumerator == null)
        {
            enumerator = BuildDirectoryEntries(desc.Key).GetEnumerator();
            Context = enumerator;
            // On a continuation call, entries are skipped up to and including the one named
            // Marker. If no entry matches, the enumerator is used up and the call returns false.
            if (Marker != null)
            {
                // resume after the marker entry (continuation call)
                while (enumerator.MoveNext())
                {
                    if (enumerator.Current.Name == Marker) break;
                }
            }
        }
        if (!enumerator.MoveNext())
        {
            FileName = string.Empty;
            FileInfo = default;
            return false;
        }
        FileName = enumerator.Current.Name;
        FileInfo = enumerator.Current.Info;
        return true;
    }

    private IEnumerable<(string Name, Fsp.Interop.FileInfo Info)> BuildDirectoryEntries(string directoryKey)
    {
        // "." and ".." share one info block, stamped with the current time.
        var selfInfo = new Fsp.Interop.FileInfo();
        FillDirectoryInfo(ref selfInfo);
        yield return (".", selfInfo);
        yield return ("..", selfInfo);

        var prefix = directoryKey.Length == 0 ? string.Empty : directoryKey + "/";
        // Children are sorted by key with an ordinal, case-insensitive comparison, so the order is
        // stable across calls.
        foreach (var child in GetChildren(prefix).OrderBy(c => c.Key, StringComparer.OrdinalIgnoreCase))
        {
            var name = S3PathUtil.FileName(child.Key);
            // An entry whose S3PathUtil.FileName is empty is skipped.
            if (name.Length == 0) continue;
            var info = new Fsp.Interop.FileInfo();
            if (child.IsPrefix)
            {
                FillDirectoryInfo(ref info);
                // Seed the metadata cache so directory listings avoid per-entry
                // head requests when sub items are queried next.
                _statCache.Set(prefix + name, new StatEntry(true, 0, DateTime.UtcNow, null));
            }
            else
            {
                // Listed files carry the Offline hint and the listing's size and time, and their
                // ETag is cached for a later Open.
                FillFileInfo(ref info, child.Size, child.LastModified, offlineHint: true);
                _statCache.Set(prefix + name, new StatEntry(false, child.Size, child.LastModified, child.ETag));
            }
            yield return (name, info);
        }
    }

    // ---------------------------------------------------------------- helpers

    private IReadOnlyList<S3ObjectSummary> GetChildren(string prefix)
    {
        // The listing is served from the cache for up to ten seconds; TryStatFromS3 also uses it
        // to detect directories.
        if (_listCache.TryGet(prefix, out var cached)) return cached;
        var children = _s3.ListObjectsAsync(prefix).GetAwaiter().GetResult();
        _listCache.Set(prefix, children);
        return children;
    }

    /// <summary>
    /// Directories have size 0 and a null ETag; their LastModified is the time the entry was built.
    /// </summary>
    private readonly record struct StatEntry(bool IsDirectory, long Size, DateTime LastModified, string? ETag);

    private bool TryStat(string key, out bool isDirectory, out long size, out DateTime lastModified)
    {
        if (TryStatEntry(key, out var entry))
        {
            isDirectory = entry.IsDirectory;
            size = entry.Size;
            lastModified = entry.LastModified;
            return true;
        }
        isDirectory = false;
        size = 0;
        // On a miss the out values are placeholders, and callers use only the returned bool.
        lastModified = DateTime.UtcNow;
        return false;
    }

    private bool TryStatEntry(string key, out StatEntry entry)
    {
        // Only positive results are cached; a key that is not found is asked of S3 again on every
        // lookup.
        if (_statCache.TryGet(key, out entry)) return true;
        if (TryStatFromS3(key, out entry))
        {
            _statCache.Set(key, entry);
            return true;
        }
        entry = default;
        return false;
    }

    private bool TryStatFromS3(string key, out StatEntry entry)
    {
        // An object at the exact key wins, so a key that is both an object and a prefix is
        // reported as a file.
        if (_s3.ObjectExistsAsync(key).GetAwaiter().GetResult())
        {
            var head = _s3.HeadObjectAsync(key).GetAwaiter().GetResult();
            entry = new StatEntry(false, head.ContentLength, head.LastModified, head.ETag);
            return true;
        }
        // Otherwise the key is a directory if it has any children or a "key/" marker object.
        if (GetChildren(key + "/").Count > 0 || _s3.ObjectExistsAsync(key + "/").GetAwaiter().GetResult())
        {
            entry = new StatEntry(true, 0, DateTime.UtcNow, null);
            return true;
        }
        entry = default;
        return false;
    }

    private string? TryGetCurrentETag(string key)
    {
        try
        {
            // A missing or empty ETag becomes null, which makes Cleanup skip the conflict check.
            var head = _s3.HeadObjectAsync(key).GetAwaiter().GetResult();
            return string.IsNullOrEmpty(head.ETag) ? null : head.ETag;
        }
        catch (Exception ex) when (!ConnectivityClassifier.IsConnectivityFailure(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Without an ETag, size and tick count stand in; for example, a 2048-byte entry becomes
    /// "2048-" followed by the ticks of its LastModified.
    /// </summary>
    private static string ValidationToken(StatEntry entry) =>
        string.IsNullOrEmpty(entry.ETag) ? $"{entry.Size}-{entry.LastModified.Ticks}" : entry.ETag;

    /// <summary>
    /// For example, "a/b/c.txt" gives "a/b/", and "c.txt" gives the empty root prefix.
    /// </summary>
    private static string ParentPrefix(string key)
    {
        var lastSlash = key.LastIndexOf('/');
        return lastSlash >= 0 ? key.Substring(0, lastSlash + 1) : string.Empty;
    }

    private static string BuildConflictKey(string key)
    {
        var dir = ParentPrefix(key);
        var name = S3PathUtil.FileName(key);
        var ext = Path.GetExtension(name);
        var baseName = Path.GetFileNameWithoutExtension(name);
        // Local time to the second, so two conflicts on the same file within one second produce
        // the same key.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        return $"{dir}{baseName} (conflict {stamp}){ext}";
    }

    /// <summary>
    /// Lock-protected content acquisition. With an enabled disk content cache the
    /// desc receives a read-write handle to its own copy of the validated cached file (ETag check);
    /// otherwise a MemoryStream is built from the downloaded object.
    /// </summary>
    private void EnsureMaterialized(S3FileDesc desc)
    {
        // Returns at once once content is present, which makes every call after the first on a
        // handle cheap. Callers hold the descriptor's lock. Encrypted-content blocks are reported
        // here and then rethrown to the caller.
        if (desc.Materialized && desc.ContentStream != null) return;
        try
        {
            if (_contentCache != null)
            {
                // The cached file is valid only if its token matches the current ETag, or the size
                // and time when there is no ETag.
                var validation = TryStatEntry(desc.Key, out var entry)
                    ? ValidationToken(entry)
                    : Guid.NewGuid().ToString("N"); // local-only file: do not trust cache
                var cached = _contentCache.TryGet(desc.Key, validation);
                if (cached != null)
                {
                    // The handle edits its own copy, so edits that are never uploaded do not
                    // become the cache's copy of the remote content.
                    var copy = Path.GetTempFileName();
                    // overwrite is required because GetTempFileName has already created the empty
                    // file.
                    File.Copy(cached, copy, overwrite: true);
                    desc.ContentStream = new FileStream(copy, FileMode.Open,
                        FileAccess.ReadWrite, FileShare.ReadWrite);
                    desc.LocalCachePath = copy;
                    // The copy belongs to this handle and is deleted when its content is released.
                    desc.OwnsLocalCacheFile = true;
                    desc.Materialized = true;
                    return;
                }
                string localPath;
                using (var download = new ThrottledStream(
                    _s3.GetObjectStreamAsync(desc.Key).GetAwaiter().GetResult(), _downloadLimiter))
                {
                    // The download is written into the cache, and the handle then opens its own
                    // copy of the cached file instead of keeping the downloaded bytes in memory.
                    localPath = _contentCache.Put(desc.Key, validation, download);
                }
                var localCopy = Path.GetTempFileName();
                File.Copy(localPath, localCopy, overwrite: true);
                desc.ContentStream = new FileStream(localCopy, FileMode.Open,
                    FileAccess.ReadWrite, FileShare.ReadWrite);
                desc.LocalCachePath = localCopy;
                desc.OwnsLocalCacheFile = true;
                desc.Materialized = true;
                // Logged only when the object was actually downloaded, not on cache hits.
                _operationLog?.Record(_settings.Id, OperationEventType.FileDownloaded, desc.Key);
                return;
            }

            // Without a disk cache, the whole object is held in memory for the life of the handle.
            var stream = new MemoryStream();
            using (var download = new ThrottledStream(
                _s3.GetObjectStreamAsync(desc.Key).GetAwaiter().GetResult(), _downloadLimiter))
                download.CopyTo(stream);
            stream.Position = 0;
            desc.ContentStream = stream;
            desc.Materialized = true;
            _operationLog?.Record(_settings.Id, OperationEventType.FileDownloaded, desc.Key);
        }
        catch (EncryptedContentBlockedException)
        {
            // Logged on every blocked attempt, while the event is limited by the cooldown cache
            // and rethrown so that the I/O callbacks can return AccessDenied.
            ActivityLog.EncryptedFileBlocked(_settings.DisplayName, desc.Key);
            if (!_blockedNotificationCooldown.TryGet(desc.Key, out _))
            {
                _blockedNotificationCooldown.Set(desc.Key, true);
                EncryptedFileBlocked?.Invoke(new EncryptedFileBlockedInfo(
                    _settings.Id, _settings.DisplayName, desc.Key, DateTime.UtcNow));
            }
            throw;
        }
    }

    private void FillDirectoryInfo(ref Fsp.Interop.FileInfo info)
    {
        // The time is taken afresh on each call, so directory timestamps change from query to
        // query.
        var now = DateTime.UtcNow.ToFileTimeUtc();
        info.FileAttributes = (uint)System.IO.FileAttributes.Directory;
        info.FileSize = 0;
        info.AllocationSize = 0;
        info.CreationTime = (ulong)now;
        info.LastAccessTime = (ulong)now;
        info.LastWriteTime = (ulong)now;
        info.ChangeTime = (ulong)now;
    }

    private void FillFileInfo(ref Fsp.Interop.FileInfo info, long size,
        DateTime? lastModified = null, bool offlineHint = false)
    {
        // The object's modification time fills the creation, write and change times, and the
        // access time is always now.
        var modified = (lastModified ?? DateTime.UtcNow).ToFileTimeUtc();
        var now = DateTime.UtcNow.ToFileTimeUtc();
        // The attributes are rebuilt from scratch, so any earlier attributes on the info are
        // replaced.
        info.FileAttributes = (uint)(_settings.ReadOnly
            ? System.IO.FileAttributes.ReadOnly
            : System.IO.FileAttributes.Normal);
        if (offlineHint) info.FileAttributes |= (uint)System.IO.FileAttributes.Offline;
        info.FileSize = (ulong)size;
        // The allocation size is set equal to the file size, with no rounding.
        info.AllocationSize = (ulong)size;
        info.CreationTime = (ulong)modified;
        info.LastAccessTime = (ulong)now;
        info.LastWriteTime = (ulong)modified;
        info.ChangeTime = (ulong)modified;
    }
}
