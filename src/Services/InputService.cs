/*
 * Polls global key and mouse-button state on its own thread and posts KeyDown/KeyUp events to the
 * UI dispatcher, only for codes set through Watch; IsDown queries any code directly. A capture
 * request makes the same loop scan every code for the first fresh press, which completes the
 * returned task.
 */
using System.Windows;
using TelbeRen.Native;

namespace TelbeRen.Services;

/// <summary>
/// Global keys/buttons, polled every 4ms on a background thread running at
/// above-normal priority. Events are raised on the UI dispatcher.
/// </summary>
public sealed class InputService : IDisposable
{
    readonly System.Windows.Threading.Dispatcher _ui;
    readonly Thread _thread;
    /// <summary>
    /// Cleared by Dispose; the loop exits after finishing its current pass.
    /// </summary>
    volatile bool _running = true;

    // Everything the script and any trigger can ask about.
    volatile int[] _watched = Array.Empty<int>();
    /// <summary>
    /// Last reported state per key code, read and written only by the polling thread, so events
    /// fire only when a key's state changes.
    /// </summary>
    readonly bool[] _down = new bool[256];

    // key capture
    TaskCompletionSource<int?>? _capture;
    // Keys already held when capture starts are ignored until released once.
    bool[]? _captureBaseline;

    public event Action<int>? KeyDown;
    public event Action<int>? KeyUp;

    public InputService(System.Windows.Threading.Dispatcher ui)
    {
        _ui = ui;
        _thread = new Thread(Loop) { IsBackground = true, Name = "TelbeRen input", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    public void Watch(IEnumerable<int> keys)
    {
        var set = new HashSet<int>();
        // Codes outside 1–255 are dropped and duplicates collapse; the array is swapped in with
        // one reference write, so the loop keeps iterating whichever snapshot it already took.
        foreach (var k in keys) if (k > 0 && k < 256) set.Add(k);
        _watched = [.. set];
    }

    public bool IsDown(int vk) => vk > 0 && vk < 256 && (Win32.GetAsyncKeyState(vk) & 0x8000) != 0;

    // ------------------------------------------------------------------ capture

    public Task<int?> CaptureNextKeyAsync()
    {
        // Any pending capture is resolved with null before being replaced.
        _capture?.TrySetResult(null);
        var baseline = new bool[256];
        for (int k = 1; k < 256; k++) baseline[k] = IsDown(k);
        _captureBaseline = baseline;
        // Continuations run asynchronously, so awaiting code never runs on the polling thread.
        _capture = new TaskCompletionSource<int?>(TaskCreationOptions.RunContinuationsAsynchronously);
        return _capture.Task;
    }

    public void CancelCapture() => _capture?.TrySetResult(null);

    void Loop()
    {
        while (_running)
        {
            // capture mode
            var cap = _capture;
            if (cap is not null && !cap.Task.IsCompleted)
                PollCapture(cap);

            // Bit 0 (0x0001) = pressed since last call.
            foreach (var k in _watched)
            {
                var state = Win32.GetAsyncKeyState(k);
                bool now = (state & 0x8000) != 0;
                // A key that is up now and was not recorded as down, yet has the
                // pressed-since-last-call bit set, went down and up within one 4 ms gap; _down
                // stays false.
                if (!now && !_down[k] && (state & 0x0001) != 0)
                {
                    // Pressed and released between two polls: report a full tap.
                    int tap = k;
                    _ui.BeginInvoke(() => { KeyDown?.Invoke(tap); KeyUp?.Invoke(tap); });
                }
                else if (now != _down[k])
                {
                    _down[k] = now;
                    int key = k;
                    if (now) _ui.BeginInvoke(() => KeyDown?.Invoke(key));
                    else _ui.BeginInvoke(() => KeyUp?.Invoke(key));
                }
            }
            Thread.Sleep(4);
        }
    }

    void PollCapture(TaskCompletionSource<int?> cap)
    {
        var baseline = _captureBaseline!;
        for (int k = 1; k < 256; k++)
        {
            // Releasing a baseline key clears its flag, so pressing it again afterwards can be
            // captured.
            if (!IsDown(k)) { baseline[k] = false; continue; }
            // Code 1 (left mouse) is never captured, so clicking the UI doesn't bind it; the
            // ascending scan means the lowest new code wins.
            if (baseline[k] || k == 1) continue;
            if (k == 27) { cap.TrySetResult(null); return; }   // Escape cancels
            if (k == 8) { cap.TrySetResult(0); return; }       // Backspace clears
            // Generic Shift/Ctrl/Alt are skipped, so a held modifier is taken through its
            // side-specific code (160–165) later in the same scan.
            if (k is 16 or 17 or 18) continue; // just a modifier being tapped
            cap.TrySetResult(k);
            return;
        }
    }

    // ------------------------------------------------------------------ naming

    public static string KeyName(int vk)
    {
        switch (vk)
        {
            case 0: return "Не назначено";
            case 1: return "ЛКМ";
            case 2: return "ПКМ";
            case 4: return "СКМ";
            case 5: return "Мышь 4";
            case 6: return "Мышь 5";
            case 45: return "Insert";
            case 46: return "Delete";
            case 36: return "Home";
            case 35: return "End";
            case 33: return "Page Up";
            case 34: return "Page Down";
            case 37: return "←";
            case 38: return "↑";
            case 39: return "→";
            case 40: return "↓";
            case 160: return "Left Shift";
            case 161: return "Right Shift";
            case 162: return "Left Ctrl";
            case 163: return "Right Ctrl";
            case 164: return "Left Alt";
            case 165: return "Right Alt";
            case 20: return "Caps Lock";
            case 32: return "Пробел";
            case 9: return "Tab";
        }
        // 112 maps to F1 and 135 to F24; digit and letter codes equal their ASCII characters.
        if (vk is >= 112 and <= 135) return "F" + (vk - 111);
        if (vk is >= 48 and <= 57) return ((char)vk).ToString();
        if (vk is >= 65 and <= 90) return ((char)vk).ToString();
        if (vk is >= 96 and <= 105) return "Num " + (vk - 96);

        uint scan = Win32.MapVirtualKey((uint)vk, 0);
        var sb = new System.Text.StringBuilder(64);
        // The scan code from MapVirtualKey goes in bits 16–23 of the argument GetKeyNameText
        // expects.
        if (scan != 0 && Win32.GetKeyNameText((int)scan << 16, sb, sb.Capacity) > 0)
            return sb.ToString();
        return $"Клавиша {vk}";
    }

    public void Dispose()
    {
        _running = false;
        _capture?.TrySetResult(null);
    }
}
