// Stand-in for WinFsp's Fsp.Interop.FileInfo, compiled only off Windows: the file metadata a
// callback hands back, with the fields the drive engine fills in. Not WinFsp's code.
namespace Fsp.Interop;

public struct FileInfo
{
    public uint FileAttributes;
    public ulong AllocationSize;
    public ulong FileSize;
    public ulong CreationTime;
    public ulong LastAccessTime;
    public ulong LastWriteTime;
    public ulong ChangeTime;
}
