/*
 * Keeps a small always-on-top WPF window on or beside the Windows taskbar, or at a chosen screen
 * edge, and turns its wheel and hotkey messages into events. Once the window has a handle, it
 * becomes a non-activating tool window, its messages pass through WndProc, and WinEvent hooks
 * watch foreground, reorder and location changes. Those hooks, display and setting changes, and a
 * restarted shell all lead to Reposition. Each trigger either queues one coalesced dispatcher call
 * or starts a series of delayed passes. For left-side taskbar placements, the Start button
 * position is read through UI Automation and cached for two seconds. Dispose removes the hooks,
 * hotkeys and ownership.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using AudioRoller.Interop;
using AudioRoller.Models;
using Microsoft.Win32;
namespace AudioRoller.Services;

public sealed class TaskbarPositionService : IDisposable
{
    /// <summary>
    /// GetAncestor flag for the root window, so the child window found under a point maps to its
    /// top-level window.
    /// </summary>
    private const uint GA_ROOT = 2;
    private readonly Window _window;
    private HwndSource? _source;
    private nint _hwnd;
    /// <summary>
    /// Owner last set through GWLP_HWNDPARENT (the taskbar, or zero). Reposition compares against
    /// it so ownership is rewritten only when it has to change.
    /// </summary>
    private nint _taskbarOwner;
    /// <summary>
    /// Stays zero until registration succeeds; WndProc tests for zero so an unregistered id never
    /// matches a message.
    /// </summary>
    private uint _taskbarCreatedMessage;
    private bool _disposed;
    private nint _locationHook;
    private nint _foregroundHook;
    private nint _reorderHook;
    /// <summary>
    /// Both WinEvent delegates live in fields so they stay reachable for as long as the native
    /// hooks can call them.
    /// </summary>
    private readonly TaskbarNative.WinEventProc _zOrderChanged;
    /// <summary>
    /// Each *Queued flag allows at most one pending dispatcher callback of its kind; the callback
    /// clears the flag when it runs.
    /// </summary>
    private bool _occlusionCheckQueued;
    private readonly TaskbarNative.WinEventProc _locationChanged;
    private bool _repositionQueued;
    private bool _previousHotkeyRegistered;
    private bool _nextHotkeyRegistered;
    private bool _foregroundCheckQueued;
    /// <summary>
    /// Each StabilizeReposition call takes a new value, and timers from older calls compare against
    /// it and do nothing.
    /// </summary>
    private int _stabilizationGeneration;

    // The icon-free region left of Start is read through UI Automation, so the
    // answer is cached and re-read only after shell events.
    private const int GapPixels = 14;
    /// <summary>
    /// Created on first use by QueueLeftSlotRefresh and reused afterwards.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _leftSlotTimer;
    /// <summary>
    /// Time of the last UI Automation read. Setting it to DateTime.MinValue forces the next
    /// TryGetLeftSlot call to read again.
    /// </summary>
    private DateTime _leftSlotReadUtc;
    private int _cachedStartLeft;
    /// <summary>
    /// Right edge of the Widgets button when it lies left of Start; otherwise int.MinValue, meaning
    /// nothing limits the slot on the left.
    /// </summary>
    private int _cachedLeftLimit;
    private bool _cachedLeftSlotFound;

    /// <summary>
    /// Signed wheel delta taken from the high word of a WM_MOUSEWHEEL wParam received by this
    /// window.
    /// </summary>
    public event Action<int>? MouseWheel;
    /// <summary>
    /// Carries the hotkey id: 1 for the previous-output binding, 2 for the next-output binding.
    /// </summary>
    public event Action<int>? HotkeyPressed;
    public event Action? ForegroundChanged;

    /// <summary>
    /// Matched as a string in Reposition. Values the switch doesn't list keep the edge-based
    /// position computed before it.
    /// </summary>
    public string Placement { get; set; } = "TaskbarAuto";

    public TaskbarPositionService(Window window)
    {
        _window = window;
        // Shared by the foreground and reorder hooks. Out-of-context hooks deliver on the thread
        // that installed them, which is the UI thread here.
        _zOrderChanged = (_, _, _, _, _, _, _) =>
        {
            QueueForegroundChanged();
            QueueLeftSlotRefresh();

            // Explorer can bring itself above the roller after shell events; a one-shot
            // check after the event settles restores the roller when it was covered.
            if (_disposed || !IsInTaskbar(Placement) || _occlusionCheckQueued)
            {
                return;
            }
            _occlusionCheckQueued = true;
            // ContextIdle runs the check after pending input and rendering work, so Explorer's own
            // reordering has finished first.
            _window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
            {
                _occlusionCheckQueued = false;
                if (_disposed || !IsInTaskbar(Placement) || !_window.IsVisible)
                {
                    return;
                }
                // Hit-tests the roller's centre: if the root window there is the taskbar, Explorer
                // is drawn above the roller at that point.
                TaskbarNative.GetWindowRect(_hwnd, out var rect);
                var pointOnWindow = new TaskbarNative.POINT
                {
                    X = (rect.Left + rect.Right) / 2,
                    Y = (rect.Top + rect.Bottom) / 2,
                };
                var owner = TaskbarNative.GetAncestor(TaskbarNative.WindowFromPoint(pointOnWindow), GA_ROOT);
                if (owner == TaskbarNative.FindWindow("Shell_TrayWnd", null))
                {
                    DiagnosticLog.Write("Explorer covered taskbar roller; restoring after shell event.");
                    Reposition();
                }
            }));
        };
        // The location hook sees moves of every window system-wide. Object id 0 and child id 0
        // limit it to whole-window moves rather than parts inside a window.
        _locationChanged = (_, _, hwnd, objectId, childId, _, _) =>
        {
            if (objectId == 0 && childId == 0)
            {
                var taskbarWindow = TaskbarNative.FindWindow("Shell_TrayWnd", null);
                var notifyWindow = taskbarWindow == nint.Zero ? nint.Zero :
                    TaskbarNative.FindWindowEx(taskbarWindow, nint.Zero, "TrayNotifyWnd", null);
                if (hwnd == taskbarWindow || hwnd == notifyWindow)
                {
                    DiagnosticLog.Write("Taskbar notification area reflowed; repositioning roller.");
                    QueueReposition();
                    // A fast coalesced pass handles the common case, and the delayed passes catch
                    // the taskbar's later resizes.
                    StabilizeReposition();
                }
            }

            // A move of the foreground window is reported as a foreground change too.
            if (objectId == 0 && childId == 0 && hwnd == TaskbarNative.GetForegroundWindow())
            {
                QueueForegroundChanged();
            }
        };
        // The native handle doesn't exist until SourceInitialized, so all setup that needs it
        // waits for that event.
        _window.SourceInitialized += OnSourceInitialized;
        // A static event, so Dispose must detach it or the service stays referenced.
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        _hwnd = new WindowInteropHelper(_window).Handle;
        _source = HwndSource.FromHwnd(_hwnd);
        _source?.AddHook(WndProc);

        var exStyle = TaskbarNative.GetWindowLongPtr(_hwnd, TaskbarNative.GWL_EXSTYLE).ToInt64();
        // WS_EX_TOOLWINDOW keeps the window out of the taskbar button list and Alt+Tab, and
        // WS_EX_NOACTIVATE keeps clicks on it from taking focus.
        exStyle |= TaskbarNative.WS_EX_TOOLWINDOW | TaskbarNative.WS_EX_NOACTIVATE;
        TaskbarNative.SetWindowLongPtr(_hwnd, TaskbarNative.GWL_EXSTYLE, new nint(exStyle));

        // Explorer broadcasts this message after it restarts, and WndProc repositions when it
        // arrives.
        _taskbarCreatedMessage = TaskbarNative.RegisterWindowMessage("TaskbarCreated");
        // Process and thread ids of 0 hook events from every process and thread.
        _foregroundHook = TaskbarNative.SetWinEventHook(
            TaskbarNative.EVENT_SYSTEM_FOREGROUND, TaskbarNative.EVENT_SYSTEM_FOREGROUND,
            nint.Zero, _zOrderChanged, 0, 0, TaskbarNative.WINEVENT_OUTOFCONTEXT);
        // Z-order changes without a foreground change are caught through reorder events.
        _reorderHook = TaskbarNative.SetWinEventHook(
            TaskbarNative.EVENT_OBJECT_REORDER, TaskbarNative.EVENT_OBJECT_REORDER,
            nint.Zero, _zOrderChanged, 0, 0, TaskbarNative.WINEVENT_OUTOFCONTEXT);
        _locationHook = TaskbarNative.SetWinEventHook(
            TaskbarNative.EVENT_OBJECT_LOCATIONCHANGE, TaskbarNative.EVENT_OBJECT_LOCATIONCHANGE,
            nint.Zero, _locationChanged, 0, 0, TaskbarNative.WINEVENT_OUTOFCONTEXT);
        Reposition();
        StabilizeReposition();
    }

    public void Reposition()
    {
        // Does nothing before the handle exists, after Dispose, or while hidden, so callers can
        // invoke it freely.
        if (_disposed || _hwnd == nint.Zero || !_window.IsVisible)
            return;

        var taskbar = TaskbarNative.FindWindow("Shell_TrayWnd", null);
        if (taskbar == nint.Zero || !TaskbarNative.GetWindowRect(taskbar, out var taskbarRect))
            return;
        // An owned window always stays above its owner, so owning the roller by the taskbar keeps
        // it above the taskbar in taskbar placements.
        var desiredOwner = IsInTaskbar(Placement) ? taskbar : nint.Zero;
        if (_taskbarOwner != desiredOwner)
        {
            TaskbarNative.SetWindowLongPtr(_hwnd, TaskbarNative.GWLP_HWNDPARENT, desiredOwner);
            _taskbarOwner = desiredOwner;
            DiagnosticLog.Write($"Taskbar owner changed to {desiredOwner}.");
        }

        var trayNotify = TaskbarNative.FindWindowEx(taskbar, nint.Zero, "TrayNotifyWnd", null);
        var trayRect = default(TaskbarNative.RECT);
        var hasTrayRect = trayNotify != nint.Zero &&
            TaskbarNative.GetWindowRect(trayNotify, out trayRect);
        // M11 and M22 are device pixels per DIP. At 150% scaling, the default width of 214 DIP
        // becomes 321 px and the height of 46 DIP becomes 69 px.
        var source = PresentationSource.FromVisual(_window);
        var scaleX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        var scaleY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;
        // Width and Height are NaN when the window has no explicit size, so fixed defaults are
        // used instead.
        var desiredWidth = double.IsNaN(_window.Width) ? 214 : _window.Width;
        var desiredHeight = double.IsNaN(_window.Height) ? 46 : _window.Height;
        // Sizes never fall below 80 × 34 device pixels.
        var width = Math.Max(80, (int)Math.Round(desiredWidth * scaleX));
        var height = Math.Max(34, (int)Math.Round(desiredHeight * scaleY));
        var monitorInfo = new TaskbarNative.MONITORINFO
        {
            Size = Marshal.SizeOf<TaskbarNative.MONITORINFO>()
        };
        // Uses the taskbar's monitor, except FullscreenRight, which follows the monitor under the
        // cursor.
        var monitor = TaskbarNative.MonitorFromWindow(taskbar, TaskbarNative.MONITOR_DEFAULTTONEAREST);
        if (Placement == "FullscreenRight" &&
            TaskbarNative.GetCursorPos(out var cursor))
        {
            monitor = TaskbarNative.MonitorFromPoint(cursor, TaskbarNative.MONITOR_DEFAULTTONEAREST);
        }

        if (!TaskbarNative.GetMonitorInfo(monitor, ref monitorInfo))
            return;
        // The 14 DIP gap scales with DPI, for example to 21 px at 150%.
        var gapPx = (int)Math.Round(GapPixels * scaleX);
        var screen = monitorInfo.Work;
        int x;
        int y;
        // Horizontal taskbar: right-align to the tray, then go above the taskbar if it sits in the
        // lower half of the monitor. For example, a taskbar top of 1032 on a 1080-px monitor is
        // past 540, so y = min(1032, work bottom) − height − gap.
        if (taskbarRect.Width >= taskbarRect.Height)
        {
            x = Math.Clamp((hasTrayRect ? trayRect.Right : screen.Right) - width,
                screen.Left + gapPx, Math.Max(screen.Left + gapPx, screen.Right - width - gapPx));
            y = taskbarRect.Top > monitorInfo.Monitor.Top + monitorInfo.Monitor.Height / 2
                ? Math.Min(taskbarRect.Top, screen.Bottom) - height - gapPx
                : Math.Max(taskbarRect.Bottom, screen.Top) + gapPx;
        }
        else
        {
            // Vertical taskbar: go to whichever side of it faces the monitor's centre, near the
            // bottom of the work area.
            x = taskbarRect.Left > monitorInfo.Monitor.Left + monitorInfo.Monitor.Width / 2
                ? Math.Min(taskbarRect.Left, screen.Right) - width - gapPx
                : Math.Max(taskbarRect.Right, screen.Left) + gapPx;
            y = screen.Bottom - height - gapPx;
        }
        // Math.Max keeps each clamp's upper bound at or above its lower bound when the window is
        // larger than the work area, because Math.Clamp throws if min exceeds max.
        x = Math.Clamp(x, screen.Left, Math.Max(screen.Left, screen.Right - width));
        y = Math.Clamp(y, screen.Top, Math.Max(screen.Top, screen.Bottom - height));
        // Taskbar placements sit beside the tray; TaskbarLeft, and TaskbarAuto with centered
        // icons, move into the free gap left of Start on a horizontal taskbar when it fits.
        switch (Placement)
        {
            case "Taskbar":
            case "TaskbarLeft":
            case "TaskbarAuto":
                // Taskbar placements go just left of the tray. Without a tray window, 330 px from
                // the taskbar's right edge is used instead. Example: tray left 1500, width 321,
                // gap 21 gives x = 1158. y centres the roller in the taskbar, with an offset of at
                // least 0.
                x = Math.Max(taskbarRect.Left + gapPx, (hasTrayRect ? trayRect.Left : taskbarRect.Right - 330) - width - gapPx);
                y = taskbarRect.Top + Math.Max(0, (taskbarRect.Height - height) / 2);
                if (taskbarRect.Width >= taskbarRect.Height &&
                    (Placement == "TaskbarLeft" ||
                     (Placement == "TaskbarAuto" && TaskbarIconsCentered())) &&
                    TryGetLeftSlot(taskbar, out var startLeft, out var leftLimit))
                {
                    // Example: taskbar left 0, no Widgets limit (int.MinValue), gap 21 gives leftX
                    // = 21. With Start at 800, clear = 779, and 21 + 321 + 21 = 363 ≤ 779, so the
                    // roller moves left.
                    var leftX = Math.Max(taskbarRect.Left, leftLimit) + gapPx;
                    var clear = startLeft - gapPx;
                    if (leftX + width + gapPx <= clear)
                    {
                        x = leftX;
                    }
                }
                break;
            // The fixed placements below overwrite the clamped values and are not clamped again.
            case "TopLeft":
                x = screen.Left + gapPx;
                y = screen.Top + gapPx;
                break;
            case "TopCenter":
                x = screen.Left + (screen.Width - width) / 2;
                y = screen.Top + gapPx;
                break;
            case "TopRight":
                x = screen.Right - width - gapPx;
                y = screen.Top + gapPx;
                break;
            case "RightCenter":
                x = screen.Right - width - gapPx;
                y = screen.Top + (screen.Height - height) / 2;
                break;
            // Uses the full monitor bounds rather than the work area, so the taskbar does not
            // shift this position.
            case "FullscreenRight":
                x = monitorInfo.Monitor.Right - width - gapPx;
                y = monitorInfo.Monitor.Top + (monitorInfo.Monitor.Height - height) / 2;
                break;
            case "LeftCenter":
                x = screen.Left + gapPx;
                y = screen.Top + (screen.Height - height) / 2;
                break;
            case "BottomLeft":
                x = screen.Left + gapPx;
                y = screen.Bottom - height - gapPx;
                break;
            case "BottomCenter":
                x = screen.Left + (screen.Width - width) / 2;
                y = screen.Bottom - height - gapPx;
                break;
            case "BottomRight":
                x = screen.Right - width - gapPx;
                y = screen.Bottom - height - gapPx;
                break;
        }
        // Reasserts topmost on every pass. SWP_NOOWNERZORDER leaves the owning taskbar's
        // z-position alone, and SWP_NOACTIVATE avoids taking focus.
        TaskbarNative.SetWindowPos(_hwnd, TaskbarNative.HWND_TOPMOST, x, y, width, height,
            TaskbarNative.SWP_NOACTIVATE | TaskbarNative.SWP_NOOWNERZORDER);
    }

    // After shell events, waits for the taskbar to settle, then drops the cached
    // left-slot reading and repositions once.
    private void QueueLeftSlotRefresh()
    {
        // && binds tighter than ||, so this returns after Dispose or for any placement other than
        // TaskbarLeft and TaskbarAuto.
        if (_disposed || Placement != "TaskbarLeft" && Placement != "TaskbarAuto") return;
        if (_leftSlotTimer == null)
        {
            _leftSlotTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background, _window.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(700),
            };
            // Resetting the read time makes the next Reposition query UI Automation again instead
            // of using the cache.
            _leftSlotTimer.Tick += (_, _) => { _leftSlotTimer.Stop(); _leftSlotReadUtc = DateTime.MinValue; Reposition(); };
        }
        // Stopping and starting restarts the 700 ms countdown, so a burst of events produces one
        // tick 700 ms after the last event.
        _leftSlotTimer.Stop();
        _leftSlotTimer.Start();
    }

    public static bool IsInTaskbar(string placement) => placement is "Taskbar" or "TaskbarLeft" or "TaskbarAuto";

    private static bool TaskbarIconsCentered()
    {
        try
        {
            using var advanced = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced");
            // TaskbarAl is 0 for left-aligned icons; any other or absent value counts as centered.
            return !(advanced?.GetValue("TaskbarAl") is int al && al == 0);
        }
        catch { return true; }
    }

    /// <summary>
    /// Returns the cached Start-button left edge and left limit, re-reading them at most every two
    /// seconds. The read time is stored before the read, so a failed lookup is also kept for two
    /// seconds and returns false.
    /// </summary>
    private bool TryGetLeftSlot(nint taskbar, out int startLeft, out int leftLimit)
    {
        if (DateTime.UtcNow - _leftSlotReadUtc > TimeSpan.FromSeconds(2))
        {
            _leftSlotReadUtc = DateTime.UtcNow;
            _cachedLeftSlotFound = false;
            try
            {
                var root = System.Windows.Automation.AutomationElement.FromHandle(taskbar);
                var start = FindById(root, "StartButton");
                if (start != null)
                {
                    var widgets = FindById(root, "WidgetsButton");
                    var startRect = start.Current.BoundingRectangle;
                    var widgetsRect = widgets?.Current.BoundingRectangle ?? System.Windows.Rect.Empty;
                    _cachedStartLeft = (int)startRect.Left;
                    // Widgets counts as a limit only when its right edge is at or before Start's
                    // left edge.
                    _cachedLeftLimit = widgetsRect.IsEmpty || widgetsRect.Right > startRect.Left
                        ? int.MinValue : (int)widgetsRect.Right;
                    _cachedLeftSlotFound = !startRect.IsEmpty;
                }
                if (!_cachedLeftSlotFound)
                {
                    DiagnosticLog.Write("Taskbar left side: Start button not found; using the tray side.");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write($"Taskbar left side lookup failed: {ex.GetType().Name}; using the tray side.");
            }
        }
        startLeft = _cachedStartLeft;
        leftLimit = _cachedLeftLimit;
        return _cachedLeftSlotFound;
    }

    /// <summary>
    /// Returns the first descendant of root, at any depth, whose AutomationId equals id, or null
    /// when none matches.
    /// </summary>
    private static System.Windows.Automation.AutomationElement? FindById(
        System.Windows.Automation.AutomationElement root, string id) =>
        root.FindFirst(System.Windows.Automation.TreeScope.Descendants,
            new System.Windows.Automation.PropertyCondition(
                System.Windows.Automation.AutomationElement.AutomationIdProperty, id));

    // Coalesces bursts of Explorer events
    // into one deferred Reposition per dispatcher cycle.
    private void QueueReposition()
    {
        if (_disposed || _repositionQueued)
        {
            return;
        }
        _repositionQueued = true;
        _window.Dispatcher.BeginInvoke(new Action(() =>
        {
            // The flag is cleared before Reposition runs, so events raised during it can queue
            // another pass.
            _repositionQueued = false;
            Reposition();
        }));
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        const int WM_HOTKEY = 0x0312;
        const int WM_MOUSEWHEEL = 0x020A;
        if (msg == WM_HOTKEY)
        {
            // wParam is the id passed to RegisterHotKey in ConfigureHotkeys.
            HotkeyPressed?.Invoke(wParam.ToInt32());
            handled = true;
            return nint.Zero;
        }
        if (msg == WM_MOUSEWHEEL)
        {
            // The high word holds the signed delta. Casting through short keeps the sign, so
            // 0xFF88 becomes −120.
            MouseWheel?.Invoke((short)((wParam.ToInt64() >> 16) & 0xFFFF));
            handled = true;
            return nint.Zero;
        }
        if (_taskbarCreatedMessage != 0 && msg == _taskbarCreatedMessage)
        {
            QueueReposition();
        }
        const int WM_SETTINGCHANGE = 0x001A;
        const int WM_DPICHANGED = 0x02E0;
        // DPI and system-setting changes can alter scale or taskbar layout, so both queue a
        // reposition. Other messages return with handled left false.
        if (msg is WM_DPICHANGED or WM_SETTINGCHANGE)
        {
            QueueReposition();
        }
        return nint.Zero;
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e) => QueueReposition();

    /// <summary>
    /// Needs the window handle, so calls made before SourceInitialized do nothing. Both ids are
    /// unregistered first, so each call replaces the previous bindings.
    /// </summary>
    public void ConfigureHotkeys(bool enabled, string previousBinding, string nextBinding)
    {
        if (_hwnd == nint.Zero)
            return;
        TaskbarNative.UnregisterHotKey(_hwnd, 1);
        TaskbarNative.UnregisterHotKey(_hwnd, 2);
        _previousHotkeyRegistered = false;
        _nextHotkeyRegistered = false;
        HotkeyStatus.Set(Array.Empty<string>());
        if (!enabled)
            return;
        // If either binding fails to parse, neither hotkey is registered.
        if (!HotkeyBinding.TryParse(previousBinding, out var previous, out var previousKey) ||
            !HotkeyBinding.TryParse(nextBinding, out var next, out var nextKey))
        {
            DiagnosticLog.Write("Global hotkeys were not registered because a binding is invalid.");
            return;
        }
        // MOD_NOREPEAT stops a held key combination from raising repeated WM_HOTKEY messages.
        _previousHotkeyRegistered =
            TaskbarNative.RegisterHotKey(_hwnd, 1, previous | TaskbarNative.MOD_NOREPEAT, previousKey);
        _nextHotkeyRegistered =
            TaskbarNative.RegisterHotKey(_hwnd, 2, next | TaskbarNative.MOD_NOREPEAT, nextKey);
        if (!_previousHotkeyRegistered)
            DiagnosticLog.Write($"Previous-output hotkey could not be registered: {previousBinding}. Another app may own it.");
        if (!_nextHotkeyRegistered)
            DiagnosticLog.Write($"Next-output hotkey could not be registered: {nextBinding}. Another app may own it.");
        var failed = new List<string>();
        if (!_previousHotkeyRegistered) failed.Add($"Previous output ({previousBinding})");
        if (!_nextHotkeyRegistered) failed.Add($"Next output ({nextBinding})");
        // Records the bindings that failed, or an empty list when both registered.
        HotkeyStatus.Set(failed);
    }

    // Explorer's final taskbar size can lag behind the first event, so a few delayed
    // passes bring the roller to rest after the move. A newer stabilization supersedes
    // a pending one via the generation counter.
    public void StabilizeReposition()
    {
        // Each interval counts from this call, so the six passes land at about 50 ms to 2.2 s. The
        // timers use the calling thread's dispatcher, so this must run on the UI thread.
        var generation = ++_stabilizationGeneration;
        int[] passes = [50, 140, 320, 700, 1300, 2200];
        foreach (var pass in passes)
        {
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(pass),
            };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (!_disposed && generation == _stabilizationGeneration)
                    Reposition();
            };
            timer.Start();
        }
    }

    private void QueueForegroundChanged()
    {
        if (_disposed || _foregroundCheckQueued)
        {
            return;
        }
        _foregroundCheckQueued = true;
        // Background priority merges a burst of foreground, reorder and location events into one
        // ForegroundChanged after pending work.
        _window.Dispatcher.BeginInvoke(new Action(() =>
        {
            _foregroundCheckQueued = false;
            if (!_disposed)
            {
                ForegroundChanged?.Invoke();
            }
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // Set first, so queued callbacks and pending timers see it and skip their work.
        _disposed = true;
        _leftSlotTimer?.Stop();
        // Clear our taskbar parent before destroying the owned roller window to avoid a stale owner handle.
        if (_hwnd != nint.Zero && _taskbarOwner != nint.Zero)
        {
            TaskbarNative.SetWindowLongPtr(_hwnd, TaskbarNative.GWLP_HWNDPARENT, nint.Zero);
        }
        // Only hotkeys that registered successfully are released.
        if (_previousHotkeyRegistered)
            TaskbarNative.UnregisterHotKey(_hwnd, 1);
        if (_nextHotkeyRegistered)
            TaskbarNative.UnregisterHotKey(_hwnd, 2);
        if (_foregroundHook != nint.Zero)
            TaskbarNative.UnhookWinEvent(_foregroundHook);
        if (_reorderHook != nint.Zero)
            TaskbarNative.UnhookWinEvent(_reorderHook);
        if (_locationHook != nint.Zero)
            TaskbarNative.UnhookWinEvent(_locationHook);
        _source?.RemoveHook(WndProc);
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        _window.SourceInitialized -= OnSourceInitialized;
    }
}
