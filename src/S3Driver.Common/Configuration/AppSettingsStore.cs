using System.Text.Json;
using System.Text.Json.Nodes;
using S3Driver.Common.Licensing;
using S3Driver.Common.Models;

namespace S3Driver.Common.Configuration;

/// <summary>
/// Application-wide settings in one file, %APPDATA%\RenviNor.\S3Driver\app-settings.json. Each
/// Load/Save pair reads or rewrites only its own part of the file, so saving one part keeps the
/// others. A missing or corrupt file, or a missing part, gives that part's default.
/// </summary>
public sealed class AppSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;
    private readonly object _lock = new();

    public AppSettingsStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RenviNor.",
            "S3Driver",
            "app-settings.json");
    }

    /// <summary>
    /// "ja", "en", or "" to follow the OS.
    /// </summary>
    public string LoadUiLanguage() => Load<string>("UiLanguage") ?? string.Empty;

    public void SaveUiLanguage(string language) => Save("UiLanguage", language);

    public LoggingSettings LoadLogging() => Load<LoggingSettings>("Logging") ?? new LoggingSettings();

    public void SaveLogging(LoggingSettings settings) => Save("Logging", settings);

    /// <summary>
    /// Blank means local trial mode, with no license server.
    /// </summary>
    public string LoadLicenseServerUrl() => Load<string>("LicenseServerUrl") ?? string.Empty;

    public void SaveLicenseServerUrl(string url) => Save("LicenseServerUrl", url);

    public string? LoadDepartment() => Load<string>("Department");

    public void SaveDepartment(string? department) => Save("Department", department);

    public LicenseState LoadLicenseState() => Load<LicenseState>("LicenseState") ?? new LicenseState();

    public void SaveLicenseState(LicenseState state) => Save("LicenseState", state);

    /// <summary>
    /// The policy last fetched from the license server; with none, a policy that allows all.
    /// </summary>
    public LicensePolicy LoadCachedPolicy() => Load<LicensePolicy>("CachedPolicy") ?? new LicensePolicy();

    public void SaveCachedPolicy(LicensePolicy policy) => Save("CachedPolicy", policy);

    public S3PricingSettings LoadPricing() => Load<S3PricingSettings>("Pricing") ?? new S3PricingSettings();

    public void SavePricing(S3PricingSettings pricing) => Save("Pricing", pricing);

    private T? Load<T>(string part)
    {
        lock (_lock)
        {
            try
            {
                var node = LoadAllUnlocked()[part];
                return node is null ? default : node.Deserialize<T>(JsonOptions);
            }
            catch (JsonException)
            {
                return default;
            }
        }
    }

    private void Save<T>(string part, T value)
    {
        lock (_lock)
        {
            var all = LoadAllUnlocked();
            all[part] = JsonSerializer.SerializeToNode(value, JsonOptions);

            string? dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(_filePath, all.ToJsonString(JsonOptions));
        }
    }

    private JsonObject LoadAllUnlocked()
    {
        if (!File.Exists(_filePath))
        {
            return new JsonObject();
        }

        try
        {
            return JsonNode.Parse(File.ReadAllText(_filePath)) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject();
        }
    }
}
