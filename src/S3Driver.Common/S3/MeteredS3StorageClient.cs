using System.IO;
using S3Driver.Common.Usage;

namespace S3Driver.Common.S3;

/// <summary>
/// Decorator over <see cref="IS3StorageClient"/> that records S3
/// operations to a per-drive <see cref="UsageMeter"/>. Constructed
/// per-drive with that drive's own meter — the client itself doesn't
/// know it's being metered, and downstream consumers keep their existing
/// IS3StorageClient dependency unchanged.
///
/// Recording model: most operations are counted before the call reaches
/// the inner client; uploads are counted after the inner call succeeds.
///
/// Download bytes: tallied as the underlying stream is read, not as
/// reported by GetObject — so a consumer that only reads the first 4KB
/// of a 1GB file doesn't get billed for 1GB of usage in the meter, which
/// would be misleading.
/// </summary>
public sealed class MeteredS3StorageClient : IS3StorageClient
{
    private readonly IS3StorageClient _inner;
    private readonly UsageMeter _meter;

    public MeteredS3StorageClient(IS3StorageClient inner, UsageMeter meter)
    {
        _inner = inner;
        _meter = meter;
    }

    public async Task<IReadOnlyList<S3ObjectSummary>> ListObjectsAsync(string prefix, CancellationToken ct = default)
    {
        // The list is counted once per call. Paging inside the inner client is not counted
        // separately.
        _meter.RecordList();
        return await _inner.ListObjectsAsync(prefix, ct);
    }

    public async Task<IReadOnlyList<string>> ListAllKeysAsync(string prefix, CancellationToken ct = default)
    {
        _meter.RecordList();
        return await _inner.ListAllKeysAsync(prefix, ct);
    }

    public Task CopyObjectAsync(string sourceKey, string destinationKey, CancellationToken ct = default)
    {
        // Server-side copy is billed as a PUT with no transfer, so no bytes are recorded.
        _meter.RecordPut(0);
        return _inner.CopyObjectAsync(sourceKey, destinationKey, ct);
    }

    public async Task<Stream> GetObjectStreamAsync(string key, CancellationToken ct = default)
    {
        // The GET is counted before the call, so a failed request still counts, matching S3
        // billing for attempts.
        _meter.RecordGet();
        Stream inner = await _inner.GetObjectStreamAsync(key, ct);
        // The wrapper takes ownership. Disposing the returned stream disposes the SDK stream.
        return new MeteringStream(inner, _meter);
    }

    public async Task<byte[]> GetObjectHeaderAsync(string key, int byteCount, CancellationToken ct = default)
    {
        _meter.RecordGet();
        byte[] data = await _inner.GetObjectHeaderAsync(key, byteCount, ct);
        // The actual returned length is recorded, which may be shorter than byteCount for small
        // objects.
        _meter.RecordDownloadBytes(data.Length);
        return data;
    }

    public async Task<Amazon.S3.Model.GetObjectMetadataResponse> HeadObjectAsync(string key, CancellationToken ct = default)
    {
        _meter.RecordHead();
        return await _inner.HeadObjectAsync(key, ct);
    }

    public async Task<string> PutObjectAsync(string key, Stream content, CancellationToken ct = default)
    {
        // Capture length BEFORE delegating — the upload may consume
        // the stream.
        long bytes = content.CanSeek ? content.Length : 0;
        string etag = await _inner.PutObjectAsync(key, content, ct);
        // This runs only after the upload succeeds, so a failed upload is never counted.
        _meter.RecordPut(bytes);
        return etag;
    }

    public async Task DeleteObjectAsync(string key, CancellationToken ct = default)
    {
        _meter.RecordDelete();
        await _inner.DeleteObjectAsync(key, ct);
    }

    public async Task<bool> ObjectExistsAsync(string key, CancellationToken ct = default)
    {
        // An existence check is counted as a HEAD request.
        _meter.RecordHead();
        return await _inner.ObjectExistsAsync(key, ct);
    }

    public Task<string> GetShareableLinkAsync(string key, TimeSpan validFor, bool useHttp = false, CancellationToken ct = default)
    {
        // Presigned URL generation doesn't hit S3 — no counter increment.
        return _inner.GetShareableLinkAsync(key, validFor, useHttp, ct);
    }

    public async Task<IReadOnlyList<S3ObjectVersionSummary>> ListVersionsAsync(string key, CancellationToken ct = default)
    {
        _meter.RecordList();
        return await _inner.ListVersionsAsync(key, ct);
    }

    public Task RestoreVersionAsync(string key, string versionId, CancellationToken ct = default)
    {
        // Restoring a version is recorded as a PUT with no bytes, since it is a copy from the
        // older version.
        _meter.RecordPut(0);
        return _inner.RestoreVersionAsync(key, versionId, ct);
    }

    /// <summary>
    /// Pass-through wrapper whose only job is to count bytes as the
    /// caller reads. Dispose flows through to the inner stream so the
    /// underlying S3 connection still closes correctly.
    /// </summary>
    private sealed class MeteringStream : Stream
    {
        private readonly Stream _inner;
        private readonly UsageMeter _meter;

        public MeteringStream(Stream inner, UsageMeter meter)
        {
            _inner = inner;
            _meter = meter;
        }

        public override bool CanRead => _inner.CanRead;
        public override bool CanSeek => _inner.CanSeek;
        public override bool CanWrite => _inner.CanWrite;
        public override long Length => _inner.Length;
        public override long Position { get => _inner.Position; set => _inner.Position = value; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = _inner.Read(buffer, offset, count);
            // Only bytes actually read are counted. ReadAsync and span reads fall back to the
            // Stream base, which ends in this override.
            _meter.RecordDownloadBytes(read);
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count) => _inner.Write(buffer, offset, count);
        public override void Flush() => _inner.Flush();
        public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
        public override void SetLength(long value) => _inner.SetLength(value);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Inner disposal happens only on explicit Dispose, never from a finalizer path.
                _inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
