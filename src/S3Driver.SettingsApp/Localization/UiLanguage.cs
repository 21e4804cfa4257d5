/*
 * Lists the two interface languages that can be chosen.
 */
namespace S3Driver.SettingsApp.Localization;

public enum UiLanguage
{
    /// <summary>
    /// Value zero, so an unset UiLanguage defaults to Japanese.
    /// </summary>
    Japanese,
    English
}
