// CalculateContentMD5Header is marked obsolete but still sends Content-MD5, which S3 verifies.
#pragma warning disable CS0618
using System.Net;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using S3Driver.Common.Models;

namespace S3Driver.Common.S3;

/// <summary>
/// <see cref="IS3StorageClient"/> over the AWS SDK, bound to one bucket and honouring every
/// connection setting of a drive: endpoint, TLS, region, signature version, transfer
/// acceleration and proxy on the client; storage class, server-side encryption, MD5 check and
/// multipart on uploads; and the concurrent upload and download limits.
/// </summary>
public sealed class S3StorageClient : IS3StorageClient, IDisposable
{
    /// <summary>
    /// The settings object is held, not copied, so Bucket, StorageClass and the multipart threshold
    /// are read from it on each call.
    /// </summary>
    private readonly S3ConnectionSettings _settings;
    private readonly AmazonS3Client _client;
    private readonly TransferUtility _transfer;
    /// <summary>
    /// These cap how many uploads and object reads run at once; each is at least 1, so a setting of
    /// 0 still lets one call through.
    /// </summary>
    private readonly SemaphoreSlim _uploadSlots;
    private readonly SemaphoreSlim _downloadSlots;
    /// <summary>
    /// Null where the setting sends no header: these are left unset on every request then.
    /// </summary>
    private readonly ServerSideEncryptionMethod? _sseMethod;
    private readonly string? _kmsKeyId;
    private readonly ServerSideEncryptionCustomerMethod? _sseCustomerMethod;
    private readonly string? _sseCustomerKey;

    /// <summary>
    /// Builds the SDK client once. Region defaults to us-east-1, and signature version V2 maps to
    /// "2" and anything else to "4". The endpoint is either the accelerate endpoint or the
    /// configured one with path-style keys. The SSE mode becomes header values that every request
    /// repeats.
    /// </summary>
    public S3StorageClient(S3ConnectionSettings settings)
    {
        _settings = settings;
        // Whitespace-only also falls back: " " gives us-east-1, and " eu-west-1 " gives eu-west-1.
        var region = string.IsNullOrWhiteSpace(settings.Region) ? "us-east-1" : settings.Region.Trim();
        var config = new AmazonS3Config
        {
            // Standard retries give up within seconds, so a save made offline is queued promptly
            // rather than after the legacy mode's half-minute back-off.
            RetryMode = RequestRetryMode.Standard,
            SignatureVersion = settings.SignatureVersion == Models.SignatureVersion.V2 ? "2" : "4"
        };
        if (settings.Transfer.TransferAccelerationEnabled)
        {
            // The accelerate endpoint is AWS's own and takes the bucket in the host name, so it
            // replaces the configured endpoint and path-style addressing.
            config.RegionEndpoint = Amazon.RegionEndpoint.GetBySystemName(region);
            config.UseAccelerateEndpoint = true;
            // UseTls matters here only through UseHttp; the other branch carries the scheme inside
            // ServiceURL.
            config.UseHttp = !settings.UseTls;
        }
        else
        {
            config.ServiceURL = EndpointUri(settings).ToString();
            config.AuthenticationRegion = region;
            config.ForcePathStyle = true;
        }
        if (settings.Proxy is { Enabled: true } proxy)
        {
            config.ProxyHost = proxy.Host;
            config.ProxyPort = proxy.Port;
            // Without a user name the proxy is used without credentials, and a Password alone is
            // ignored.
            if (!string.IsNullOrEmpty(proxy.Username))
            {
                config.ProxyCredentials = new NetworkCredential(proxy.Username, proxy.Password);
            }
        }

        _client = new AmazonS3Client(new BasicAWSCredentials(settings.AccessKey, settings.SecretKey), config);
        // Uploads at or above MultipartThresholdBytes are split into parts, with up to
        // MaxConcurrentUploads part requests in flight. This is inside the single upload slot that
        // PutObjectAsync holds.
        _transfer = new TransferUtility(_client, new TransferUtilityConfig
        {
            ConcurrentServiceRequests = Math.Max(1, settings.Transfer.MaxConcurrentUploads),
            MinSizeBeforePartUpload = MultipartThresholdBytes
        });
        _uploadSlots = new SemaphoreSlim(Math.Max(1, settings.Transfer.MaxConcurrentUploads));
        _downloadSlots = new SemaphoreSlim(Math.Max(1, settings.Transfer.MaxConcurrentDownloads));

        var encryption = settings.Encryption;
        // Only one family is filled. SSE-S3 and SSE-KMS set the server-side method, and SSE-C sets
        // the customer method and key. None leaves all four fields null.
        switch (encryption.Mode)
        {
            case ServerSideEncryptionMode.SseS3:
                _sseMethod = ServerSideEncryptionMethod.AES256;
                break;
            case ServerSideEncryptionMode.SseKms:
                _sseMethod = ServerSideEncryptionMethod.AWSKMS;
                _kmsKeyId = encryption.KmsKeyId;
                break;
            case ServerSideEncryptionMode.SseCustomerKey:
                _sseCustomerMethod = ServerSideEncryptionCustomerMethod.AES256;
                _sseCustomerKey = encryption.CustomerProvidedKeyBase64;
                break;
        }
    }

