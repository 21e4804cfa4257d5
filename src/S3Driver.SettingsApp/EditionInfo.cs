using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace S3Driver.SettingsApp;

/// <summary>Identifies which client build is running, read from an <c>edition.txt</c>
/// marker next to the executable.</summary>
public enum ClientEdition
{
    /// <summary>Edition for corporate use.</summary>
    Business,

    /// <summary>Edition for personal use.</summary>
    Personal
}

public static class EditionInfo
{
    /// <summary>
    /// The marker file is read at most once per process. Later edits to it take effect only after a
    /// restart.
    /// </summary>
    private static readonly Lazy<ClientEdition> CurrentLazy = new(Load);

    /// <summary>Edition of the running process, from <c>edition.txt</c> next to the
    /// executable. Falls back to <see cref="ClientEdition.Business"/> when the marker
    /// is missing or names another edition.</summary>
    public static ClientEdition Current => CurrentLazy.Value;

    public static bool IsPersonal => Current == ClientEdition.Personal;

    private static ClientEdition Load()
    {
        var marker = Path.Combine(AppContext.BaseDirectory, "edition.txt");
        if (!File.Exists(marker)) return ClientEdition.Business;
        // Surrounding whitespace and letter case are ignored. Any other content counts as
        // Business.
        return string.Equals(File.ReadAllText(marker).Trim(), nameof(ClientEdition.Personal), StringComparison.OrdinalIgnoreCase)
            ? ClientEdition.Personal
            : ClientEdition.Business;
    }
}
