/*
 * Holds int status codes for the drive engine: zero means success, and every other code here has
 * its high bit set.
 */
namespace S3Driver.DriveEngine.Interop;


internal static class NtStatus
{
    public const int Success                 = 0x00000000;
    /// <summary>
    /// unchecked is needed because hex values above int.MaxValue don't fit an int constant, so the
    /// cast keeps the bits and yields a negative number.
    /// </summary>
    public const int ObjectNameNotFound      = unchecked((int)0xC0000034);
    public const int ObjectNameCollision     = unchecked((int)0xC0000035);
    public const int AccessDenied            = unchecked((int)0xC0000022);
    public const int NotADirectory           = unchecked((int)0xC0000103);
    public const int FileIsADirectory        = unchecked((int)0xC00000BA);
    public const int DirectoryNotEmpty       = unchecked((int)0xC0000101);
    public const int EndOfFile               = unchecked((int)0xC0000011);
    public const int InvalidParameter        = unchecked((int)0xC000000D);
    public const int MediaWriteProtected     = unchecked((int)0xC00000A2);
    public const int NotImplemented          = unchecked((int)0xC0000002);
    public const int UnexpectedIoError       = unchecked((int)0xC00000E9);
}
