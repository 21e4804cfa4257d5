/*
 * Tests the drive engine's supporting pieces on their own. These are the on-disk content cache
 * (its token check, hit and miss counters and least-recently-used eviction), the persisted queue
 * of pending writes, bandwidth throttling, and the in-memory operation log. Each test works in its
 * own temporary directory.
 */
using System.Diagnostics;
using System.Text;
using S3Driver.Common.Activity;
using S3Driver.Common.Caching;
using S3Driver.Common.Io;
using S3Driver.Common.Offline;

namespace S3Driver.Tests;

public class EngineSupportTests
{
    private static MemoryStream Bytes(int count, byte fill = 1) => new(Enumerable.Repeat(fill, count).ToArray());

    [Fact]
    public void DiskContentCache_FindsACopyOnlyUnderItsToken_AndDrainsStatsOnce()
    {
        using var dir = new TempDir();
        var cache = new DiskContentCache(dir.Path, 1 << 20);
        var source = new MemoryStream(Encoding.UTF8.GetBytes("xxhello"));
        // Put copies from the stream's current position, so only "hello" of "xxhello" is stored.
        source.Position = 2;

        var path = cache.Put("a.txt", "etag-1", source);

        Assert.Equal("hello", File.ReadAllText(path));
        Assert.Equal(path, cache.TryGet("a.txt", "etag-1"));
        Assert.Null(cache.TryGet("a.txt", "etag-2"));
        Assert.Null(cache.TryGet("b.txt", "etag-1"));
        // The counts are one hit, two misses (the wrong token and the unknown key) and 5 bytes
        // served. Draining resets the counters, so a second drain is all zero.
        Assert.Equal(new CacheStatsDelta(1, 2, 5), cache.DrainStatsDelta());
        Assert.Equal(default, cache.DrainStatsDelta());

        cache.Put("a.txt", "etag-2", Bytes(3));
        // Putting under a new token replaces the old entry, so etag-1 no longer matches.
        Assert.Null(cache.TryGet("a.txt", "etag-1"));
        cache.Remove("a.txt");
        Assert.Null(cache.TryGet("a.txt", "etag-2"));

        Directory.Delete(dir.Path, recursive: true); // the drive dialog's Clear cache, while mounted
        // Put recreates the cache directory after it has been deleted from under the cache.
        Assert.Equal("hello", File.ReadAllText(cache.Put("a.txt", "etag-3", new MemoryStream("hello"u8.ToArray()))));
    }

    [Fact]
    public void DiskContentCache_EvictsPastTheLimit_LeastRecentlyUsedFirst()
    {
        using var dir = new TempDir();
        var cache = new DiskContentCache(dir.Path, 250);
        cache.Put("a", "t", Bytes(100));
        // The sleeps separate the access times so the order of use is a, b, then a again, which
        // makes b the least recently used.
        Thread.Sleep(20);
        cache.Put("b", "t", Bytes(100));
        Thread.Sleep(20);
        Assert.NotNull(cache.TryGet("a", "t"));
        Thread.Sleep(20);

        // Three 100-byte entries make 300 bytes, past the 250-byte limit, so one entry, b, has to
        // go.
        cache.Put("c", "t", Bytes(100));

        Assert.Null(cache.TryGet("b", "t"));
        Assert.NotNull(cache.TryGet("a", "t"));
        Assert.NotNull(cache.TryGet("c", "t"));
    }

    [Fact]
    public void PendingWriteQueue_SurvivesANewInstance_ReplacesARequeuedKey_AndRemoves()
    {
        using var dir = new TempDir();
        var id = Guid.NewGuid();
        var queue = new PendingWriteQueue(id, dir.Path);
        queue.Enqueue("a.txt", new MemoryStream("first"u8.ToArray()));
        queue.Enqueue("b.txt", new MemoryStream("other"u8.ToArray()));
        // Re-enqueueing a.txt replaces its content, so two distinct keys give a Count of 2.
        queue.Enqueue("a.txt", new MemoryStream("second"u8.ToArray()));

        var reopened = new PendingWriteQueue(id, dir.Path);
        Assert.Equal(2, reopened.Count);
        var a = reopened.GetAll().Single(e => e.Key == "a.txt");
        Assert.Equal("second", File.ReadAllText(reopened.GetLocalPath(a)));

        reopened.Remove("a.txt");
        // A removal made through the reopened queue is seen by the first instance, and the local
        // file goes with it.
        Assert.Equal(["b.txt"], queue.GetAll().Select(e => e.Key));
        Assert.False(File.Exists(reopened.GetLocalPath(a)));
    }

    [Fact]
    public void ThrottledStream_TakesAtLeastTheTimeTheLimitImplies()
    {
        var limiter = new SharedBandwidthLimiter(limitKBps: 8);
        var inner = Bytes(6 * 1024);
        var watch = Stopwatch.StartNew();
        using (var throttled = new ThrottledStream(inner, limiter, leaveInnerOpen: true))
        {
            throttled.CopyTo(Stream.Null);
        }
        // 6144 bytes at a limit of 8 KB per second take about 0.75 s or more, so the 700 ms bound
        // leaves a little slack for timing.
        Assert.True(watch.Elapsed >= TimeSpan.FromMilliseconds(700), $"took {watch.Elapsed}");
        Assert.True(inner.CanRead); // left open as asked
    }

    [Fact]
    public void OperationLogBuffer_DrainsOldestFirst_AtMostTheAskedNumber()
    {
        var log = new OperationLogBuffer();
        var id = Guid.NewGuid();
        log.Record(id, OperationEventType.FileUploaded, "1");
        log.Record(id, OperationEventType.FileDeleted, "2");
        log.Record(id, OperationEventType.FileRenamed, "3");

        // DrainBatch removes the oldest entries first and never more than the number asked for.
        Assert.Equal(["1", "2"], log.DrainBatch(2).Select(e => e.Detail));
        Assert.Equal(["3"], log.DrainBatch(10).Select(e => e.Detail));
        Assert.Empty(log.DrainBatch(10));
    }
}
