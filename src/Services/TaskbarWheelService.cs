/*
 * Installs a system-wide low-level mouse hook only while taskbar mode or capture-all mode is on,
 * and removes it once both are off. Each wheel message over a primary or secondary taskbar, or any
 * wheel message under capture-all, is swallowed. Its delta is then posted to the dispatcher as a
 * Wheel event.
 */
using System.Runtime.InteropServices;
using System.Text;
using AudioRoller.Interop;
using System.Windows.Threading;

namespace AudioRoller.Services;

// Low-level mouse hook that turns wheel input over the taskbar (or anywhere,
// while capture-all is on) into Wheel events on the dispatcher.
internal sealed class TaskbarWheelService : IDisposable
{
    private const uint GA_ROOT = 2;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Held in a field so the delegate stays alive while the native hook refers to it.
    /// </summary>
    private readonly TaskbarNative.LowLevelMouseProc _callback;
    private nint _hook;
    private bool _taskbarEnabled;
    private bool _captureAll;

    public event Action<int>? Wheel;

    public TaskbarWheelService(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _callback = HookCallback;
    }

    public void SetEnabled(bool enabled)
    {
        _taskbarEnabled = enabled;
        UpdateHook();
    }

    public void SetCaptureAll(bool enabled)
    {
        _captureAll = enabled;
        UpdateHook();
    }

    private void UpdateHook()
    {
        if (_taskbarEnabled || _captureAll)
        {
            if (_hook == nint.Zero)
            {
                // WH_MOUSE_LL with thread id 0 hooks all mouse input on the desktop.
                _hook = TaskbarNative.SetWindowsHookEx(
                    TaskbarNative.WH_MOUSE_LL, _callback, nint.Zero, 0);
                if (_hook == nint.Zero)
                    DiagnosticLog.Write($"Taskbar wheel hook could not be installed; Win32={Marshal.GetLastWin32Error()}.");
            }
        }
        else if (_hook != nint.Zero)
        {
            TaskbarNative.UnhookWindowsHookEx(_hook);
            _hook = nint.Zero;
        }
    }

    private nint HookCallback(int code, nint wParam, nint lParam)
    {
        const int WM_MOUSEWHEEL = 0x020A;
        if (code >= 0 && wParam.ToInt32() == WM_MOUSEWHEEL)
        {
            var hook = Marshal.PtrToStructure<TaskbarNative.MSLLHOOKSTRUCT>(lParam);
            if (_captureAll || IsTaskbarPoint(hook.Point))
            {
                // The high word of mouseData is the signed wheel delta; for example, 0xFF88
                // becomes −120.
                var delta = unchecked((short)((hook.MouseData >> 16) & 0xFFFF));
                // Raising the event on the dispatcher lets the hook callback return at once
                // instead of waiting for handlers.
                _dispatcher.BeginInvoke(new Action(() => Wheel?.Invoke(delta)));
                // A nonzero return stops the wheel message from reaching later hooks and the
                // window under the cursor.
                return new nint(1);
            }
        }
        return TaskbarNative.CallNextHookEx(_hook, code, wParam, lParam);
    }

    private static bool IsTaskbarPoint(TaskbarNative.POINT point)
    {
        var hwnd = TaskbarNative.GetAncestor(
            TaskbarNative.WindowFromPoint(point), GA_ROOT);
        if (hwnd == nint.Zero)
        {
            return false;
        }
        var builder = new StringBuilder(64);
        TaskbarNative.GetClassName(hwnd, builder, builder.Capacity);
        var className = builder.ToString();
        // Shell_SecondaryTrayWnd covers taskbars on additional monitors.
        return className is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd";
    }

    public void Dispose()
    {
        // Clearing capture-all first lets SetEnabled(false) see both modes off and remove the
        // hook.
        _captureAll = false;
        SetEnabled(false);
    }
}