    /// <summary>
    /// The configured endpoint, given https or http by <see cref="S3ConnectionSettings.UseTls"/>
    /// when it names no scheme.
    /// </summary>
    internal static Uri EndpointUri(S3ConnectionSettings settings)
    {
        var endpoint = settings.EndpointUrl.Trim();
        return new Uri(endpoint.Contains("://") ? endpoint : (settings.UseTls ? "https://" : "http://") + endpoint);
    }

    private string Bucket => _settings.BucketName;

    /// <summary>
    /// Values below 5 are raised to 5 MB, the S3 minimum part size. A setting of 1 gives 5 * 1024 *
    /// 1024 = 5,242,880 bytes, and the default 100 gives 104,857,600.
    /// </summary>
    private long MultipartThresholdBytes => Math.Max(5, _settings.Transfer.MultipartThresholdMB) * 1024L * 1024L;

    /// <summary>
    /// Standard and any value outside the listed members map to S3 Standard.
    /// </summary>
    private S3StorageClass StorageClass => _settings.StorageClass switch
    {
        S3StorageClassOption.StandardInfrequentAccess => S3StorageClass.StandardInfrequentAccess,
        S3StorageClassOption.OneZoneInfrequentAccess => S3StorageClass.OneZoneInfrequentAccess,
        S3StorageClassOption.IntelligentTiering => S3StorageClass.IntelligentTiering,
        _ => S3StorageClass.Standard
    };

    public async Task<IReadOnlyList<S3ObjectSummary>> ListObjectsAsync(string? prefix, CancellationToken ct = default)
    {
        var result = new List<S3ObjectSummary>();
        // Delimiter "/" returns one folder level. Deeper keys are rolled up into CommonPrefixes,
        // which become IsPrefix entries.
        var request = new ListObjectsV2Request { BucketName = Bucket, Prefix = prefix ?? string.Empty, Delimiter = "/" };
        ListObjectsV2Response response;
        // Pages until IsTruncated is false, passing each page's NextContinuationToken into the
        // next request.
        do
        {
            response = await _client.ListObjectsV2Async(request, ct);
            result.AddRange(response.CommonPrefixes.Select(p => new S3ObjectSummary { Key = p, IsPrefix = true }));
            // The prefix's own marker object is not one of its children.
            result.AddRange(response.S3Objects.Where(o => o.Key != prefix).Select(o => new S3ObjectSummary
            {
                Key = o.Key,
                Size = o.Size,
                LastModified = o.LastModified.ToUniversalTime(),
                ETag = string.IsNullOrEmpty(o.ETag) ? null : o.ETag
            }));
            request.ContinuationToken = response.NextContinuationToken;
        }
        while (response.IsTruncated);
        return result;
    }

    /// <summary>
    /// The prefix's own marker object is not one of the keys under it.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListAllKeysAsync(string? prefix, CancellationToken ct = default)
    {
        var result = new List<string>();
        // No delimiter here, so keys at every depth are returned: prefix "a/" lists both "a/b" and
        // "a/c/d".
        var request = new ListObjectsV2Request { BucketName = Bucket, Prefix = prefix ?? string.Empty };
        ListObjectsV2Response response;
        do
        {
            response = await _client.ListObjectsV2Async(request, ct);
            // With a null prefix no key is equal to it, so nothing is dropped.
            result.AddRange(response.S3Objects.Select(o => o.Key).Where(k => k != prefix));
            request.ContinuationToken = response.NextContinuationToken;
        }
        while (response.IsTruncated);
        return result;
    }

