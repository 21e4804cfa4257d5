using System.Net;
using System.Net.Sockets;
using S3Driver.Common.Activity;
using S3Driver.Common.Configuration;
using S3Driver.Common.Licensing;
using S3Driver.Common.Models;
using S3Driver.Common.Usage;

namespace S3Driver.Tests;

public class LicensingTests
{
    private static string StandInUrl => Environment.GetEnvironmentVariable("S3DRIVER_TEST_LICENSE_URL")
        ?? throw new InvalidOperationException("S3DRIVER_TEST_LICENSE_URL is not set; run the tests through .ci/run");

    /// <summary>
    /// Binding port 0 lets the system pick a free port, and the listener is stopped at once so
    /// nothing answers there when Activate connects.
    /// </summary>
    private static string ClosedPortUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    [Fact]
    public void BlankServerUrl_IsATrialFromTheFirstRun_ExpiredOnceItsLengthHasPassed()
    {
        using var dir = new TempDir();
        var store = new AppSettingsStore(dir.File("app-settings.json"));
        using var service = new RemoteLicenseService("", store);

        var info = service.GetInfo();
        Assert.Equal(LicenseStatus.Trial, info.Status);
        // A blank URL starts a 30-day trial on first use and stores its start time.
        Assert.Equal(30, info.RemainingDays);
        Assert.NotNull(store.LoadLicenseState().TrialStartedUtc);

        var state = store.LoadLicenseState();
        // Moving the start back 31 days puts it past the 30-day length, so the status turns
        // Expired, and with no server Activate reports Unreachable.
        state.TrialStartedUtc = DateTime.UtcNow.AddDays(-31);
        store.SaveLicenseState(state);
        Assert.Equal(LicenseStatus.Expired, service.GetInfo().Status);
        Assert.Equal(LicenseActivationResult.Unreachable, service.Activate("ANY-KEY"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("http://bad host:1")]
    [InlineData("ftp://127.0.0.1:1")]
    public async Task StoredKey_WithABlankOrUnusableUrl_RunsItsGrace_AndIsExpiredOnceItHasPassed(string serverUrl)
    {
        using var dir = new TempDir();
        var store = new AppSettingsStore(dir.File("app-settings.json"));
        // A stored key whose expiry is 300 days away still runs only on grace when the server URL
        // is blank, has a space in the host, or uses ftp.
        store.SaveLicenseState(new LicenseState { LicenseKey = "KEY", ExpiresAtUtc = DateTime.UtcNow.AddDays(300) });
        using var service = new RemoteLicenseService(serverUrl, store);

        service.FetchPolicy();
        var info = service.GetInfo();
        Assert.Equal(LicenseStatus.Active, info.Status);
        Assert.True(info.IsGraceLicense);
        Assert.Equal(3, info.RemainingDays);

        var state = store.LoadLicenseState();
        // Grace lasts 3 days. Starting it 73 hours back exceeds those 72 hours, so the licence
        // expires and the escrow report fails.
        state.GraceStartedUtc = DateTime.UtcNow.AddHours(-73);
        store.SaveLicenseState(state);
        Assert.Equal(LicenseStatus.Expired, service.GetInfo().Status);
        Assert.False((await service.ReportEscrowAsync(Guid.NewGuid(), "D", "pass")).Item1);
    }

    [Fact]
    public void Activate_IsRefusedByTheStandIn_AndUnreachableOnAClosedPort()
    {
        using var dir = new TempDir();
        var store = new AppSettingsStore(dir.File("app-settings.json"));
        using var standIn = new RemoteLicenseService(StandInUrl, store);
        using var closed = new RemoteLicenseService(ClosedPortUrl(), store);

        Assert.Equal(LicenseActivationResult.InvalidKey, standIn.Activate("ANY-KEY"));
        Assert.Equal(LicenseActivationResult.Unreachable, closed.Activate("ANY-KEY"));
        Assert.False(standIn.ReclaimSingleSeat("ANY-KEY").Success);
        Assert.Equal(LicenseStatus.Trial, standIn.GetInfo().Status);
        Assert.Null(store.LoadLicenseState().LicenseKey);
    }

    [Fact]
    public async Task Escrow_WithABlankUrl_AnswersNoLicenseServerConfigured()
    {
        using var dir = new TempDir();
        using var service = new RemoteLicenseService("", new AppSettingsStore(dir.File("app-settings.json")));
        // Escrow with no server gives a fixed reason text rather than throwing.
        Assert.Equal((false, "no license server configured"), await service.ReportEscrowAsync(Guid.NewGuid(), "D", "pass"));
    }

    [Fact]
    public void ReportsAndPolicyFetch_ToTheStandIn_DoNotThrowOrChangeThePolicy()
    {
        using var dir = new TempDir();
        var store = new AppSettingsStore(dir.File("app-settings.json"));
        using var service = new RemoteLicenseService(StandInUrl, store);
        var id = Guid.NewGuid();

        service.FetchPolicy();
        service.ReportAnomaly(new AnomalyDetectedInfo(id, "D", 101, DateTime.UtcNow));
        service.ReportUsage(new Dictionary<Guid, DriveUsageStats> { [id] = new() { GetRequests = 3 } }, null, new Dictionary<Guid, bool>());
        service.ReportActivity([new OperationEvent(id, OperationEventType.FileUploaded, "a.txt", DateTime.UtcNow)]);

        // Refused reports do not throw, and the cached policy keeps its empty bucket list.
        Assert.Empty(store.LoadCachedPolicy().AllowedBuckets);
    }

    [Fact]
    public void Policy_AllowsBuckets_AndApplyingItAdjustsACopyOrRefusesTheBucket()
    {
        var allowAll = new LicensePolicy();
        var restricted = new LicensePolicy { AllowedBuckets = ["team-a"], ForceReadOnly = true };
        // An empty AllowedBuckets list allows any bucket, while a non-empty one allows only the
        // buckets it names.
        Assert.True(LicensePolicyEnforcer.IsBucketAllowed("anything", allowAll));
        Assert.True(LicensePolicyEnforcer.IsBucketAllowed("team-a", restricted));
        Assert.False(LicensePolicyEnforcer.IsBucketAllowed("team-b", restricted));

        var saved = new DriveMountSettings { DisplayName = "A", Connection = new S3ConnectionSettings { BucketName = "team-a" } };
        // ApplyPolicy returns a changed copy with ReadOnly forced on, leaving the saved settings
        // and their connection object untouched.
        var effective = LicensePolicyEnforcer.ApplyPolicy(saved, restricted);
        Assert.True(effective.ReadOnly);
        Assert.False(saved.ReadOnly);
        Assert.NotSame(saved.Connection, effective.Connection);

        saved.Connection.BucketName = "team-b";
        // A bucket outside the list makes ApplyPolicy throw UnauthorizedAccessException.
        Assert.Throws<UnauthorizedAccessException>(() => LicensePolicyEnforcer.ApplyPolicy(saved, restricted));
    }
}
