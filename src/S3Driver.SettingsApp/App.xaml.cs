using System.IO;
using System.Windows;
using System.Windows.Threading;
using S3Driver.Common.Configuration;
using S3Driver.Common.Licensing;
using S3Driver.DriveEngine;
using S3Driver.SettingsApp.Localization;
using Serilog;
using Serilog.Events;

namespace S3Driver.SettingsApp;

/// <summary>Main application process - hosts the tray icon and settings window, mounts configured drives.</summary>
public partial class App : Application
{
    private DriveMountManager? _mountManager;
    private TrayIconManager? _trayIconManager;
    private EncryptionProgressController? _encryptionProgressController;
    private RemoteLicenseService? _licenseService;
    private MainWindow? _mainWindow;
    private DispatcherTimer? _licenseCheckTimer;
    private AppSettingsStore? _appSettingsStore;

    /// <summary>Interval at which the application re-checks the license policy and
    /// enforces expiration against the running process.</summary>
    private static readonly TimeSpan LicenseCheckInterval = TimeSpan.FromMinutes(3);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // A second launch only brings the running instance forward and exits, so two processes
        // never mount the same drives.
        if (!SingleInstanceGuard.TryAcquire())
        {
            SingleInstanceGuard.ActivateExistingInstance();
            Shutdown();
            return;
        }

        // Closing the settings window must not terminate the process - mounted drives keep
        // running. The process only ends explicitly via Application.Shutdown from Exit_Click.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // The UI language is applied before any window is built, so every Strings lookup below
        // resolves in that language.
        LanguageResolver.Apply(LanguageResolver.Resolve(new AppSettingsStore().LoadUiLanguage()));

