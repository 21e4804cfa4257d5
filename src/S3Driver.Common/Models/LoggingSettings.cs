/*
 * The log folder defaults under local application data, with a verbose flag and retained file
 * count.
 */
namespace S3Driver.Common.Models;

public sealed class LoggingSettings
{
    public string LogFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RenviNor.", "S3Driver", "Logs");
    public bool VerboseLogging { get; set; }
    public int RetainedFileCountLimit { get; set; } = 31;
}
