/*
 * Maps backslash paths to slash-separated keys and back, e.g. \a\b.txt becomes a/b.txt.
 */
namespace S3Driver.DriveEngine;


internal static class S3PathUtil
{
    
    public static string ToKey(string winFspPath)
        => winFspPath.Replace('\\', '/').TrimStart('/');

    
    public static string ToWinFspPath(string key)
        => '\\' + key.TrimEnd('/').Replace('/', '\\');

    
    public static string DirectoryKeyPrefix(string winFspDirectoryPath)
    {
        var k = ToKey(winFspDirectoryPath);
        // Root (\ or an empty path) gives an empty prefix, not "/".
        if (k.Length == 0) return string.Empty;
        return k.EndsWith('/') ? k : k + "/";
    }

    public static string FileName(string key)
    {
        // Trailing slashes go first, so "a/b/" yields "b"; a key without slashes is returned
        // whole.
        var trimmed = key.TrimEnd('/');
        var idx = trimmed.LastIndexOf('/');
        return idx >= 0 ? trimmed[(idx + 1)..] : trimmed;
    }
}
