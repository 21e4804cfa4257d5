// Stand-in for WinFsp's .NET FileSystemBase (winfsp-msil.dll), compiled only off Windows, where
// WinFsp cannot be installed. It holds the callbacks the drive engine overrides, each answering
// STATUS_INVALID_DEVICE_REQUEST until overridden, as WinFsp's own base class does. Not WinFsp's code.
#nullable disable
using System.Security.AccessControl;
using Fsp.Interop;
using FileInfo = Fsp.Interop.FileInfo;

namespace Fsp;

/// <summary>
/// Every callback sets its out parameters to null, zero or default and returns the same fixed
/// status, Cleanup and Close do nothing, ReadDirectoryEntry returns false so it lists no entries,
/// and ExceptionHandler turns any exception into one fixed status.
/// </summary>
public class FileSystemBase
{
    public const uint FILE_DIRECTORY_FILE = 0x00000001;
    private const int StatusInvalidDeviceRequest = unchecked((int)0xC0000010);

    public virtual int ExceptionHandler(Exception ex) => unchecked((int)0xC00000E9);

    public virtual int GetVolumeInfo(out VolumeInfo VolumeInfo)
    {
        VolumeInfo = default;
        return StatusInvalidDeviceRequest;
    }

    public virtual int GetSecurityByName(string FileName, out uint FileAttributes, ref byte[] SecurityDescriptor)
    {
        FileAttributes = 0;
        return StatusInvalidDeviceRequest;
    }

    public virtual int Create(string FileName, uint CreateOptions, uint GrantedAccess, uint FileAttributes,
        byte[] SecurityDescriptor, ulong AllocationSize, out object FileNode, out object FileDesc,
        out FileInfo FileInfo, out string NormalizedName)
    {
        FileNode = FileDesc = null;
        FileInfo = default;
        NormalizedName = null;
        return StatusInvalidDeviceRequest;
    }

    public virtual int Open(string FileName, uint CreateOptions, uint GrantedAccess, out object FileNode,
        out object FileDesc, out FileInfo FileInfo, out string NormalizedName)
    {
        FileNode = FileDesc = null;
        FileInfo = default;
        NormalizedName = null;
        return StatusInvalidDeviceRequest;
    }

    public virtual int Overwrite(object FileNode, object FileDesc, uint FileAttributes, bool ReplaceFileAttributes,
        ulong AllocationSize, out FileInfo FileInfo)
    {
        FileInfo = default;
        return StatusInvalidDeviceRequest;
    }

    public virtual void Cleanup(object FileNode, object FileDesc, string FileName, uint Flags)
    {
    }

    public virtual void Close(object FileNode, object FileDesc)
    {
    }

    public virtual int Read(object FileNode, object FileDesc, IntPtr Buffer, ulong Offset, uint Length,
        out uint BytesTransferred)
    {
        BytesTransferred = 0;
        return StatusInvalidDeviceRequest;
    }

    public virtual int Write(object FileNode, object FileDesc, IntPtr Buffer, ulong Offset, uint Length,
        bool WriteToEndOfFile, bool ConstrainedIo, out uint BytesTransferred, out FileInfo FileInfo)
    {
        BytesTransferred = 0;
        FileInfo = default;
        return StatusInvalidDeviceRequest;
    }

    public virtual int Flush(object FileNode, object FileDesc, out FileInfo FileInfo)
    {
        FileInfo = default;
        return StatusInvalidDeviceRequest;
    }

    public virtual int GetFileInfo(object FileNode, object FileDesc, out FileInfo FileInfo)
    {
        FileInfo = default;
        return StatusInvalidDeviceRequest;
    }

    public virtual int SetBasicInfo(object FileNode, object FileDesc, uint FileAttributes, ulong CreationTime,
        ulong LastAccessTime, ulong LastWriteTime, ulong ChangeTime, out FileInfo FileInfo)
    {
        FileInfo = default;
        return StatusInvalidDeviceRequest;
    }

    public virtual int SetFileSize(object FileNode, object FileDesc, ulong NewSize, bool SetAllocationSize,
        out FileInfo FileInfo)
    {
        FileInfo = default;
        return StatusInvalidDeviceRequest;
    }

    public virtual int CanDelete(object FileNode, object FileDesc, string FileName) => StatusInvalidDeviceRequest;

    public virtual int Rename(object FileNode, object FileDesc, string FileName, string NewFileName,
        bool ReplaceIfExists) => StatusInvalidDeviceRequest;

    public virtual int GetSecurity(object FileNode, object FileDesc, ref byte[] SecurityDescriptor) =>
        StatusInvalidDeviceRequest;

    public virtual int SetSecurity(object FileNode, object FileDesc, AccessControlSections Sections,
        byte[] SecurityDescriptor) => StatusInvalidDeviceRequest;

    public virtual bool ReadDirectoryEntry(object FileNode, object FileDesc, string Pattern, string Marker,
        ref object Context, out string FileName, out FileInfo FileInfo)
    {
        FileName = null;
        FileInfo = default;
        return false;
    }
}
