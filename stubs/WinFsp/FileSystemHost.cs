// Stand-in for WinFsp's .NET FileSystemHost, compiled only off Windows: there is no WinFsp driver
// to mount into, so Mount records the file system under its mount point instead, and Lookup hands
// it to whoever plays the part of Windows (the tests), which then calls its callbacks directly.
// Not WinFsp's code.
#nullable disable
using System.Collections.Concurrent;

namespace Fsp;

public class FileSystemHost : IDisposable
{
    private static readonly ConcurrentDictionary<string, FileSystemBase> Mounted = new(StringComparer.OrdinalIgnoreCase);
    private readonly FileSystemBase _fileSystem;
    private string _mountPoint;

    public FileSystemHost(FileSystemBase FileSystem)
    {
        _fileSystem = FileSystem;
    }

    public ushort SectorSize { get; set; }
    public ushort SectorsPerAllocationUnit { get; set; }
    public ushort MaxComponentLength { get; set; }
    public uint FileInfoTimeout { get; set; }
    public bool CaseSensitiveSearch { get; set; }
    public bool CasePreservedNames { get; set; }
    public bool UnicodeOnDisk { get; set; }
    public bool PersistentAcls { get; set; }
    public string FileSystemName { get; set; }
    /// <summary>
    /// A UNC prefix such as \server\share makes the volume a network drive.
    /// </summary>
    public string Prefix { get; set; }

    /// <summary>
    /// STATUS_SUCCESS, or STATUS_OBJECT_NAME_COLLISION when the mount point is taken.
    /// </summary>
    public int Mount(string MountPoint, byte[] SecurityDescriptor = null, bool Synchronized = false, uint DebugLog = 0)
    {
        if (!Mounted.TryAdd(MountPoint, _fileSystem))
        {
            return unchecked((int)0xC0000035);
        }
        _mountPoint = MountPoint;
        return 0;
    }

    public void Unmount()
    {
        if (_mountPoint != null)
        {
            Mounted.TryRemove(_mountPoint, out _);
            _mountPoint = null;
        }
    }

    public void Dispose() => Unmount();

    /// <summary>
    /// The file system mounted at the mount point, or null.
    /// </summary>
    public static FileSystemBase Lookup(string mountPoint) =>
        Mounted.TryGetValue(mountPoint, out var fileSystem) ? fileSystem : null;
}
