// Stand-in for WinFsp's Fsp.Interop.VolumeInfo, compiled only off Windows: volume sizes and
// label, with the members the drive engine uses. Not WinFsp's code.
namespace Fsp.Interop;

public struct VolumeInfo
{
    public ulong TotalSize;
    public ulong FreeSize;

    public string? VolumeLabel { get; private set; }

    public void SetVolumeLabel(string VolumeLabel) => this.VolumeLabel = VolumeLabel;
}