        // The logger is configured before anything else can log. Files roll daily and are capped
        // at 1L << 30 bytes (1 GiB) each, and only RetainedFileCountLimit files are kept.
        var logging = new AppSettingsStore().LoadLogging();
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Is(logging.VerboseLogging ? LogEventLevel.Debug : LogEventLevel.Information)
            .WriteTo.File(
                Path.Combine(logging.LogFolder, "settings-app-.log"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1L << 30,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: logging.RetainedFileCountLimit)
            .CreateLogger();

        // XAML-bound UI code runs on the UI thread - log and surface crashes instead of letting
        // them vanish. Exceptions raised on transport/threadpool threads are logged only.
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error(args.Exception, "Unhandled exception on the UI thread");
            MessageBox.Show(
                "予期しないエラーが発生しました:\n" + args.Exception.Message,
                Strings.Get("MsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the process alive, so mounted drives survive a
            // UI fault.
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) => Log.Error(
            args.ExceptionObject as Exception, "Unhandled exception outside the UI thread");

        _mountManager = new DriveMountManager();
        _appSettingsStore = new AppSettingsStore();
        // This runs before the license service is constructed, so the service always starts with
        // the fixed URL in the Personal edition.
        if (EditionInfo.IsPersonal)
        {
            // Personal edition always uses the fixed license service.
            // Reset the license server URL (it may still carry a value persisted by an
            // earlier install) and drop any department remembered from it.
            _appSettingsStore.SaveLicenseServerUrl("https://license.example");
            _appSettingsStore.SaveDepartment(null);
        }
        _licenseService = new RemoteLicenseService(_appSettingsStore.LoadLicenseServerUrl(), _appSettingsStore);
        _mainWindow = new MainWindow(_mountManager, _licenseService);
        _trayIconManager = new TrayIconManager(_mainWindow, _mountManager, _licenseService);
        _encryptionProgressController = new EncryptionProgressController(_mountManager);
        // Anomaly reports go to the thread pool so a slow license server never blocks the mount
        // manager's event thread.
        _mountManager.AnomalyDetected += info => Task.Run(() => _licenseService.ReportAnomaly(info));

        // The policy is fetched before the warning and before startup mounts, so both act on
        // current license info rather than stale cached info.
        _licenseService.FetchPolicy();
        WarnIfLicenseExpiringSoon(_licenseService.GetInfo());
        StartLicenseEnforcement();
        // Startup mounts run after the first enforcement pass, so an expired license blocks them.
        _mainWindow.MountDrivesFlaggedForStartup();
        _mainWindow.Show();
    }

    private void WarnIfLicenseExpiringSoon(LicenseInfo info)
    {
        if (info.Status == LicenseStatus.Trial && info.RemainingDays <= 7)
        {
            _trayIconManager?.ShowBalloon(Strings.Get("TrayLicenseTitle"), Strings.Format("TrialEndingSoon", info.RemainingDays), System.Windows.Forms.ToolTipIcon.Warning);
        }
        else if (info.Status == LicenseStatus.Expired && !info.IsGraceLicense)
        {
            _trayIconManager?.ShowBalloon(Strings.Get("TrayLicenseTitle"), Strings.Get("TrialEnded"), System.Windows.Forms.ToolTipIcon.Error);
        }
        else if (_appSettingsStore is not null)
        {
            // Grace activation warning + licensed-user expiry warning (30 days).
            // Each is shown once and remembered in the persisted license state.
            var state = _appSettingsStore.LoadLicenseState();
            // The state is saved only when a warning was actually shown, which avoids a write on
            // every three-minute tick.
            var stateDirty = false;
            if (info.Status == LicenseStatus.Active && info.IsGraceLicense && !state.GraceModeWarningShown)
            {
                _trayIconManager?.ShowBalloon(Strings.Get("TrayLicenseTitle"), Strings.Get("GraceLicenseActivated"), System.Windows.Forms.ToolTipIcon.Warning);
                state.GraceModeWarningShown = true;
                stateDirty = true;
            }
            else if (info.Status == LicenseStatus.Active && !info.IsGraceLicense && info.RemainingDays <= 30)
            {
                var expiresAt = info.ExpiresAt;
                // The warning is keyed on the expiry date, so a renewal with a new date warns once
                // more, while repeated ticks for the same date stay silent.
                if (expiresAt.HasValue && state.ExpiryWarningShownForExpiresAt != expiresAt.Value)
                {
                    _trayIconManager?.ShowBalloon(Strings.Get("TrayLicenseTitle"), Strings.Format("LicenseExpiringSoon", info.RemainingDays), System.Windows.Forms.ToolTipIcon.Warning);
                    state.ExpiryWarningShownForExpiresAt = expiresAt.Value;
                    stateDirty = true;
                }
            }
            if (stateDirty)
            {
                _appSettingsStore.SaveLicenseState(state);
            }
        }
    }

    /// <summary>Periodically re-checks the license policy so that an active session is
    /// enforced rather than only at startup: if the license has lapsed, all mounted drives
    /// are unmounted and the expiration is reported to the user.</summary>
    private void StartLicenseEnforcement()
    {
        // The first check runs immediately, then every LicenseCheckInterval (3 minutes) on the UI
        // thread.
        EnforceLicense();
        _licenseCheckTimer = new DispatcherTimer
        {
            Interval = LicenseCheckInterval
        };
        _licenseCheckTimer.Tick += (_, _) => EnforceLicense();
        _licenseCheckTimer.Start();
    }

    private void EnforceLicense()
    {
        if (_licenseService is null || _mountManager is null)
        {
            return;
        }

        _licenseService.FetchPolicy();
        // Usage is flushed first so the report that follows includes counts still held in memory.
        _mountManager.FlushUsage();
        var sameRegion = new SettingsStore()
            .Load()
            .ToDictionary(d => d.Id, d => d.Connection.Transfer.SameRegionEc2Enabled);
        _licenseService.ReportUsage(_mountManager.UsageStore.LoadAll(), null, sameRegion);
        // At most 1000 activity entries are sent per tick. Any larger backlog drains over later
        // ticks.
        var activityBatch = _mountManager.OperationLog.DrainBatch(1000);
        if (activityBatch.Count > 0)
        {
            _licenseService.ReportActivity(activityBatch);
        }
        var info = _licenseService.GetInfo();
        WarnIfLicenseExpiringSoon(info);
        // With nothing mounted there is nothing to enforce, so an expired license does not raise a
        // dialog every 3 minutes.
        if (!LicenseGate.IsExpired(info) || _mountManager.MountedIds.Count == 0)
        {
            return;
        }

        _mountManager.UnmountAll();
        // UnmountAll bypasses the window, so its row states must be reconciled here.
        _mainWindow?.RefreshMountedStates();
        _trayIconManager?.ShowBalloon(Strings.Get("TrayLicenseTitle"), LicenseGate.ExpiredMessage, System.Windows.Forms.ToolTipIcon.Error);
        MessageBox.Show(LicenseGate.ExpiredMessage, Strings.Get("MsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The timer is stopped first so that no Tick can run against services that are being
        // disposed.
        _licenseCheckTimer?.Stop();
        _trayIconManager?.Dispose();
        _encryptionProgressController?.Dispose();
        _mountManager?.Dispose();
        _licenseService?.Dispose();
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
