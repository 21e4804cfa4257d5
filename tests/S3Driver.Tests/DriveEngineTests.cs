/*
 * Exercises a mounted drive end to end. Each test builds drive settings through WindowsPlayer,
 * calls the file system's callbacks (open, read, write, rename, can-delete, close), then checks
 * the bucket, the manager's events and its counters. The asserts show that edits stay local until
 * the handle's cleanup, and that folders are key prefixes with optional marker objects. Depending
 * on its settings and the remote state, a drive may refuse, pause, queue or divert writes. Every
 * test uses a different drive letter.
 */
using System.Text;
using Fsp;
using S3Driver.Common.Models;
using S3Driver.Common.S3;
using S3Driver.Crypto;
using S3Driver.DriveEngine;
using S3Driver.DriveEngine.Interop;

namespace S3Driver.Tests;

/// <summary>Drive jobs through DriveMountManager.Mount and the mounted file system's callbacks.</summary>
public class DriveEngineTests
{
    private static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s);

    [Fact]
    public void MountAndUnmount_RegisterTheDrive_AndRefuseASecondMount()
    {
        var settings = WindowsPlayer.NewDrive('M');
        using var manager = new DriveMountManager();
        manager.Mount(settings);

        Assert.True(manager.IsMounted(settings.Id));
        Assert.Equal([settings.Id], manager.MountedIds);
        // Once mounted, the drive's letter resolves through FileSystemHost to the S3FileSystem
        // instance, and a second Mount with the same settings Id must throw instead of mounting
        // twice.
        Assert.IsType<S3FileSystem>(FileSystemHost.Lookup("M:"));
        Assert.Throws<InvalidOperationException>(() => manager.Mount(settings));

        manager.Unmount(settings.Id);
        Assert.False(manager.IsMounted(settings.Id));
        // Unmount removes both the manager's record and the host's lookup for the letter.
        Assert.Null(FileSystemHost.Lookup("M:"));
    }

    [Fact]
    public async Task ListingAndReading_ShowFoldersAndFiles_AndReadContentToTheEnd()
    {
        using var drive = new WindowsPlayer(WindowsPlayer.NewDrive('L'));
        // The empty "docs/" object is a folder marker, and together with docs/a.txt it lists as a
        // single folder entry.
        await drive.Bucket.PutObjectAsync("docs/", Stream.Null);
        await drive.Bucket.PutObjectAsync("docs/a.txt", new MemoryStream(Utf8("hello world")));
        await drive.Bucket.PutObjectAsync("readme.txt", new MemoryStream(Utf8("read me")));

        var root = drive.List("\\");
        // Listings start with "." and "..", then show the folder before the file. Entry 2 is docs,
        // with the directory attribute. Entry 3 is readme.txt, whose 7 bytes are "read me".
        Assert.Equal([".", "..", "docs", "readme.txt"], root.Select(e => e.Name));
        Assert.NotEqual(0u, root[2].Info.FileAttributes & (uint)FileAttributes.Directory);
        Assert.Equal(7ul, root[3].Info.FileSize);
        Assert.Equal([".", "..", "a.txt"], drive.List("\\docs").Select(e => e.Name));

        Assert.Equal(NtStatus.Success, drive.Open("\\docs\\a.txt", out var desc));
        // Reading 100 bytes at offset 6 of the 11-byte "hello world" returns only the 5 remaining
        // bytes. A read starting at offset 11, the file's length, reports EndOfFile instead of an
        // empty success.
        Assert.Equal(NtStatus.Success, drive.Read(desc, 6, 100, out var tail));
        Assert.Equal("world", Encoding.UTF8.GetString(tail));
        Assert.Equal(NtStatus.EndOfFile, drive.Read(desc, 11, 10, out _));
        drive.CloseHandle(desc);
        // A path with no object behind it fails Open with ObjectNameNotFound.
        Assert.Equal(NtStatus.ObjectNameNotFound, drive.Open("\\missing.txt", out _));
    }

    [Fact]
    public async Task CreatingWritingAndMakingAFolder_UploadOnCleanup()
    {
        using var drive = new WindowsPlayer(WindowsPlayer.NewDrive('C'));

        // Creating a folder uploads its "new/" marker object, which is present once the handle is
        // closed.
        Assert.Equal(NtStatus.Success, drive.Create("\\new", out var folder, directory: true));
        drive.CloseHandle(folder);
        Assert.True(await drive.Bucket.ObjectExistsAsync("new/"));

        Assert.Equal(NtStatus.Success, drive.Create("\\new\\note.txt", out var desc));
        Assert.Equal(NtStatus.Success, drive.Write(desc, 0, Utf8("draft")));
        // The second write starts at offset 5, just past "draft", so the local copy becomes the 9
        // bytes "draft two".
        Assert.Equal(NtStatus.Success, drive.Write(desc, 5, Utf8(" two")));
        // Writes stay local while the handle is open, and the object appears only after
        // CloseHandle runs cleanup.
        Assert.False(await drive.Bucket.ObjectExistsAsync("new/note.txt"));
        drive.CloseHandle(desc);

        Assert.Equal("draft two", await drive.ObjectText("new/note.txt"));
        // Reading back through the drive and listing the folder both see the uploaded file.
        Assert.Equal("draft two", Encoding.UTF8.GetString(drive.ReadFile("\\new\\note.txt")));
        Assert.Equal([".", "..", "note.txt"], drive.List("\\new").Select(e => e.Name));
    }

    [Fact]
    public async Task RenamingAndDeleting_MoveObjects_AndRefuseATakenNameAndAFolderThatIsNotEmpty()
    {
        using var drive = new WindowsPlayer(WindowsPlayer.NewDrive('R'));
        drive.WriteFile("\\a.txt", Utf8("a"));
        Assert.Equal(NtStatus.Success, drive.Create("\\dir", out var dir, directory: true));
        drive.CloseHandle(dir);
        drive.WriteFile("\\dir\\inner.txt", Utf8("inner"));

        Assert.Equal(NtStatus.Success, drive.Open("\\a.txt", out var file));
        // Renaming a file puts it under the new key and removes the old one. The false argument
        // means an existing target is not replaced.
        Assert.Equal(NtStatus.Success, drive.FileSystem.Rename(null!, file, "\\a.txt", "\\b.txt", false));
        drive.CloseHandle(file);
        Assert.False(await drive.Bucket.ObjectExistsAsync("a.txt"));
        Assert.Equal("a", await drive.ObjectText("b.txt"));

        Assert.Equal(NtStatus.Success, drive.Open("\\dir", out dir));
        // Renaming a folder moves its marker and every object under it to the new prefix.
        Assert.Equal(NtStatus.Success, drive.FileSystem.Rename(null!, dir, "\\dir", "\\moved", false));
        drive.CloseHandle(dir);
        Assert.Equal(["b.txt", "moved/", "moved/inner.txt"], (await drive.Bucket.ListAllKeysAsync("")).Order());
        Assert.Equal([".", "..", "inner.txt"], drive.List("\\moved").Select(e => e.Name));

        Assert.Equal(NtStatus.Success, drive.Open("\\moved", out dir));
        // CanDelete refuses a folder that still holds objects. After inner.txt is deleted, the
        // same call succeeds, and closing with CleanupDelete removes the marker, leaving only
        // b.txt.
        Assert.Equal(NtStatus.DirectoryNotEmpty, drive.FileSystem.CanDelete(null!, dir, "\\moved"));
        drive.CloseHandle(dir);

        Assert.Equal(NtStatus.Success, drive.Open("\\moved\\inner.txt", out file));
        Assert.Equal(NtStatus.Success, drive.FileSystem.CanDelete(null!, file, "\\moved\\inner.txt"));
        // Passing CleanupDelete at close is what performs the delete, once CanDelete has allowed
        // it.
        drive.CloseHandle(file, WindowsPlayer.CleanupDelete);
        Assert.Equal(NtStatus.Success, drive.Open("\\moved", out dir));
        Assert.Equal(NtStatus.Success, drive.FileSystem.CanDelete(null!, dir, "\\moved"));
        drive.CloseHandle(dir, WindowsPlayer.CleanupDelete);
        Assert.Equal(["b.txt"], await drive.Bucket.ListAllKeysAsync(""));

        drive.WriteFile("\\c.txt", Utf8("c"));
        Assert.Equal(NtStatus.Success, drive.Open("\\b.txt", out file));
        // With replace set to false, renaming onto the existing c.txt returns ObjectNameCollision
        // and leaves both objects as they were.
        Assert.Equal(NtStatus.ObjectNameCollision, drive.FileSystem.Rename(null!, file, "\\b.txt", "\\c.txt", false));
        drive.CloseHandle(file);
        Assert.Equal(("a", "c"), (await drive.ObjectText("b.txt"), await drive.ObjectText("c.txt")));

        // A folder that only its objects' keys make, with no marker object of its own.
        await drive.Bucket.PutObjectAsync("loose/x.txt", new MemoryStream(Utf8("x")));
        Assert.Equal(NtStatus.Success, drive.Open("\\loose", out dir));
        // The prefix alone is enough for Open to succeed. The rename moves the object without
        // creating a "tidy/" marker.
        Assert.Equal(NtStatus.Success, drive.FileSystem.Rename(null!, dir, "\\loose", "\\tidy", false));
        drive.CloseHandle(dir);
        Assert.Equal(["b.txt", "c.txt", "tidy/x.txt"], (await drive.Bucket.ListAllKeysAsync("")).Order());
    }

    [Fact]
    public async Task ReadOnlyDrive_RefusesWrites_ButReads()
    {
        var settings = WindowsPlayer.NewDrive('O');
        // ReadOnly is set before the drive is built, so every write path below answers
        // MediaWriteProtected while Open and reads still work.
        settings.ReadOnly = true;
        using var drive = new WindowsPlayer(settings);
        await drive.Bucket.PutObjectAsync("keep.txt", new MemoryStream(Utf8("kept")));

        Assert.Equal(NtStatus.MediaWriteProtected, drive.Create("\\new.txt", out _));
        Assert.Equal(NtStatus.Success, drive.Open("\\keep.txt", out var desc));
        Assert.Equal(NtStatus.MediaWriteProtected, drive.Write(desc, 0, Utf8("x")));
        Assert.Equal(NtStatus.MediaWriteProtected, drive.FileSystem.Rename(null!, desc, "\\keep.txt", "\\other.txt", false));
        Assert.Equal(NtStatus.MediaWriteProtected, drive.FileSystem.CanDelete(null!, desc, "\\keep.txt"));
        drive.CloseHandle(desc);
        Assert.Equal("kept", Encoding.UTF8.GetString(drive.ReadFile("\\keep.txt")));
    }

    [Fact]
    public async Task ObjectChangedAfterOpen_SavesAConflictCopy_AndRaisesTheEvent()
    {
        using var drive = new WindowsPlayer(WindowsPlayer.NewDrive('K'));
        var conflicts = new List<FileConflictInfo>();
        drive.Manager.ConflictDetected += conflicts.Add;
        await drive.Bucket.PutObjectAsync("report.txt", new MemoryStream(Utf8("original")));

        Assert.Equal(NtStatus.Success, drive.Open("\\report.txt", out var desc));
        // This read brings "original" into the handle's local copy before the object is replaced
        // remotely.
        Assert.Equal(NtStatus.Success, drive.Read(desc, 0, 100, out _));
        await drive.Bucket.PutObjectAsync("report.txt", new MemoryStream(Utf8("changed elsewhere")));
        // Writing "mine" over the first 4 bytes of the 8-byte "original" leaves "mineinal"
        // locally.
        Assert.Equal(NtStatus.Success, drive.Write(desc, 0, Utf8("mine")));
        // At cleanup the remote object no longer matches what was opened. The local copy goes to a
        // new conflict key, the remote version stays under the original key, and ConflictDetected
        // fires once.
        drive.CloseHandle(desc);

        var conflict = Assert.Single(conflicts);
        Assert.Equal(("Drive K", "report.txt"), (conflict.DriveDisplayName, conflict.OriginalKey));
        Assert.StartsWith("report (conflict ", conflict.ConflictKey);
        Assert.Equal("changed elsewhere", await drive.ObjectText("report.txt"));
        Assert.Equal("mineinal", await drive.ObjectText(conflict.ConflictKey));

        // Opened just after its folder was listed, so its details come from the listing.
        await drive.Bucket.PutObjectAsync("notes.txt", new MemoryStream(Utf8("first")));
        drive.List("\\");
        Assert.Equal(NtStatus.Success, drive.Open("\\notes.txt", out desc));
        await drive.Bucket.PutObjectAsync("notes.txt", new MemoryStream(Utf8("second")));
        Assert.Equal(NtStatus.Success, drive.Write(desc, 0, Utf8("mine")));
        drive.CloseHandle(desc);
        // The second conflict is caught the same way, and the remote "second" again keeps the
        // original key.
        Assert.Equal(2, conflicts.Count);
        Assert.Equal("second", await drive.ObjectText("notes.txt"));
    }

    [Fact]
    public async Task OfflineWrite_IsKept_AndSyncedAfterTheNextMount()
    {
        var settings = WindowsPlayer.NewDrive('Q');
        var endpoint = settings.Connection.EndpointUrl;
        settings.Connection.EndpointUrl = "http://127.0.0.1:9"; // nothing listens there
        var queued = new List<string>();
        var synced = new List<string>();

        using (var offline = new WindowsPlayer(settings))
        {
            offline.Manager.OfflineWriteQueued += info => queued.Add(info.Key);
            // The upload cannot reach the endpoint, so the write is queued, OfflineWriteQueued
            // fires with its key, and one upload stays in flight.
            offline.WriteFile("\\offline.txt", Utf8("written offline"));
            Assert.Equal(["offline.txt"], queued);
            Assert.Equal(1, offline.Manager.GetInFlightUploadCount(settings.Id));
        }

        settings.Connection.EndpointUrl = endpoint;
        // A new WindowsPlayer with the same settings Id still finds the queued write pending after
        // the first one was disposed.
        using var online = new WindowsPlayer(settings);
        online.Manager.OfflineWriteSynced += info => synced.Add(info.Key);
        Assert.Equal(1, online.Manager.GetInFlightUploadCount(settings.Id));
        // With the endpoint restored, the retry uploads the queued content, raises
        // OfflineWriteSynced and brings the in-flight count to zero.
        online.FileSystem.RetryPendingWrites();

        Assert.Equal(["offline.txt"], synced);
        Assert.Equal(0, online.Manager.GetInFlightUploadCount(settings.Id));
        Assert.Equal("written offline", await online.ObjectText("offline.txt"));
    }

    [Fact]
    public async Task BurstOfDeletes_PausesTheDrive_UntilResumed()
    {
        var settings = WindowsPlayer.NewDrive('A');
        // At most 2 operations are allowed in a 60-second window. The third delete below exceeds
        // that, which raises one AnomalyDetected with OperationCount 3 and pauses the drive.
        settings.Anomaly = new DriveAnomalySettings { Enabled = true, MaxOperationsPerWindow = 2, WindowSeconds = 60 };
        settings.Cache = new DriveCacheSettings { Enabled = true, MaxSizeMB = 8 };
        using var drive = new WindowsPlayer(settings);
        // One file is already in the content cache when it is edited, the other is downloaded then.
        string[] cachedFiles = ["\\cached.txt", "\\fresh.txt"];
        foreach (var path in cachedFiles) await drive.Bucket.PutObjectAsync(path[1..], new MemoryStream(Utf8("remote")));
        // This read is what puts cached.txt in the content cache before the pause.
        drive.ReadFile("\\cached.txt");
        var anomalies = new List<AnomalyDetectedInfo>();
        drive.Manager.AnomalyDetected += anomalies.Add;
        foreach (var name in new[] { "1", "2", "3" })
        {
            await drive.Bucket.PutObjectAsync(name, new MemoryStream(Utf8(name)));
            Assert.Equal(NtStatus.Success, drive.Open("\\" + name, out var desc));
            drive.CloseHandle(desc, WindowsPlayer.CleanupDelete);
        }

        var anomaly = Assert.Single(anomalies);
        Assert.Equal((settings.Id, 3), (anomaly.DriveId, anomaly.OperationCount));
        Assert.True(drive.Manager.IsDrivePausedByAnomaly(settings.Id));
        // While the drive is paused, a new file is not uploaded, and neither are the edits to the
        // two files below.
        drive.WriteFile("\\blocked.txt", Utf8("dropped"));
        Assert.False(await drive.Bucket.ObjectExistsAsync("blocked.txt"));
        foreach (var path in cachedFiles)
        {
            Assert.Equal(NtStatus.Success, drive.Open(path, out var edited));
            Assert.Equal(NtStatus.Success, drive.Write(edited, 0, Utf8("EDITED")));
            drive.CloseHandle(edited);
        }

        drive.Manager.ResumeAfterAnomaly(settings.Id);
        Assert.False(drive.Manager.IsDrivePausedByAnomaly(settings.Id));
        // After resuming, both files still read as "remote", so neither the bucket nor the reads
        // served afterwards carry the edits made while paused.
        Assert.All(cachedFiles, path => Assert.Equal("remote", Encoding.UTF8.GetString(drive.ReadFile(path))));
        drive.WriteFile("\\after.txt", Utf8("kept"));
        // Writes made after ResumeAfterAnomaly are uploaded again.
        Assert.Equal("kept", await drive.ObjectText("after.txt"));
    }

    [Fact]
    public async Task EncryptedDrive_StoresEnvelopes_ReportsProgress_AndADriveWithoutPassphraseIsBlocked()
    {
        var settings = WindowsPlayer.NewDrive('E');
        // Client encryption takes the passphrase and a Base64 salt, and here the salt is freshly
        // random.
        settings.ClientEncryption = new ClientEncryptionSettings
        {
            Enabled = true, Passphrase = "drive pass", SaltBase64 = Convert.ToBase64String(EncryptionKeyDerivation.GenerateSalt())
        };
        using var drive = new WindowsPlayer(settings);
        var progress = new List<(string Drive, string Key, long Sent, long Total)>();
        drive.Manager.EncryptionUploadProgress += (name, key, sent, total) => progress.Add((name, key, sent, total));

        drive.WriteFile("\\secret.txt", Utf8("classified"));

        using (var stored = new MemoryStream())
        {
            await (await drive.Bucket.GetObjectStreamAsync("secret.txt")).CopyToAsync(stored);
            // The bucket holds an envelope rather than the plaintext. The last progress report
            // counts the envelope's bytes, with sent equal to total.
            Assert.True(FileEncryptor.IsEncrypted(stored.ToArray()));
            Assert.Equal(("Drive E", "secret.txt", stored.Length, stored.Length), progress.Last());
        }
        // Reading through the same drive gives the plaintext back.
        Assert.Equal("classified", Encoding.UTF8.GetString(drive.ReadFile("\\secret.txt")));

        var plainSettings = WindowsPlayer.NewDrive('P');
        // The second drive shares the connection, and so the bucket, but has no encryption
        // settings.
        plainSettings.Connection = settings.Connection;
        using var plain = new WindowsPlayer(plainSettings);
        var blocked = new List<EncryptedFileBlockedInfo>();
        plain.Manager.EncryptedFileBlocked += blocked.Add;
        Assert.Equal(NtStatus.Success, plain.Open("\\secret.txt", out var desc));
        // Opening the envelope succeeds, but reading it returns AccessDenied and raises
        // EncryptedFileBlocked with that drive's name and the key.
        Assert.Equal(NtStatus.AccessDenied, plain.Read(desc, 0, 100, out _));
        plain.CloseHandle(desc);
        Assert.Equal(("Drive P", "secret.txt"), (Assert.Single(blocked).DriveDisplayName, blocked[0].Key));
    }

    [Fact]
    public async Task UsageAndCacheCounters_AreFlushedIntoTheirStores()
    {
        var settings = WindowsPlayer.NewDrive('U');
        settings.Cache = new DriveCacheSettings { Enabled = true, MaxSizeMB = 8 };
        using var drive = new WindowsPlayer(settings);
        await drive.Bucket.PutObjectAsync("cached.txt", new MemoryStream(Utf8("cache me")));

        // With the cache on, the first read is a miss that downloads and caches the 8 bytes "cache
        // me". The second read is a hit served from the cache, which gives Hits 1, Misses 1 and
        // BytesServedFromCache 8.
        drive.ReadFile("\\cached.txt");
        Assert.Equal("cache me", Encoding.UTF8.GetString(drive.ReadFile("\\cached.txt")));
        // The counters reach CacheStatsStore and UsageStore only when they are flushed.
        drive.Manager.FlushCacheStats();
        drive.Manager.FlushUsage();

        var cache = drive.Manager.CacheStatsStore.LoadAll()[settings.Id];
        Assert.Equal((1L, 1L, 8L), (cache.Hits, cache.Misses, cache.BytesServedFromCache));
        var usage = drive.Manager.UsageStore.LoadAll()[settings.Id];
        // Usage is checked only as lower bounds: at least one GET request and the 8 downloaded
        // bytes.
        Assert.True(usage.GetRequests >= 1 && usage.BytesDownloaded >= 8);

        drive.WriteFile("\\more.txt", Utf8("12345"));
        // Unmount flushes usage as well, so the 5 bytes of "12345" show as uploaded without an
        // explicit FlushUsage.
        drive.Manager.Unmount(settings.Id);
        Assert.Equal(5, drive.Manager.UsageStore.LoadAll()[settings.Id].BytesUploaded);
    }
}
