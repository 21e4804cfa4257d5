/*
 * Drives a mounted S3 drive the way Windows would, by calling the S3FileSystem callbacks directly
 * through helpers that manage unmanaged buffers and return NTSTATUS codes. The constructor mounts
 * the drive and finds its file system by drive letter. A separate S3StorageClient on the same
 * bucket lets tests see what reached S3. Handles from Open or Create go to CloseHandle, which runs
 * Cleanup before Close.
 */
using System.Runtime.InteropServices;
using Fsp;
using S3Driver.Common.Models;
using S3Driver.Common.S3;
using S3Driver.DriveEngine;
using S3Driver.DriveEngine.Interop;

namespace S3Driver.Tests;

/// <summary>
/// Mounts a drive through <see cref="DriveMountManager"/> and plays the part of Windows: it finds
/// the mounted file system through the WinFsp stand-in's lookup and calls its callbacks.
/// </summary>
internal sealed class WindowsPlayer : IDisposable
{
    /// <summary>
    /// Cleanup flag asking the file system to delete the file as the handle closes; pass it to
    /// CloseHandle.
    /// </summary>
    public const uint CleanupDelete = 0x01;

    public WindowsPlayer(DriveMountSettings settings, DriveMountManager? manager = null)
    {
        Settings = settings;
        // A manager passed in lets several players share one, but Dispose disposes it in either
        // case.
        Manager = manager ?? new DriveMountManager();
        Manager.Mount(settings);
        // The lookup key is the drive letter followed by a colon, as in "S:".
        FileSystem = (S3FileSystem)FileSystemHost.Lookup(settings.DriveLetter + ":")!;
        Bucket = new S3StorageClient(settings.Connection);
    }

    public DriveMountSettings Settings { get; }
    public DriveMountManager Manager { get; }
    public S3FileSystem FileSystem { get; }
    /// <summary>The drive's bucket, seen directly.</summary>
    public S3StorageClient Bucket { get; }

    public static DriveMountSettings NewDrive(char letter, bool versioning = false) => new()
    {
        Id = Guid.NewGuid(),
        DisplayName = "Drive " + letter,
        DriveLetter = letter,
        Connection = S3TestServer.NewBucket(versioning)
    };

    public int Open(string path, out S3FileDesc desc)
    {
        var status = FileSystem.Open(path, 0, 0, out _, out var fileDesc, out _, out _);
        desc = (S3FileDesc)fileDesc!;
        return status;
    }

    public int Create(string path, out S3FileDesc desc, bool directory = false)
    {
        // The create options carry NtConst.FileDirectoryFile only when a folder is wanted. The
        // access, attribute and security arguments are zero or empty.
        var status = FileSystem.Create(path, directory ? NtConst.FileDirectoryFile : 0, 0, 0, [], 0,
            out _, out var fileDesc, out _, out _);
        desc = (S3FileDesc)fileDesc!;
        return status;
    }

    public int Write(S3FileDesc desc, ulong offset, byte[] data)
    {
        // At least one byte is allocated, so an empty write still passes a real buffer. The
        // finally block frees it even if Write throws.
        var buffer = Marshal.AllocHGlobal(Math.Max(1, data.Length));
        try
        {
            Marshal.Copy(data, 0, buffer, data.Length);
            return FileSystem.Write(null!, desc, buffer, offset, (uint)data.Length, false, false, out _, out _);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    public int Read(S3FileDesc desc, ulong offset, uint length, out byte[] data)
    {
        var buffer = Marshal.AllocHGlobal((int)length);
        try
        {
            var status = FileSystem.Read(null!, desc, buffer, offset, length, out var transferred);
            // Only the bytes the file system reports as transferred are copied, so data is shorter
            // than length when the read stops early, for example at end of file.
            data = new byte[transferred];
            Marshal.Copy(buffer, data, 0, (int)transferred);
            return status;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>Cleanup then Close, as Windows does when the last handle goes.</summary>
    public void CloseHandle(S3FileDesc desc, uint flags = 0)
    {
        FileSystem.Cleanup(null!, desc, null, flags);
        FileSystem.Close(null!, desc);
    }

    /// <summary>Creates or replaces a file through the drive and closes it, which uploads it.</summary>
    public void WriteFile(string path, byte[] data)
    {
        Assert.Equal(NtStatus.Success, Create(path, out var desc));
        Assert.Equal(NtStatus.Success, Write(desc, 0, data));
        CloseHandle(desc);
    }

    public byte[] ReadFile(string path)
    {
        Assert.Equal(NtStatus.Success, Open(path, out var desc));
        // A single read of at most 1 << 20 bytes (1 MiB) from offset 0.
        Assert.Equal(NtStatus.Success, Read(desc, 0, 1 << 20, out var data));
        CloseHandle(desc);
        return data;
    }

    /// <summary>Names in a folder listing, as Explorer enumerates it.</summary>
    public List<(string Name, Fsp.Interop.FileInfo Info)> List(string path)
    {
        Assert.Equal(NtStatus.Success, Open(path, out var desc));
        var entries = new List<(string, Fsp.Interop.FileInfo)>();
        object? context = null;
        // The context starts as null and is passed back on each call to carry the enumeration
        // position. The loop ends when ReadDirectoryEntry returns false.
        while (FileSystem.ReadDirectoryEntry(null!, desc, null!, null!, ref context, out var name, out var info))
        {
            entries.Add((name, info));
        }
        CloseHandle(desc);
        return entries;
    }

    public async Task<string> ObjectText(string key)
    {
        // Reads the object straight from the bucket, bypassing the drive, so a test can check what
        // was uploaded.
        using var reader = new StreamReader(await Bucket.GetObjectStreamAsync(key));
        return await reader.ReadToEndAsync();
    }

    public void Dispose()
    {
        Manager.Dispose();
        Bucket.Dispose();
    }
}
