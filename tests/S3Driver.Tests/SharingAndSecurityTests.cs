/*
 * Checks three pieces in isolation: share-link changes written through one ShareLinkStore are
 * visible through another store on the same file, AnomalyDetector counts operations against a
 * limit until Reset, and ConnectivityClassifier tells network failures from other errors.
 */
using System.Net.Sockets;
using Amazon.S3;
using S3Driver.Common.S3;
using S3Driver.Common.Security;
using S3Driver.Common.Sharing;

namespace S3Driver.Tests;

public class SharingAndSecurityTests
{
    [Fact]
    public void ShareLinkStore_AddDisableRemove_SeenByASecondInstance()
    {
        using var dir = new TempDir();
        var store = new ShareLinkStore(dir.File("share-links.json"));
        var entry = new ShareLinkEntry { DriveId = Guid.NewGuid(), DriveDisplayName = "D", Key = "a.txt", Url = "http://x/a" };
        var other = new ShareLinkEntry { DriveId = entry.DriveId, DriveDisplayName = "D", Key = "b.txt", Url = "http://x/b" };
        store.Add(entry);
        store.Add(other);

        // The flag is set through the first store and read through a fresh one, so it must have
        // been written to the file.
        store.SetDisabled(entry.Id, true);
        var second = new ShareLinkStore(dir.File("share-links.json"));
        Assert.True(second.LoadAll().Single(e => e.Id == entry.Id).IsDisabledLocally);

        second.Remove(entry.Id);
        // The first store sees the removal made by the second, so its LoadAll reflects the file,
        // not a list kept since Add; only b.txt remains.
        Assert.Equal(other.Id, store.LoadAll().Single().Id);
    }

    [Fact]
    public void AnomalyDetector_TripsOnlyAboveTheThreshold_AndResetClears()
    {
        var detector = new AnomalyDetector(3, TimeSpan.FromMinutes(1));
        Assert.False(detector.RecordOperation());
        Assert.False(detector.RecordOperation());
        Assert.False(detector.RecordOperation());
        // With a limit of 3, the first three operations in the window return false and the fourth
        // returns true.
        Assert.True(detector.RecordOperation());
        detector.Reset();
        Assert.Equal(0, detector.CurrentCount);
        Assert.False(detector.RecordOperation());
    }

    [Fact]
    public void ConnectivityClassifier_CountsAWrappedSocketFailure_NotAnAccessError()
    {
        var wrapped = new AmazonS3Exception("send failed", new HttpRequestException("io", new SocketException()));
        // The socket error sits three levels down, inside an HttpRequestException, an
        // AmazonS3Exception and an AggregateException, and is still found.
        Assert.True(ConnectivityClassifier.IsConnectivityFailure(new AggregateException(wrapped)));
        // A 403 Access Denied reply does not count as a connectivity failure, and null returns
        // false.
        Assert.False(ConnectivityClassifier.IsConnectivityFailure(
            new AmazonS3Exception("Access Denied") { StatusCode = System.Net.HttpStatusCode.Forbidden }));
        Assert.False(ConnectivityClassifier.IsConnectivityFailure(null));
    }
}
