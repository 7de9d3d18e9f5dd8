using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using TelbeRen.Native;
using Microsoft.Win32;

namespace TelbeRen.Services;

/// <summary>
/// Watches for the game process and tracks its main window: where its client
/// area is on screen and whether it (or our overlay) has the foreground.
/// Finds the install through the registry (Steam) — never hardcoded paths.
/// </summary>
public sealed class GameService : IDisposable
{
    public const string ProcessName = "ROB RUN";
    public const string ExeName = "ROB RUN.exe";
    public const string SteamAppId = "4262460";
    public const string UnityRegistryKey = @"Software\Kefir\ROB RUN";

    readonly System.Windows.Threading.DispatcherTimer _timer;
    /// <summary>
    /// Held in a field so the delegate lives as long as the native hook that calls it.
    /// </summary>
    readonly Win32.WinEventDelegate? _fgProc;
    readonly IntPtr _fgHook;

    // Returns true for windows this app owns (the overlay). Has to be injected
    // because knowing "is this one of my windows" lives in App, not GameService.
    public Func<nint, bool>? IsOwnOverlayWindow;

    public bool IsRunning => Pid != 0;
    public int Pid { get; private set; }
    public IntPtr Window { get; private set; }
    public bool IsForeground { get; private set; }

    public event Action? Started;
    public event Action? Exited;
    public event Action? ForegroundChanged;
    public event Action? WindowMoved;

    public GameService()
    {
        // WINEVENT_OUTOFCONTEXT: the callback runs on our thread, no injection.
        _fgProc = (_, _, _, _, _, _, _) => UpdateForeground();
        _fgHook = Win32.SetWinEventHook(Win32.EVENT_SYSTEM_FOREGROUND, Win32.EVENT_SYSTEM_FOREGROUND,
            IntPtr.Zero, _fgProc, 0, 0, Win32.WINEVENT_OUTOFCONTEXT);

        // Background priority makes polls yield to rendering and input on the UI thread.
        _timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(700) };
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
        // The first poll runs now, so a game that is already running is seen without waiting 700
        // ms.
        Poll();
    }

    void Poll()
    {
        Process? proc = null;
        // With several matching processes only the first is tracked. Any failure counts as not
        // running.
        try { proc = Process.GetProcessesByName(ProcessName).FirstOrDefault(); } catch { }

        if (proc is null)
        {
            if (Pid != 0)
            {
                Pid = 0; Window = IntPtr.Zero;
                UpdateForeground();
                Exited?.Invoke();
            }
            return;
        }

        if (Pid != proc.Id)
        {
            // A new pid means a relaunch, and the old window handle belonged to the previous
            // process.
            Pid = proc.Id; Window = IntPtr.Zero;
            Started?.Invoke(); // fires again on each relaunch, not just the first one
        }

        // Revalidated on every poll, since the game can recreate its window.
        if (Window == IntPtr.Zero || !Win32.IsWindow(Window))
            Window = FindMainWindow(Pid);

        // _lastClient starts empty, so the first readable rect always fires WindowMoved, and a
        // minimised window fires nothing. It is not reset on exit, so a relaunch at the same rect
        // does not fire.
        if (Window != IntPtr.Zero && TryGetClientScreenRect(out var rc)
            && (rc.Left != _lastClient.Left || rc.Top != _lastClient.Top || rc.Width != _lastClient.Width || rc.Height != _lastClient.Height))
        {
            _lastClient = rc;
            WindowMoved?.Invoke();
        }

        UpdateForeground();
    }

    void UpdateForeground()
    {
        bool fg = false;
        // Checking Pid first means a foreground window that reports pid 0 never matches.
        if (Pid != 0)
        {
            var active = Win32.GetForegroundWindow();
            Win32.GetWindowThreadProcessId(active, out uint pid);
            // The overlay is ours, so the game counts as in the foreground then
            // even with the overlay on top of it.
            fg = pid == (uint)Pid || (IsOwnOverlayWindow?.Invoke(active) ?? false);
        }
        // Raised only on change. Both the hook and the poll call this.
        if (fg != IsForeground) { IsForeground = fg; ForegroundChanged?.Invoke(); }
    }

    Win32.RECT _lastClient;

    static IntPtr FindMainWindow(int pid)
    {
        var best = IntPtr.Zero;
        long bestArea = 0;
        Win32.EnumWindows((h, _) =>
        {
            Win32.GetWindowThreadProcessId(h, out uint p);
            if (p == pid && Win32.IsWindowVisible(h) && Win32.GetWindowRect(h, out var r))
            {
                // The largest visible window wins over smaller ones of the same process. Area is a
                // long so large sizes can't overflow int.
                long a = (long)r.Width * r.Height;
                if (a > bestArea) { bestArea = a; best = h; }
            }
            return true;
        }, IntPtr.Zero);
        // Zero when nothing is visible yet. The next poll tries again.
        return best;
    }

    /// <summary>Client area in screen coordinates.</summary>
    public bool TryGetClientScreenRect(out Win32.RECT rect)
    {
        rect = default;
        if (Window == IntPtr.Zero || Win32.IsIconic(Window)) return false;
        if (!Win32.GetClientRect(Window, out var client)) return false;
        var origin = new Win32.POINT { X = 0, Y = 0 };
        if (!Win32.ClientToScreen(Window, ref origin)) return false;
        // A client rect always starts at 0,0, so Right and Bottom are its width and height.
        rect = new Win32.RECT { Left = origin.X, Top = origin.Y, Right = origin.X + client.Right, Bottom = origin.Y + client.Bottom };
        return rect.Width > 0 && rect.Height > 0;
    }

    /// <summary>Returns null when nothing is installed — never a guessed path.</summary>
    public static string? DetectGamePath()
    {
        try
        {
            var steam = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
            if (string.IsNullOrEmpty(steam)) return null;

            // The Steam root goes first. It may appear again from the vdf, which only repeats a
            // check.
            var libs = new List<string> { steam };
            var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
            {
                // The vdf escapes backslashes, so doubled ones are collapsed.
                foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                    libs.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
            }

            foreach (var lib in libs)
            {
                var dir = Path.Combine(lib, "steamapps", "common", "Rob Run");
                if (File.Exists(Path.Combine(dir, ExeName))) return dir;
            }
        }
        catch { }
        // Any registry or file error also ends here, as null.
        return null;
    }

    public static void Launch()
    {
        // steam:// hands off to the client instead of racing it for a second
        // instance.
        Process.Start(new ProcessStartInfo($"steam://rungameid/{SteamAppId}") { UseShellExecute = true });
    }

    public void Dispose()
    {
        _timer.Stop();
        if (_fgHook != IntPtr.Zero) Win32.UnhookWinEvent(_fgHook);
    }
}
