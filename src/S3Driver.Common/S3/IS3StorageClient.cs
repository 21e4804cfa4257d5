using Amazon.S3;
using Amazon.S3.Model;

namespace S3Driver.Common.S3;

/// <summary>
/// Abstraction over the AWS SDK S3 client.
/// </summary>
public interface IS3StorageClient
{
    /// <summary>Lists objects under <paramref name="prefix" />.</summary>
    Task<IReadOnlyList<S3ObjectSummary>> ListObjectsAsync(string? prefix, CancellationToken ct = default);

    /// <summary>Lists all keys under <paramref name="prefix" /> recursively (full key strings).</summary>
    Task<IReadOnlyList<string>> ListAllKeysAsync(string? prefix, CancellationToken ct = default);

    /// <summary>Server-side copy from <paramref name="sourceKey" /> to <paramref name="destinationKey" />.</summary>
    Task CopyObjectAsync(string sourceKey, string destinationKey, CancellationToken ct = default);

    /// <summary>Downloads body to a readable stream (caller disposes).</summary>
    Task<Stream> GetObjectStreamAsync(string key, CancellationToken ct = default);

    /// <summary>Reads the first <paramref name="byteCount" /> bytes of an object's body.</summary>
    Task<byte[]> GetObjectHeaderAsync(string key, int byteCount, CancellationToken ct = default);

    /// <summary>
    /// Returns the SDK's metadata response for the key, the result of an S3 HEAD request, so no
    /// object body is transferred.
    /// </summary>
    Task<GetObjectMetadataResponse> HeadObjectAsync(string key, CancellationToken ct = default);

    /// <summary>Uploads content and returns a string result.</summary>
    Task<string> PutObjectAsync(string key, Stream content, CancellationToken ct = default);

    /// <summary>Deletes object.</summary>
    Task DeleteObjectAsync(string key, CancellationToken ct = default);

    /// <summary>
    /// Reports presence as a bool, so callers can test for a key before writing or copying without
    /// handling a not-found result themselves.
    /// </summary>
    Task<bool> ObjectExistsAsync(string key, CancellationToken ct = default);

    /// <summary>Returns a shareable link for the object, valid for <paramref name="validFor" />.</summary>
    Task<string> GetShareableLinkAsync(string key, TimeSpan validFor, bool useHttp = false, CancellationToken ct = default);

    /// <summary>
    /// Lists the stored versions of one key. A version ID taken from these summaries is what
    /// RestoreVersionAsync expects for the same key.
    /// </summary>
    Task<IReadOnlyList<S3ObjectVersionSummary>> ListVersionsAsync(string key, CancellationToken ct = default);

    /// <summary>Restores a specific version of <paramref name="key" />.</summary>
    Task RestoreVersionAsync(string key, string versionId, CancellationToken ct = default);
}
