using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace S3Driver.SettingsApp;

/// <summary>
/// Single-instance guard for the WPF Settings application.
/// Uses a literal <c>Global\</c> Mutex, so the singleton is shared across all Windows sessions
/// (e.g. RDP, fast-user-switch).
/// If a previous instance is detected, <see cref="ActivateExistingInstance"/> brings its
/// main window to the foreground instead of spawning a duplicate.
/// </summary>
public static class SingleInstanceGuard
{
    /// <summary>
    /// Versioned mutex name. The Global\ prefix makes the mutex visible from any session
    /// (RDP / fast-user-switch), preserving "single instance per machine".
    /// </summary>
    private const string MutexName = @"Global\RenviNor.S3DriveBridge.SingleInstance.9F3E2C1A-6B7D-4E52-8C1F-2A9D5E7B3C4F";

    /// <summary>
    /// Held for the process lifetime so the named mutex stays alive; if it were collected, a second
    /// instance could acquire the name.
    /// </summary>
    private static Mutex? _mutex;

    /// <summary>
    /// The Title set in MainWindow.xaml, which tells the main window apart from the process's
    /// hidden helper windows.
    /// </summary>
    private const string MainWindowTitle = "S3Driver";

    /// <summary>
    /// Try to acquire the global single-instance mutex.
    /// Returns true if the mutex was created and now owned by this process (i.e. first instance),
    /// false if another process already owns it (i.e. show user-friendly message, activate existing window).
    /// </summary>
    public static bool TryAcquire()
    {
        // Requesting initial ownership means the first creator owns it at once. A later caller
        // only opens the existing mutex, gets createdNew false and does not own it.
        _mutex = new Mutex(initiallyOwned: true, name: MutexName, out bool createdNew);
        return createdNew;
    }

    /// <summary>
    /// Release and dispose the mutex. Safe to call multiple times.
    /// </summary>
    public static void Release()
    {
        // ReleaseMutex succeeds only on the thread that owns the mutex. Call this from the thread
        // that ran TryAcquire, and only when it returned true.
        _mutex?.ReleaseMutex();
        _mutex?.Dispose();
        // Clearing the field makes repeat calls no-ops.
        _mutex = null;
    }

    /// <summary>
    /// Find the main window of another running process with the same name
    /// and bring it to the foreground, restoring it first if it is minimised.
    /// </summary>
    public static void ActivateExistingInstance()
    {
        var currentProcess = Process.GetCurrentProcess();
        // Matching is by process name only, so any other process with the same executable name is
        // a candidate. The current process is excluded so it never activates itself.
        var others = Process.GetProcessesByName(currentProcess.ProcessName)
            .Where(p => p.Id != currentProcess.Id);

        foreach (var other in others)
        {
            var hwnd = FindMainWindowHandle(other.Id);
            if (hwnd != IntPtr.Zero)
            {
                // Restoring first matters because bringing a minimised window to the foreground
                // leaves it minimised.
                ShowWindow(hwnd, SW_RESTORE);
                SetForegroundWindow(hwnd);
                return;
            }
        }
    }

    private static IntPtr FindMainWindowHandle(int processId)
    {
        var found = IntPtr.Zero;
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out uint pid);
            if (pid != processId) return true;
            // Visible windows are accepted. A hidden window is accepted only when it is the
            // top-level main window, so the main window is still found while it is hidden to the
            // tray and the process's hidden helper windows are skipped.
            if (!IsWindowVisible(hwnd) && (GetWindow(hwnd, GW_OWNER) != IntPtr.Zero
                || WindowTitle(hwnd) != MainWindowTitle)) return true;
            found = hwnd;
            // Returning false stops EnumWindows, so the first qualifying window in enumeration
            // order wins.
            return false; // stop enumeration
        }, IntPtr.Zero);
        return found;
    }

    private static string WindowTitle(IntPtr hwnd)
    {
        var title = new StringBuilder(256);
        GetWindowText(hwnd, title, title.Capacity);
        return title.ToString();
    }

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
    private const uint GW_OWNER = 4;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
}
