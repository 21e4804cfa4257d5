namespace S3Driver.Common.Network;

/// <summary>
/// How this PC reaches a drive's endpoint, as a label for the drive dialog.
/// </summary>
public sealed record NetworkPath(string DescriptionJa);