    /// <summary>
    /// A plain copy is the versioned copy with no version id, so it carries the same storage class
    /// and encryption headers.
    /// </summary>
    public Task CopyObjectAsync(string sourceKey, string destinationKey, CancellationToken ct = default)
        => CopyAsync(sourceKey, null, destinationKey, ct);

    public async Task<Stream> GetObjectStreamAsync(string key, CancellationToken ct = default)
    {
        // The slot is held while the request is sent and the response arrives, and it is released
        // once the stream is returned; reading the stream happens outside it.
        await _downloadSlots.WaitAsync(ct);
        try
        {
            // The response is not disposed here, and the returned stream belongs to the caller.
            var response = await _client.GetObjectAsync(GetRequest(key), ct);
            return response.ResponseStream;
        }
        finally
        {
            _downloadSlots.Release();
        }
    }

    public async Task<byte[]> GetObjectHeaderAsync(string key, int byteCount, CancellationToken ct = default)
    {
        await _downloadSlots.WaitAsync(ct);
        try
        {
            var request = GetRequest(key);
            // ByteRange is inclusive, so byteCount 16 asks for bytes 0 to 15; a shorter object
            // returns only the bytes it has.
            request.ByteRange = new ByteRange(0, byteCount - 1);
            using var response = await _client.GetObjectAsync(request, ct);
            using var buffer = new MemoryStream();
            await response.ResponseStream.CopyToAsync(buffer, ct);
            return buffer.ToArray();
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // An empty object has no first byte to range over.
            return Array.Empty<byte>();
        }
        finally
        {
            _downloadSlots.Release();
        }
    }

    /// <summary>
    /// Metadata reads of SSE-C objects need the customer key; the SSE-S3 and SSE-KMS headers are
    /// not sent on reads.
    /// </summary>
    public Task<GetObjectMetadataResponse> HeadObjectAsync(string key, CancellationToken ct = default)
        => _client.GetObjectMetadataAsync(new GetObjectMetadataRequest
        {
            BucketName = Bucket,
            Key = key,
            ServerSideEncryptionCustomerMethod = _sseCustomerMethod,
            ServerSideEncryptionCustomerProvidedKey = _sseCustomerKey
        }, ct);

    /// <summary>
    /// Uploads from the stream's start and leaves it open. Above the multipart threshold, when
    /// multipart is enabled, the parts go up in parallel and the ETag is read back by a HEAD.
    /// </summary>
    public async Task<string> PutObjectAsync(string key, Stream content, CancellationToken ct = default)
    {
        var transfer = _settings.Transfer;
        await _uploadSlots.WaitAsync(ct);
        try
        {
            // Multipart needs a seekable stream of known Length. With the default 100 MB
            // threshold, a 150 MB file goes through the transfer utility. A 50 MB file, or any
            // non-seekable stream, goes up in a single PUT.
            if (transfer.MultipartUploadEnabled && content.CanSeek && content.Length >= MultipartThresholdBytes)
            {
                await _transfer.UploadAsync(new TransferUtilityUploadRequest
                {
                    BucketName = Bucket,
                    Key = key,
                    InputStream = content,
                    AutoCloseStream = false,
                    StorageClass = StorageClass,
                    CalculateContentMD5Header = transfer.VerifyMd5Integrity,
                    ServerSideEncryptionMethod = _sseMethod,
                    ServerSideEncryptionKeyManagementServiceKeyId = _kmsKeyId,
                    ServerSideEncryptionCustomerMethod = _sseCustomerMethod,
                    ServerSideEncryptionCustomerProvidedKey = _sseCustomerKey
                }, ct);
                // UploadAsync returns no ETag, so a HEAD reads it back. A multipart ETag is not
                // the content's MD5.
                return (await HeadObjectAsync(key, ct)).ETag;
            }

            var response = await _client.PutObjectAsync(new PutObjectRequest
            {
                BucketName = Bucket,
                Key = key,
                InputStream = content,
                AutoCloseStream = false,
                StorageClass = StorageClass,
                CalculateContentMD5Header = transfer.VerifyMd5Integrity,
                ServerSideEncryptionMethod = _sseMethod,
                ServerSideEncryptionKeyManagementServiceKeyId = _kmsKeyId,
                ServerSideEncryptionCustomerMethod = _sseCustomerMethod,
                ServerSideEncryptionCustomerProvidedKey = _sseCustomerKey
            }, ct);
            return response.ETag;
        }
        finally
        {
            _uploadSlots.Release();
        }
    }

    public Task DeleteObjectAsync(string key, CancellationToken ct = default)
        => _client.DeleteObjectAsync(Bucket, key, ct);

