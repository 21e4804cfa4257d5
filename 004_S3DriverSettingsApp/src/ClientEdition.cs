namespace S3Driver.SettingsApp;

/// <summary>
/// Edition of the client the settings tool is configured for; Business is the default value, being
/// zero.
/// </summary>
public enum ClientEdition
{
    Business,
    Personal
}
