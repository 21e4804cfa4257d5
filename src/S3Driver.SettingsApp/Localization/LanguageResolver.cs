/*
 * Picks the UI language from a saved preference string or, failing that, from the installed OS UI
 * culture. It then applies the language to the string table and to the process cultures, and turns
 * it back into a preference string. A XAML markup extension looks up localized strings by key.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Markup;

namespace S3Driver.SettingsApp.Localization;

/// <summary>Resolves the display language at startup: a saved choice wins, otherwise the OS locale.</summary>
public static class LanguageResolver
{
    /// <summary>
    /// The match is exact and case-sensitive, so only "ja" and "en" are honoured; null, empty, "JA"
    /// or any other value falls back to the OS locale.
    /// </summary>
    public static UiLanguage Resolve(string? savedPreference) => savedPreference switch
    {
        "ja" => UiLanguage.Japanese,
        "en" => UiLanguage.English,
        _ => DetectFromOsLocale()
    };

    /// <summary>
    /// InstalledUICulture is the language the OS was installed with. Every language other than
    /// Japanese maps to English.
    /// </summary>
    private static UiLanguage DetectFromOsLocale() =>
        CultureInfo.InstalledUICulture.TwoLetterISOLanguageName.Equals("ja", StringComparison.OrdinalIgnoreCase)
            ? UiLanguage.Japanese
            : UiLanguage.English;

    public static void Apply(UiLanguage language)
    {
        Strings.Current = language;

        var culture = language == UiLanguage.Japanese
            ? CultureInfo.GetCultureInfo("ja-JP")
            : CultureInfo.GetCultureInfo("en-US");

        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        // The DefaultThread values give threads that have not set their own culture the same
        // culture, instead of the OS default.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    /// <summary>
    /// This is the inverse of Resolve. Null gives an empty string, which Resolve treats as no saved
    /// choice, so the OS locale is detected again.
    /// </summary>
    public static string ToPreferenceString(UiLanguage? language) => language switch
    {
        UiLanguage.Japanese => "ja",
        UiLanguage.English => "en",
        _ => string.Empty
    };
}

/// <summary>Markup extension so XAML can look up a Strings key.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension : MarkupExtension
{
    public LocExtension() { Key = string.Empty; }
    public LocExtension(string key) { Key = key; }

    public string Key { get; set; }

    /// <summary>
    /// The lookup runs when the XAML is loaded and returns a plain string, so loaded elements keep
    /// their text if the language changes later.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Strings.Get(Key);
}
