/*
 * Holds flag values as uint constants.
 */
namespace S3Driver.DriveEngine.Interop;


internal static class NtConst
{
    
    public const uint FileDirectoryFile     = 0x00000001;
    
    /// <summary>
    /// The five attribute values are each a distinct single bit, so they can be combined with
    /// bitwise OR.
    /// </summary>
    public const uint FileAttributeReadonly  = 0x00000001;
    public const uint FileAttributeDirectory = 0x00000010;
    public const uint FileAttributeArchive   = 0x00000020;
    public const uint FileAttributeNormal    = 0x00000080;
    public const uint FileAttributeOffline   = 0x00001000;
}
