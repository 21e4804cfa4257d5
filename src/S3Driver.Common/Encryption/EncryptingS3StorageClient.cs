using System.Collections.Concurrent;
using Amazon.S3.Model;
using S3Driver.Common.Models;
using S3Driver.Common.S3;
using S3Driver.Crypto;

namespace S3Driver.Common.Encryption;

/// <summary>
/// Client-side encryption decorator over <see cref="IS3StorageClient"/>. With a passphrase,
/// uploads are stored as <see cref="FileEncryptor"/> envelopes under the drive's salt, and any
/// envelope is decrypted on download with the key derived from the salt stored in it. Without
/// one, uploads pass through, and downloading an envelope throws
/// <see cref="EncryptedContentBlockedException"/>. Plain objects are returned as they are, and
/// every other call passes through.
/// </summary>
public sealed class EncryptingS3StorageClient : IS3StorageClient
{
    private readonly IS3StorageClient _inner;
    private readonly string? _passphrase;
    private readonly byte[]? _salt;
    /// <summary>
    /// Key derivation is deliberately slow, so each salt's key is derived once.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte[]> _keysBySalt = new();

    public EncryptingS3StorageClient(IS3StorageClient inner, ClientEncryptionSettings settings)
    {
        _inner = inner;
        if (settings.Enabled && !string.IsNullOrEmpty(settings.Passphrase))
        {
            _passphrase = settings.Passphrase;
            _salt = Convert.FromBase64String(settings.SaltBase64!);
        }
    }

    /// <summary>
    /// Raised while an envelope uploads: key, bytes sent so far, total bytes.
    /// </summary>
    public event Action<string, long, long>? UploadProgress;

    public Task<IReadOnlyList<S3ObjectSummary>> ListObjectsAsync(string? prefix, CancellationToken ct = default) => _inner.ListObjectsAsync(prefix, ct);

    public Task<IReadOnlyList<string>> ListAllKeysAsync(string? prefix, CancellationToken ct = default) => _inner.ListAllKeysAsync(prefix, ct);

    public Task CopyObjectAsync(string sourceKey, string destinationKey, CancellationToken ct = default) => _inner.CopyObjectAsync(sourceKey, destinationKey, ct);

    public async Task<Stream> GetObjectStreamAsync(string key, CancellationToken ct = default)
    {
        // The envelope header decides, so plain objects still stream without being buffered.
        if (!FileEncryptor.IsEncrypted(await _inner.GetObjectHeaderAsync(key, FileEncryptor.Overhead, ct)))
        {
            return await _inner.GetObjectStreamAsync(key, ct);
        }
        if (_passphrase is null)
        {
            throw new EncryptedContentBlockedException(key);
        }

        byte[] blob;
        using (var download = await _inner.GetObjectStreamAsync(key, ct))
        using (var buffer = new MemoryStream())
        {
            await download.CopyToAsync(buffer, ct);
            blob = buffer.ToArray();
        }
        return new MemoryStream(FileEncryptor.Decrypt(blob, KeyFor(FileEncryptor.ExtractSalt(blob))), writable: false);
    }

    public Task<byte[]> GetObjectHeaderAsync(string key, int byteCount, CancellationToken ct = default) => _inner.GetObjectHeaderAsync(key, byteCount, ct);

    public Task<GetObjectMetadataResponse> HeadObjectAsync(string key, CancellationToken ct = default) => _inner.HeadObjectAsync(key, ct);

    public async Task<string> PutObjectAsync(string key, Stream content, CancellationToken ct = default)
    {
        if (_passphrase is null)
        {
            return await _inner.PutObjectAsync(key, content, ct);
        }

        byte[] plaintext;
        using (var buffer = new MemoryStream())
        {
            await content.CopyToAsync(buffer, ct);
            plaintext = buffer.ToArray();
        }
        var envelope = FileEncryptor.Encrypt(plaintext, KeyFor(_salt!), _salt!);
        using var progress = new ProgressStream(new MemoryStream(envelope), (sent, total) => UploadProgress?.Invoke(key, sent, total));
        return await _inner.PutObjectAsync(key, progress, ct);
    }

    public Task DeleteObjectAsync(string key, CancellationToken ct = default) => _inner.DeleteObjectAsync(key, ct);

    public Task<bool> ObjectExistsAsync(string key, CancellationToken ct = default) => _inner.ObjectExistsAsync(key, ct);

    public Task<string> GetShareableLinkAsync(string key, TimeSpan validFor, bool useHttp = false, CancellationToken ct = default) => _inner.GetShareableLinkAsync(key, validFor, useHttp, ct);

    public Task<IReadOnlyList<S3ObjectVersionSummary>> ListVersionsAsync(string key, CancellationToken ct = default) => _inner.ListVersionsAsync(key, ct);

    public Task RestoreVersionAsync(string key, string versionId, CancellationToken ct = default) => _inner.RestoreVersionAsync(key, versionId, ct);

    private byte[] KeyFor(byte[] salt) =>
        _keysBySalt.GetOrAdd(Convert.ToBase64String(salt), _ => EncryptionKeyDerivation.DeriveKey(_passphrase!, salt));

    /// <summary>
    /// Reports the read position against the length as the inner client reads the envelope; a
    /// client that rewinds to retry reports from the start again.
    /// </summary>
    private sealed class ProgressStream : Stream
    {
        private readonly Stream _inner;
        private readonly Action<long, long> _report;

        public ProgressStream(Stream inner, Action<long, long> report)
        {
            _inner = inner;
            _report = report;
        }

        public override bool CanRead => true;
        public override bool CanSeek => _inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => _inner.Length;
        public override long Position { get => _inner.Position; set => _inner.Position = value; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = _inner.Read(buffer, offset, count);
            if (read > 0)
            {
                _report(_inner.Position, _inner.Length);
            }
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
