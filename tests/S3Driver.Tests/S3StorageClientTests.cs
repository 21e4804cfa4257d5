/*
 * Tests S3StorageClient against buckets from S3TestServer. It covers one-level and recursive
 * listing, the object lifecycle, version listing and restore, shareable links fetched over HTTP,
 * and network path detection for a local endpoint.
 */
using System.Text;
using S3Driver.Common.Network;
using S3Driver.Common.S3;

namespace S3Driver.Tests;

public class S3StorageClientTests
{
    private static MemoryStream Text(string s) => new(Encoding.UTF8.GetBytes(s));

    private static async Task<string> ReadAll(Stream stream)
    {
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }

    [Fact]
    public async Task ListObjects_ListsOneLevel_FolderAsPrefixAndFileWithSize()
    {
        using var client = new S3StorageClient(S3TestServer.NewBucket());
        // docs/ is a marker object, while docs/sub/ exists only as the prefix of b.txt.
        await client.PutObjectAsync("docs/", Stream.Null);
        await client.PutObjectAsync("docs/a.txt", Text("hello"));
        await client.PutObjectAsync("docs/sub/b.txt", Text("x"));
        await client.PutObjectAsync("top.txt", Text("12345678"));

        // Listing "" returns one level: docs/ as a prefix entry and top.txt with its 8-byte size.
        var root = await client.ListObjectsAsync("");
        Assert.Equal(["docs/", "top.txt"], root.Select(o => o.Key).Order());
        Assert.True(root.Single(o => o.Key == "docs/").IsPrefix);
        Assert.Equal(8, root.Single(o => o.Key == "top.txt").Size);

        var docs = await client.ListObjectsAsync("docs/");
        // Under "docs/" the marker itself is left out. ListAllKeysAsync goes down into sub/ and
        // returns only object keys.
        Assert.Equal(["docs/a.txt", "docs/sub/"], docs.Select(o => o.Key).Order());
        Assert.Equal(["docs/a.txt", "docs/sub/b.txt"], (await client.ListAllKeysAsync("docs/")).Order());
    }

    [Fact]
    public async Task ObjectLifecycle_PutHeadExistsGetHeaderCopyDelete()
    {
        using var client = new S3StorageClient(S3TestServer.NewBucket());
        var content = Text("object body");
        var etag = await client.PutObjectAsync("a.txt", content);

        Assert.True(content.CanRead); // the caller's stream stays open
        // The ETag returned by PutObjectAsync matches the one HeadObjectAsync reports, and the
        // length is the 11 bytes of "object body".
        Assert.Equal(etag, (await client.HeadObjectAsync("a.txt")).ETag);
        Assert.Equal(11, (await client.HeadObjectAsync("a.txt")).ContentLength);
        Assert.True(await client.ObjectExistsAsync("a.txt"));
        Assert.False(await client.ObjectExistsAsync("missing.txt"));
        Assert.Equal("object body", await ReadAll(await client.GetObjectStreamAsync("a.txt")));
        // GetObjectHeaderAsync returns only the first 3 bytes.
        Assert.Equal("obj", Encoding.UTF8.GetString(await client.GetObjectHeaderAsync("a.txt", 3)));

        await client.CopyObjectAsync("a.txt", "b.txt");
        Assert.Equal("object body", await ReadAll(await client.GetObjectStreamAsync("b.txt")));
        await client.DeleteObjectAsync("a.txt");
        Assert.False(await client.ObjectExistsAsync("a.txt"));
    }

    [Fact]
    public async Task Versions_OfADeletedKey_AreListedWithoutTheDeleteMarker_AndEachRestores()
    {
        using var client = new S3StorageClient(S3TestServer.NewBucket(versioning: true));
        await client.PutObjectAsync("v.txt", Text("first"));
        await client.PutObjectAsync("v.txt", Text("second"));
        await client.PutObjectAsync("v.txt.bak", Text("other key"));
        // After the delete, the two earlier versions of v.txt remain in the versioned bucket.
        await client.DeleteObjectAsync("v.txt");

        var versions = await client.ListVersionsAsync("v.txt");
        // Versions are listed for the exact key only: sizes 5 and 6 for "first" and "second", with
        // neither the delete marker nor v.txt.bak.
        Assert.Equal([5L, 6L], versions.Select(v => v.Size).Order());
        var restored = new List<string>();
        foreach (var version in versions)
        {
            // Restoring each version makes it readable under the key again, so the reads together
            // give both texts, and the order of the versions is not relied on.
            await client.RestoreVersionAsync("v.txt", version.VersionId);
            restored.Add(await ReadAll(await client.GetObjectStreamAsync("v.txt")));
        }
        Assert.Equal(["first", "second"], restored.Order());
    }

    [Fact]
    public async Task ShareableLink_FetchedOverHttp_ReturnsTheContent()
    {
        using var client = new S3StorageClient(S3TestServer.NewBucket());
        await client.PutObjectAsync("shared.txt", Text("shared content"));

        var url = await client.GetShareableLinkAsync("shared.txt", TimeSpan.FromHours(1), useHttp: true);

        Assert.StartsWith("http://", url);
        using var http = new HttpClient();
        // A bare HttpClient, without the storage client's credentials, fetches the content through
        // the link.
        Assert.Equal("shared content", await http.GetStringAsync(url));
    }

    [Fact]
    public async Task NetworkPath_OfALoopbackEndpoint_IsThisPc()
    {
        var path = await NetworkPathDetector.DetectAsync(S3TestServer.NewBucket());
        // For a loopback endpoint, the Japanese description must contain the loopback term.
        Assert.Contains("ループバック", path.DescriptionJa);
    }
}
