using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using S3Driver.Common.Activity;
using S3Driver.Common.Configuration;
using S3Driver.Common.Models;
using S3Driver.Common.Usage;
using Serilog;

namespace S3Driver.Common.Licensing;

/// <summary>
/// License service that talks JSON over HTTP to the configured license server. Without a license
/// the trial runs from the first run and then expires. Only the server can activate a license; an
/// activated license stays Active until the expiry the server gave, and while the server cannot be
/// reached (or its URL is blank) it runs as a 72-hour grace license, Expired after that.
/// Reports are best effort and never throw.
/// </summary>
public sealed class RemoteLicenseService : ILicenseService, IDisposable
{
    private static readonly TimeSpan TrialLength = TimeSpan.FromDays(30);
    private static readonly TimeSpan GraceLength = TimeSpan.FromHours(72);
    private const string NoServer = "no license server configured";
    private readonly string _serverUrl;
    private readonly AppSettingsStore _store;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly object _lock = new();

    public RemoteLicenseService(string serverUrl, AppSettingsStore store)
    {
        _serverUrl = serverUrl.Trim().TrimEnd('/');
        _store = store;
    }

    /// <summary>
    /// Machine-wide, so an image of this PC carries the key to every machine built from it; only
    /// the Windows account that first wrote it can replace it.
    /// </summary>
    private static string ImageDeploymentKeyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "RenviNor.", "S3Driver", "image-deployment-key");

    public LicenseInfo GetInfo()
    {
        lock (_lock)
        {
            var state = _store.LoadLicenseState();
            var now = DateTime.UtcNow;
            if (state.LicenseKey is not null && state.ExpiresAtUtc is { } expiresAt)
            {
                if (now >= expiresAt)
                {
                    return new LicenseInfo { Status = LicenseStatus.Expired, ExpiresAt = expiresAt, LicenseKey = state.LicenseKey };
                }
                if (state.GraceStartedUtc is { } graceStarted)
                {
                    var graceEnds = graceStarted + GraceLength;
                    return new LicenseInfo
                    {
                        Status = now < graceEnds ? LicenseStatus.Active : LicenseStatus.Expired,
                        IsGraceLicense = true,
                        RemainingDays = DaysUntil(graceEnds, now),
                        ExpiresAt = graceEnds,
                        LicenseKey = state.LicenseKey
                    };
                }
                return new LicenseInfo
                {
                    Status = LicenseStatus.Active,
                    RemainingDays = DaysUntil(expiresAt, now),
                    ExpiresAt = expiresAt,
                    LicenseKey = state.LicenseKey
                };
            }

            if (state.TrialStartedUtc is null)
            {
                state.TrialStartedUtc = now;
                _store.SaveLicenseState(state);
            }
            var trialEnds = state.TrialStartedUtc.Value + TrialLength;
            return new LicenseInfo
            {
                Status = now < trialEnds ? LicenseStatus.Trial : LicenseStatus.Expired,
                RemainingDays = DaysUntil(trialEnds, now),
                ExpiresAt = trialEnds
            };
        }
    }

    public ImageDeploymentKeyState ImageDeploymentKey
    {
        get
        {
            var saved = SavedImageDeploymentKey();
            if (saved is null)
            {
                return ImageDeploymentKeyState.Missing;
            }
            return saved == _store.LoadLicenseState().LicenseKey ? ImageDeploymentKeyState.LocalSeat : ImageDeploymentKeyState.Stale;
        }
    }

    private static string? SavedImageDeploymentKey()
    {
        try
        {
            var saved = File.Exists(ImageDeploymentKeyPath) ? File.ReadAllText(ImageDeploymentKeyPath).Trim() : null;
            return string.IsNullOrEmpty(saved) ? null : saved;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public string PurchaseUrl => _store.LoadCachedPolicy().PurchaseUrl ?? string.Empty;

    /// <summary>
    /// Asks the server to activate the key on this machine: 409 means no seat is free, another
    /// refusal an invalid key, and no answer (or a server error) unreachable.
    /// </summary>
    public LicenseActivationResult Activate(string licenseKey)
    {
        var key = licenseKey.Trim();
        using var response = Post("activate", new { Key = key, Environment.MachineName });
        if (response is null || (int)response.StatusCode >= 500)
        {
            return LicenseActivationResult.Unreachable;
        }
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            return LicenseActivationResult.NoSeatsAvailable;
        }
        if (!response.IsSuccessStatusCode || Read<LicenseGrant>(response)?.ExpiresAt is not { } expiresAt)
        {
            return LicenseActivationResult.InvalidKey;
        }

        lock (_lock)
        {
            var state = _store.LoadLicenseState();
            state.LicenseKey = key;
            state.ExpiresAtUtc = expiresAt.ToUniversalTime();
            state.GraceStartedUtc = null;
            _store.SaveLicenseState(state);
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ImageDeploymentKeyPath)!);
            File.WriteAllText(ImageDeploymentKeyPath, key);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Left as it is: ImageDeploymentKey then tells the user it is missing or stale.
            Log.Warning(ex, "Could not save the image deployment key");
        }
        return LicenseActivationResult.Success;
    }

    public ReclaimSeatOutcome ReclaimSingleSeat(string licenseKey)
    {
        using var response = Post("reclaim", new { Key = licenseKey.Trim(), Environment.MachineName });
        return response is { IsSuccessStatusCode: true }
            ? new ReclaimSeatOutcome(true, Read<SeatRelease>(response)?.ReleasedMachineName)
            : new ReclaimSeatOutcome(false, null);
    }

    /// <summary>
    /// Removes the license and the image deployment key locally even when the server does not
    /// confirm the release.
    /// </summary>
    public bool Deactivate()
    {
        var key = _store.LoadLicenseState().LicenseKey;
        using var response = key is null ? null : Post("deactivate", new { Key = key, Environment.MachineName });
        lock (_lock)
        {
            var state = _store.LoadLicenseState();
            state.LicenseKey = null;
            state.ExpiresAtUtc = null;
            state.GraceStartedUtc = null;
            _store.SaveLicenseState(state);
        }
        try
        {
            File.Delete(ImageDeploymentKeyPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Could not remove the image deployment key");
        }
        return response is { IsSuccessStatusCode: true };
    }

    /// <summary>
    /// With no license yet, first asks the server to activate the saved image deployment key.
    /// Then caches the server's policy and has the server confirm an activated license: a
    /// confirmation renews its expiry and ends any grace period, no answer (a blank or unusable
    /// URL too) starts one, and a refusal ends the license now.
    /// </summary>
    public void FetchPolicy()
    {
        if (_store.LoadLicenseState().LicenseKey is null && SavedImageDeploymentKey() is { } imageKey)
        {
            Activate(imageKey);
        }

        var key = _store.LoadLicenseState().LicenseKey;
        using (var response = Post("policy", new { Key = key, Environment.MachineName, Department = _store.LoadDepartment() }))
        {
            if (response is { IsSuccessStatusCode: true } && Read<LicensePolicy>(response) is { } policy)
            {
                _store.SaveCachedPolicy(policy);
            }
        }
        if (key is null)
        {
            return;
        }

        using var check = Post("validate", new { Key = key, Environment.MachineName });
        lock (_lock)
        {
            var state = _store.LoadLicenseState();
            if (check is null || (int)check.StatusCode >= 500)
            {
                state.GraceStartedUtc ??= DateTime.UtcNow;
            }
            else if (check.IsSuccessStatusCode && Read<LicenseGrant>(check)?.ExpiresAt is { } expiresAt)
            {
                state.ExpiresAtUtc = expiresAt.ToUniversalTime();
                state.GraceStartedUtc = null;
                state.GraceModeWarningShown = false;
            }
            else
            {
                state.ExpiresAtUtc = DateTime.UtcNow;
                state.GraceStartedUtc = null;
            }
            _store.SaveLicenseState(state);
        }
    }

    public void ReportAnomaly(AnomalyDetectedInfo info) =>
        Post("reports/anomaly", new { Environment.MachineName, Anomaly = info })?.Dispose();

    /// <summary>
    /// Sends each drive's usage with its estimated cost, at the given pricing or else the saved
    /// one, and the department this machine belongs to.
    /// </summary>
    public void ReportUsage(
        IReadOnlyDictionary<Guid, DriveUsageStats> usage,
        S3PricingSettings? pricing,
        IReadOnlyDictionary<Guid, bool> sameRegionEc2ByDrive)
    {
        var prices = pricing ?? _store.LoadPricing();
        var drives = usage.Select(pair => new
        {
            DriveId = pair.Key,
            Usage = pair.Value,
            EstimatedCostUsd = CostEstimator.EstimateUsd(pair.Value, prices, sameRegionEc2ByDrive.GetValueOrDefault(pair.Key))
        }).ToList();
        Post("reports/usage", new { Environment.MachineName, Department = _store.LoadDepartment(), Drives = drives })?.Dispose();
    }

    public void ReportActivity(IReadOnlyList<OperationEvent> batch) =>
        Post("reports/activity", new { Environment.MachineName, Events = batch })?.Dispose();

    /// <summary>
    /// Sends a drive's passphrase sealed with the server's own public key, so only that server
    /// can recover it. A server that offers no key takes no escrow.
    /// </summary>
    public async Task<(bool, string)> ReportEscrowAsync(Guid driveId, string displayName, string passphrase)
    {
        if (_serverUrl.Length == 0)
        {
            return (false, NoServer);
        }

        try
        {
            using var keyResponse = await _http.GetAsync($"{_serverUrl}/escrow/public-key");
            if (keyResponse.StatusCode == HttpStatusCode.NotFound)
            {
                return (false, NoServer);
            }
            if (!keyResponse.IsSuccessStatusCode)
            {
                return (false, $"HTTP {(int)keyResponse.StatusCode}");
            }

            using var rsa = RSA.Create();
            rsa.ImportFromPem(await keyResponse.Content.ReadAsStringAsync());
            var sealedPassphrase = rsa.Encrypt(Encoding.UTF8.GetBytes(passphrase), RSAEncryptionPadding.OaepSHA256);
            using var response = await _http.PostAsync($"{_serverUrl}/escrow", Json(new
            {
                DriveId = driveId,
                DisplayName = displayName,
                Environment.MachineName,
                EncryptedPassphrase = Convert.ToBase64String(sealedPassphrase)
            }));
            return response.IsSuccessStatusCode ? (true, string.Empty) : (false, $"HTTP {(int)response.StatusCode}");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException
                                       or ArgumentException or CryptographicException
                                       or UriFormatException or NotSupportedException)
        {
            return (false, ex.Message);
        }
    }

    private static int DaysUntil(DateTime end, DateTime now) => Math.Max(0, (int)Math.Ceiling((end - now).TotalDays));

    /// <summary>
    /// The server's answer, or null when there is no server, its URL cannot make a request, or it
    /// could not be reached.
    /// </summary>
    private HttpResponseMessage? Post(string path, object body)
    {
        if (_serverUrl.Length == 0)
        {
            return null;
        }

        try
        {
            return _http.Send(new HttpRequestMessage(HttpMethod.Post, $"{_serverUrl}/{path}") { Content = Json(body) });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException
                                       or UriFormatException or NotSupportedException)
        {
            Log.Warning(ex, "License server request {Path} failed", path);
            return null;
        }
    }

    private static StringContent Json(object body) =>
        new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    private static T? Read<T>(HttpResponseMessage response) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(response.Content.ReadAsStream());
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Dispose() => _http.Dispose();

    private sealed record LicenseGrant(DateTime? ExpiresAt);

    private sealed record SeatRelease(string? ReleasedMachineName);
}