    /// <summary>
    /// Only 404 counts as absent. Any other failure, such as 403 or a network error, propagates to
    /// the caller.
    /// </summary>
    public async Task<bool> ObjectExistsAsync(string key, CancellationToken ct = default)
    {
        try
        {
            await HeadObjectAsync(key, ct);
            return true;
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
    }

    /// <summary>
    /// Signed locally with the client's credentials, so no request is made and the URL is wrapped
    /// in Task.FromResult. Expires is absolute UTC: a validFor of one hour at 10:00 UTC ends at
    /// 11:00 UTC.
    /// </summary>
    public Task<string> GetShareableLinkAsync(string key, TimeSpan validFor, bool useHttp = false, CancellationToken ct = default)
        => Task.FromResult(_client.GetPreSignedURL(new GetPreSignedUrlRequest
        {
            BucketName = Bucket,
            Key = key,
            Verb = HttpVerb.GET,
            Expires = DateTime.UtcNow.Add(validFor),
            Protocol = useHttp ? Protocol.HTTP : Protocol.HTTPS
        }));

    public async Task<IReadOnlyList<S3ObjectVersionSummary>> ListVersionsAsync(string key, CancellationToken ct = default)
    {
        var result = new List<S3ObjectVersionSummary>();
        // Prefix = key also matches longer keys such as "report.txt.bak", which the filter below
        // removes.
        var request = new ListVersionsRequest { BucketName = Bucket, Prefix = key };
        ListVersionsResponse response;
        do
        {
            response = await _client.ListVersionsAsync(request, ct);
            // The prefix also matches longer keys; only this exact key's versions are kept, without
            // its delete markers.
            result.AddRange(response.Versions.Where(v => v.Key == key && !v.IsDeleteMarker).Select(v => new S3ObjectVersionSummary
            {
                VersionId = v.VersionId,
                Size = v.Size,
                LastModified = v.LastModified.ToUniversalTime(),
                IsLatest = v.IsLatest
            }));
            // Version listings page on two markers, key and version id, both taken from the
            // previous response.
            request.KeyMarker = response.NextKeyMarker;
            request.VersionIdMarker = response.NextVersionIdMarker;
        }
        while (response.IsTruncated);
        return result;
    }

    /// <summary>
    /// Copies the version onto its own key, so it becomes the current one and the content it
    /// replaces stays as an older version.
    /// </summary>
    public Task RestoreVersionAsync(string key, string versionId, CancellationToken ct = default)
        => CopyAsync(key, versionId, key, ct);

    /// <summary>
    /// Serves both plain copy and version restore. The destination gets the drive's storage class
    /// and server-side encryption. With SSE-C the same key is sent to decrypt the source and to
    /// encrypt the copy.
    /// </summary>
    private Task CopyAsync(string sourceKey, string? sourceVersionId, string destinationKey, CancellationToken ct)
        => _client.CopyObjectAsync(new CopyObjectRequest
        {
            SourceBucket = Bucket,
            SourceKey = sourceKey,
            SourceVersionId = sourceVersionId,
            DestinationBucket = Bucket,
            DestinationKey = destinationKey,
            StorageClass = StorageClass,
            ServerSideEncryptionMethod = _sseMethod,
            ServerSideEncryptionKeyManagementServiceKeyId = _kmsKeyId,
            ServerSideEncryptionCustomerMethod = _sseCustomerMethod,
            ServerSideEncryptionCustomerProvidedKey = _sseCustomerKey,
            CopySourceServerSideEncryptionCustomerMethod = _sseCustomerMethod,
            CopySourceServerSideEncryptionCustomerProvidedKey = _sseCustomerKey
        }, ct);

    /// <summary>
    /// Reads carry only the SSE-C headers; S3 decrypts SSE-S3 and SSE-KMS objects without them.
    /// </summary>
    private GetObjectRequest GetRequest(string key) => new()
    {
        BucketName = Bucket,
        Key = key,
        ServerSideEncryptionCustomerMethod = _sseCustomerMethod,
        ServerSideEncryptionCustomerProvidedKey = _sseCustomerKey
    };

    /// <summary>
    /// Releases the transfer utility, the client and both slot semaphores; no call may follow.
    /// </summary>
    public void Dispose()
    {
        _transfer.Dispose();
        _client.Dispose();
        _uploadSlots.Dispose();
        _downloadSlots.Dispose();
    }
}
