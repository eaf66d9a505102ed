/*
 * Runs a small taskbar-docked window that shows the default playback output and lets the user step
 * through the included outputs with the wheel, arrow buttons, hotkeys, device tiles or a context
 * menu. It also hosts a hover popup with media transport controls, microphone switching and mute,
 * and a volume meter that can be clicked, dragged or scrolled. Device lists come from
 * AudioDeviceService, filtered and ordered by the current settings, and Render and
 * RenderDeviceTiles draw them. Output switches are queued in _pendingSwitch and applied one at a
 * time by DrainSwitchesAsync, and list refreshes are skipped while _switching is set. A second
 * state machine hides the window while a borderless fullscreen window has the foreground, can
 * reveal it again from a screen corner with an idle fade-out, and restores it once the taskbar is
 * back.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using AudioRoller.Interop;
using AudioRoller.Models;
using AudioRoller.Services;
using System.Windows.Media;
using System.Windows.Automation;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace AudioRoller.Views;

public partial class RollerWindow : Window
{
    /// <summary>
    /// Shared by ApplySettings and RenderDeviceTiles. UpdateActiveChip copies DeviceTiles.Margin
    /// onto ActiveChip, so the highlight chip stays aligned with the tile strip only while both use
    /// this value.
    /// </summary>
    private static readonly Thickness DeviceTilesMargin = new(0, 4, 3, 4);
    /// <summary>
    /// Raised from the pin-bar settings button and from the device menu. The window only signals
    /// the request, and whoever subscribes opens the settings UI.
    /// </summary>
    public event EventHandler? SettingsRequested;
    /// <summary>
    /// Raised from the device menu's exit item. A subscriber is expected to call
    /// AllowCloseAndClose, because a plain Close is cancelled in OnClosing.
    /// </summary>
    public event EventHandler? ExitRequested;
    private readonly AudioDeviceService _audio;
    private readonly SettingsService _settings;
    private readonly TaskbarPositionService _positioner;
    private readonly TaskbarWheelService _taskbarWheel;
    private readonly MediaSessionService _media = new();
    /// <summary>
    /// Holds the filtered, ordered playback devices. Indexes into it match the tile children and
    /// the menu items, and it is only ever replaced with a new array, never changed in place.
    /// </summary>
    private IReadOnlyList<AudioDevice> _devices = [];
    /// <summary>
    /// Starts empty with case-insensitive keys. RefreshBatteries replaces the whole dictionary
    /// whenever a new read differs from it.
    /// </summary>
    private Dictionary<string, int> _batteries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Polls Bluetooth battery levels once a minute. Its Tick handler is attached in Loaded, so the
    /// timer does nothing before the window loads.
    /// </summary>
    private readonly DispatcherTimer _batteryTimer = new() { Interval = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Position of the default output in _devices. It is -1 when the list is empty or when the
    /// Windows default is an excluded device, and Render then shows "Other output active".
    /// </summary>
    private int _currentIndex = -1;
    /// <summary>
    /// Carries wheel delta left over after whole 120-unit notches. The roller meter and the taskbar
    /// each keep their own remainder, so partial scrolls on one never add to the other.
    /// </summary>
    private int _volumeWheelRemainder;
    private int _taskbarWheelRemainder;
    /// <summary>
    /// Time of the last wheel-driven output switch. HandleMouseWheel ignores further switch notches
    /// that arrive within 65 ms of it.
    /// </summary>
    private DateTime _lastWheelSwitch = DateTime.MinValue;
    /// <summary>
    /// Drag state for the volume meter. _volumeDragMoved stays false until the pointer travels 2
    /// px, so a plain click still applies a preset instead of setting volume from its position.
    /// </summary>
    private bool _draggingVolume;
    private bool _volumeDragMoved;
    private Point _volumeDragStart;
    /// <summary>
    /// True while DrainDraggedVolumeAsync is running. _pendingDragVolume holds the newest requested
    /// percent, or -1 when nothing is waiting.
    /// </summary>
    private bool _settingDraggedVolume;
    private int _pendingDragVolume = -1;
    /// <summary>
    /// Last output that was default before a switch. Middle-click uses it to jump back.
    /// </summary>
    private string? _previousDeviceId;
    /// <summary>
    /// Set only by AllowCloseAndClose. Until then, closing is cancelled, minimising is undone and
    /// unexpected hides are reversed.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// _switching blocks device refreshes while an output change is in flight. _pendingSwitch keeps
    /// only the newest request, so rapid switches collapse into one.
    /// </summary>
    private bool _switching;
    private bool _switchingMicrophone;
    private (string Id, bool CommunicationsToo)? _pendingSwitch;
    /// <summary>
    /// Grace delay before the hover popup closes. It gives the pointer time to cross the gap
    /// between the roller and the popup.
    /// </summary>
    private readonly DispatcherTimer _hoverCloseTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(180)
    };
    /// <summary>
    /// Polls the cursor every 100 ms while a fullscreen app hides the roller, watching for the
    /// corner reveal gesture.
    /// </summary>
    private readonly DispatcherTimer _fullscreenRevealWatchTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(100)
    };
    /// <summary>
    /// Fullscreen state. _hiddenForFullscreen means the roller was hidden because of a fullscreen
    /// foreground window. _fullscreenRevealVisible means it is temporarily shown again from the
    /// corner, and the other flags keep that reveal from fading while the user is using it.
    /// </summary>
    private bool _hiddenForFullscreen;
    private bool _fullscreenRevealVisible;
    private bool _fullscreenInteractionActive;
    private bool _fullscreenMenuOpen;
    private bool _fullscreenFadeOutActive;
    private DateTime _fullscreenLastActivityUtc;
    /// <summary>
    /// Starts at int.MinValue so the first poll after monitoring starts always treats the cursor as
    /// moved.
    /// </summary>
    private int _fullscreenLastPointerX = int.MinValue;
    private int _fullscreenLastPointerY = int.MinValue;
    /// <summary>
    /// Foreground window captured at load. HandleForegroundChanged ignores it for up to 750 ms, so
    /// an app that was already fullscreen at startup is only evaluated once by the startup timer.
    /// </summary>
    private IntPtr _startupForegroundWindow;
    /// <summary>
    /// Last hotkey configuration passed to the positioner. It is null until the first
    /// ApplySettings, so hotkeys are registered once and again only when the setting values change.
    /// </summary>
    private (bool Enabled, string Previous, string Next)? _appliedHotkeys;
    /// <summary>
    /// Built from default settings so that brushes and radii are usable by any code that runs
    /// before the first ApplySettings.
    /// </summary>
    private RollerAppearance _appearance = RollerAppearance.Create(new AppSettings());
    /// <summary>
    /// Tile index the highlight chip was last placed on, or -1 when it is hidden. The value -1
    /// makes the next placement jump instead of animate.
    /// </summary>
    private int _chipIndex = -1;
    /// <summary>
    /// The hover panel is never narrower than this. When the roller is narrower,
    /// HoverPanelExtraWidth supplies the difference.
    /// </summary>
    private const double MinHoverPanelWidth = 180;
    private const double HoverPopupGapAboveTaskbar = 1;
    /// <summary>
    /// Created lazily on the first hover. It delays opening the popup by 450 ms.
    /// </summary>
    private DispatcherTimer? _hoverOpenTimer;
    private bool _mutingMicrophone;
    /// <summary>
    /// Generation counter for mute-state reads. Only the newest read may update the mute button.
    /// </summary>
    private int _microphoneMuteRefresh;
    /// <summary>
    /// Created lazily on the first fullscreen exit. It polls every 100 ms until the roller can be
    /// shown again.
    /// </summary>
    private DispatcherTimer? _fullscreenExitTimer;
    private DateTime _fullscreenExitStartedUtc;

    public RollerWindow(AudioDeviceService audio, SettingsService settings)
    {
        InitializeComponent();
        // Positions the popup through HoverPopup_PlacementCallback, which places it above the
        // taskbar and centred on the roller.
        HoverPopup.CustomPopupPlacementCallback = HoverPopup_PlacementCallback;
        _audio = audio;
        _settings = settings;
        _positioner = new TaskbarPositionService(this);
        _taskbarWheel = new TaskbarWheelService(Dispatcher);
        // Wheel, hotkey and foreground notifications all come from the positioner. The taskbar
        // wheel service separately reports wheel input over the taskbar for volume.
        _positioner.MouseWheel += HandleMouseWheel;
        _positioner.HotkeyPressed += HandleHotkey;
        _positioner.ForegroundChanged += HandleForegroundChanged;
        _taskbarWheel.Wheel += HandleTaskbarVolumeWheel;
        _media.StateChanged += Media_StateChanged;
        // Closes the popup only if, when the grace delay ends, the cursor is over neither the
        // roller nor the popup.
        _hoverCloseTimer.Tick += (_, _) =>
        {
            _hoverCloseTimer.Stop();
            if (!CursorOverRollerOrPopup())
                HoverPopup.IsOpen = false;
        };
        _fullscreenRevealWatchTimer.Tick += (_, _) => WatchFullscreenRevealZone();
        // Both the window and the popup's HoverControls are hooked, so a press on either counts as
        // a fullscreen interaction and keeps a corner reveal from fading.
        PreviewMouseDown += FullscreenInteraction_MouseDown;
        PreviewMouseUp += FullscreenInteraction_MouseUp;
        HoverControls.PreviewMouseDown += FullscreenInteraction_MouseDown;
        HoverControls.PreviewMouseUp += FullscreenInteraction_MouseUp;

        // While the roller is enabled and the window is not closing, any minimise or maximise is
        // reverted to Normal straight away.
        StateChanged += (_, _) =>
        {
            if (!_allowClose && _settings.Current.ShowTaskbarRoller && WindowState != WindowState.Normal)
                WindowState = WindowState.Normal;
        };
        // ApplySettings runs before RefreshDevices, so appearance and layout are set before the
        // first device render. The battery timer is started only after its handler is attached.
        Loaded += (_, _) =>
        {
            ApplySettings();
            RefreshDevices();
            _media.Start();
            _batteryTimer.Tick += (_, _) => RefreshBatteries();
            _batteryTimer.Start();
            RefreshBatteries();
            // The window that has the foreground at load is remembered. After 750 ms it is
            // forgotten and fullscreen state is evaluated once, so the first decision is made
            // after startup settles.
            _startupForegroundWindow = TaskbarNative.GetForegroundWindow();
            var startupCheck = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(750) };
            startupCheck.Tick += (_, _) =>
            {
                startupCheck.Stop();
                _startupForegroundWindow = IntPtr.Zero;
                EvaluateFullscreen();
            };
            startupCheck.Start();
        };
        IsVisibleChanged += RollerWindow_IsVisibleChanged;
        // Device list changes and default-device changes share one handler, since both need the
        // same refresh.
        _audio.DevicesChanged += Audio_DevicesChanged;
        _audio.DefaultDeviceChanged += Audio_DevicesChanged;
        _audio.VolumeChanged += Audio_VolumeChanged;
        _settings.SettingsChanged += Settings_SettingsChanged;
        // SystemEvents is static and keeps this window alive while subscribed. OnClosing removes
        // the handler again.
        SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;
    }

    /// <summary>
    /// Public refresh that skips the render when the list and the current index are unchanged.
    /// </summary>
    public void RefreshDevices()
    {
        RefreshDevicesCore(forceRender: false);
    }

    /// <summary>
    /// Rebuilds _devices from the audio service and renders only when something changed or when
    /// forceRender is set. Calls from other threads are re-posted to the UI thread.
    /// </summary>
    private void RefreshDevicesCore(bool forceRender)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => RefreshDevicesCore(forceRender));
            return;
        }
        // The microphone row is refreshed even during an output switch, because the return below
        // only applies to the playback list.
        RefreshMicrophoneControl();
        // During a switch, _devices holds the optimistic state set by SwitchTo. Reading the system
        // now could show the old default, so DrainSwitchesAsync refreshes once it finishes.
        if (_switching)
            return;
        try
        {
            var settings = _settings.Current;
            // Excluded ids are matched case-insensitively. The remaining devices are then ordered
            // by the user's saved output order.
            var visibleDevices = _audio.GetPlaybackDevices()
                .Where(device => !settings.ExcludedDeviceIds.Contains(device.Id, StringComparer.OrdinalIgnoreCase))
                .ToArray();
            var devices = AppSettings.OrderDevices(visibleDevices, settings.OutputDeviceOrder);
            int current = FindCurrentIndex(devices);
            // SequenceEqual compares each device with its Equals, so a renamed device or a changed
            // default flag also forces a render.
            if (!forceRender && _currentIndex == current && _devices.SequenceEqual(devices))
                return;
            _devices = devices;
            _currentIndex = current;
            Render();
        }
        catch (Exception ex)
        {
            PreviousText.Text = string.Empty;
            CurrentText.Text = "Audio unavailable";
            NextText.Text = string.Empty;
            ToolTip = ex.Message;
        }
    }

    public void Reposition() => _positioner.Reposition();

    /// <summary>
    /// Central re-apply path, run on load, on every settings change and on colour-preference
    /// changes. It marshals itself to the UI thread, rebuilds the appearance, updates the popup
    /// mode and layout, shows or hides the window, and ends with a forced device render plus a
    /// volume redraw.
    /// </summary>
    public void ApplySettings()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(ApplySettings);
            return;
        }
        var perf = Stopwatch.StartNew();
        var settings = _settings.Current;
        // While a fullscreen corner reveal is visible, the placement stays FullscreenRight so a
        // settings change does not move the revealed roller back onto the hidden taskbar.
        _positioner.Placement = _fullscreenRevealVisible
            ? "FullscreenRight"
            : settings.Placement;
        // The mute glyph is refreshed without waiting. Failures are logged inside
        // RefreshMuteStateAsync.
        _ = RefreshMuteStateAsync();
        var hotkeys = (settings.EnableGlobalHotkeys,
            settings.PreviousOutputHotkey,
            settings.NextOutputHotkey);
        // Tuple equality compares all three values, so hotkeys are unregistered and registered
        // again only when the enable flag or a key binding actually changes.
        if (_appliedHotkeys is not { } previousHotkeys
            || !previousHotkeys.Equals(hotkeys))
        {
            _positioner.ConfigureHotkeys(
                settings.EnableGlobalHotkeys,
                settings.PreviousOutputHotkey,
                settings.NextOutputHotkey);
            _appliedHotkeys = hotkeys;
        }
        _taskbarWheel.SetEnabled(settings.TaskbarWheelVolume);
        // Clears any partial taskbar notch when the feature is turned off, so re-enabling it
        // cannot fire a step from old input.
        if (!settings.TaskbarWheelVolume) _taskbarWheelRemainder = 0;
        Color? sampled = null;
        // The taskbar colour is sampled for both the blend option and the Minimal design. A null
        // sample leaves sampled null, and RollerAppearance.Create then works from the settings
        // alone.
        if (settings.BlendWithTaskbar ||
            RollerAppearance.Normalize(settings.Design) == "Minimal")
        {
            var hex = TaskbarColorSampler.SampleHex(false);
            if (hex != null)
                sampled = (Color)ColorConverter.ConvertFromString(hex)!;
        }
        _appearance = RollerAppearance.Create(settings, sampled);
        RootBorder.Background = _appearance.Background;
        RootBorder.BorderBrush = _appearance.Border;
        RootBorder.BorderThickness = new(_appearance.BorderWidth);
        RootBorder.CornerRadius = new(_appearance.Radius);
        // Horizontal padding is the design's edge inset plus 2 px on each side. The top and bottom
        // have none, so content uses the full taskbar height.
        RootBorder.Padding = new(_appearance.EdgeInset + 2, 0, _appearance.EdgeInset + 2, 0);
        CurrentText.Foreground = _appearance.Foreground;
        PreviousText.Foreground = NextText.Foreground = PreviousButton.Foreground = NextButton.Foreground = _appearance.Muted;
        ActiveDot.Fill = _appearance.Accent;
        VolumeText.Foreground = _appearance.Foreground;
        VolumeTrack.Background = _appearance.Track;
        VolumeFill.Background = _appearance.VolumeLevel;
        VolumeFill.Opacity = 0.85;
        VolumeSeparator.Background = _appearance.Separator;
        // A Line meter is dragged horizontally and a bar meter vertically. The cursor shape set
        // below matches the axis VolumeMeter_MouseMove measures.
        var lineMeter = settings.VolumeMeterStyle == "Line";
        VolumeFillClip.Visibility = lineMeter ? Visibility.Collapsed : Visibility.Visible;
        VolumeLineTrack.Visibility = lineMeter ? Visibility.Visible : Visibility.Collapsed;
        VolumeLineTrack.Background = _appearance.Separator;
        // The line style lifts the percentage text 7 px to leave room for the line underneath.
        VolumeText.Margin = lineMeter ? new(1, 0, 0, 7) : new(1, 0, 0, 0);
        VolumeMeter.Cursor = lineMeter ? Cursors.SizeWE : Cursors.SizeNS;
        VolumeSeparator.Opacity = 1;
        UpdateVolumeMeterGeometry();
        // Published as window resources so styles that look them up by key pick up the new colours
        // and radii.
        Resources["RollerHover"] = _appearance.Selection;
        Resources["RollerText"] = _appearance.Foreground;
        Resources["RollerMuted"] = _appearance.Muted;
        Resources["RollerBackground"] = _appearance.Background;
        Resources["RollerBorder"] = _appearance.Border;
        Resources["RollerControlRadius"] = new CornerRadius(_appearance.ControlRadius);
        Resources["RollerOuterRadius"] = new CornerRadius(_appearance.Radius);
        // Media rows use the outer radius minus 4, clamped to the range 0 to 13.5. For example,
        // radius 8 gives 4, radius 20 gives 13.5 and radius 2 gives 0.
        var mediaRadius = Math.Max(0, Math.Min(13.5, _appearance.Radius - 4));
        Resources["MediaRowRadius"] = new CornerRadius(mediaRadius);
        // The source button rounds only its left corners and the toggle only its right ones, so
        // the two halves of a session row read as one rounded bar.
        Resources["MediaSourceRadius"] = new CornerRadius(mediaRadius, 0, 0, mediaRadius);
        Resources["MediaToggleRadius"] = new CornerRadius(0, mediaRadius, mediaRadius, 0);
        RootBorder.Effect = null;
        var outlineEnabled = settings.ShowOutlineBorder;
        var foregroundColor = _appearance.Foreground.Color;
        // Without the outline option the popup gets a faint edge that contrasts with the text
        // colour. A dark foreground (red below 128) gets translucent black, otherwise translucent
        // white. Only the red channel is tested.
        var subtleStyleBorder = new SolidColorBrush(foregroundColor.R < 128
            ? Color.FromArgb(30, 0, 0, 0)
            : Color.FromArgb(26, 255, 255, 255));
        subtleStyleBorder.Freeze();
        HoverControls.BorderBrush = outlineEnabled
            ? _appearance.Border
            : subtleStyleBorder;
        // Without the outline option the border is capped at 1 px, even when the design's border
        // is thicker.
        HoverControls.BorderThickness = new(outlineEnabled
            ? _appearance.BorderWidth
            : Math.Min(1, _appearance.BorderWidth));
        HoverControls.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = Colors.Black,
            BlurRadius = 18,
            ShadowDepth = 3,
            Direction = 270,
            Opacity = 0.42
        };
        if (!settings.ShowMediaControlsOnHover)
            HoverPopup.IsOpen = false;
        ApplyMiniPlayerMode();
        // Drops a queued switch whose target was just excluded by the new settings, before
        // DrainSwitchesAsync can apply it.
        if (_pendingSwitch is { } pending &&
            settings.ExcludedDeviceIds.Contains(pending.Id, StringComparer.OrdinalIgnoreCase))
            _pendingSwitch = null;
        // Width is set before the tile/roller layouts are swapped. In device-button mode it
        // depends on the current device count.
        Width = RollerTargetWidth();
        RollerLayout.Visibility = settings.DeviceButtonsMode ? Visibility.Collapsed : Visibility.Visible;
        DeviceTiles.Visibility = settings.DeviceButtonsMode ? Visibility.Visible : Visibility.Collapsed;
        PreviousButton.Visibility = settings.ShowArrows ? Visibility.Visible : Visibility.Collapsed;
        NextButton.Visibility = settings.ShowArrows ? Visibility.Visible : Visibility.Collapsed;
        // Arrow columns take 31 px each when arrows are shown and collapse to zero otherwise.
        PreviousColumn.Width = settings.ShowArrows ? new GridLength(31) : new GridLength(0);
        NextColumn.Width = settings.ShowArrows ? new GridLength(31) : new GridLength(0);
        double arrowInset = Math.Max(1, _appearance.EdgeInset);
        PreviousButton.Margin = new(arrowInset, 1, 1, 1);
        NextButton.Margin = new(1, 1, arrowInset, 1);
        DeviceTiles.Margin = DeviceTilesMargin;
        PreviousText.Visibility = settings.ShowNeighborDevices ? Visibility.Visible : Visibility.Collapsed;
        NextText.Visibility = settings.ShowNeighborDevices ? Visibility.Visible : Visibility.Collapsed;
        // With neighbour labels the three rows are 11, 18 and 11 px. Without them the current name
        // gets a single 40 px row.
        PreviousRow.Height = settings.ShowNeighborDevices ? new GridLength(11) : new GridLength(0);
        NextRow.Height = settings.ShowNeighborDevices ? new GridLength(11) : new GridLength(0);
        CurrentRow.Height = settings.ShowNeighborDevices ? new GridLength(18) : new GridLength(40);
        // Repositioning is posted rather than run inline, so it happens after Show and the width
        // change have gone through layout.
        if (settings.ShowTaskbarRoller && !_hiddenForFullscreen)
        {
            if (!IsVisible) Show();
            Dispatcher.BeginInvoke(Reposition);
        }
        else if (IsVisible)
            Hide();
        // Forced so that new brushes, sizes and modes reach the tiles and labels even when the
        // device list itself did not change.
        RefreshDevicesCore(forceRender: true);
        RenderVolume();
        // Only runs that take 15 ms or longer are logged.
        if (perf.ElapsedMilliseconds >= 15)
            DiagnosticLog.Write($"Settings applied in {perf.ElapsedMilliseconds} ms.");
    }

    /// <summary>
    /// Restores the normal window state, shows the window, then repositions and stabilises it
    /// before refreshing devices. This is the common path used to bring the roller back from any
    /// hidden state.
    /// </summary>
    public void ShowTemporary()
    {
        DiagnosticLog.Write("Show requested.");
        if (WindowState != WindowState.Normal) WindowState = WindowState.Normal;
        if (!IsVisible) Show();
        Reposition();
        _positioner.StabilizeReposition();
        RefreshDevices();
    }

    /// <summary>
    /// Always shows the roller. It never hides it.
    /// </summary>
    public void ToggleFromTray() => ShowTemporary();

    /// <summary>
    /// Returns the first device flagged as default, or -1 when none is. That happens when the
    /// Windows default is excluded from the list.
    /// </summary>
    private static int FindCurrentIndex(IReadOnlyList<AudioDevice> devices)
    {
        for (int i = 0; i < devices.Count; i++)
            if (devices[i].IsDefault) return i;
        return -1;
    }

    /// <summary>
    /// Updates the tile strip and the text roller from _devices and _currentIndex. The arrow
    /// buttons are disabled when there is at most one device, except when no included device is
    /// current.
    /// </summary>
    private void Render()
    {
        RenderDeviceTiles();
        if (_devices.Count == 0)
        {
            PreviousText.Text = string.Empty;
            CurrentText.Text = "No output devices";
            NextText.Text = string.Empty;
            DeviceButton.IsEnabled = false;
            PreviousButton.IsEnabled = false;
            NextButton.IsEnabled = false;
            return;
        }
        DeviceButton.IsEnabled = true;
        PreviousButton.IsEnabled = _devices.Count > 1;
        NextButton.IsEnabled = _devices.Count > 1;
        // The Windows default is not in the list. The labels show the two ends of the list and
        // both arrows stay enabled so the user can pick an included output.
        if (_currentIndex < 0)
        {
            CurrentText.Text = "Other output active";
            PreviousText.Text = _devices[^1].Name;
            NextText.Text = _devices[0].Name;
            DeviceButton.ToolTip = "The current Windows output is excluded. Choose an included output.";
            PreviousButton.IsEnabled = NextButton.IsEnabled = true;
            return;
        }
        // Neighbours wrap around with Wrap, but without WrapDeviceList the label at an end of the
        // list is blank. For example, with 3 devices and the current index 0, the previous label
        // is blank without wrapping and shows device 2 with it.
        var previous = Wrap(_currentIndex - 1);
        var next = Wrap(_currentIndex + 1);
        PreviousText.Text = _settings.Current.WrapDeviceList || _currentIndex > 0 ? "↑  " + _devices[previous].Name : string.Empty;
        CurrentText.Text = _devices[_currentIndex].Name;
        NextText.Text = _settings.Current.WrapDeviceList || _currentIndex < _devices.Count - 1 ? "↓  " + _devices[next].Name : string.Empty;
        DeviceButton.ToolTip = "Current: " + _devices[_currentIndex].Name + "\nClick for all outputs; scroll to switch";
    }

    /// <summary>
    /// Reads battery levels on the thread pool and continues on the captured UI context, so it must
    /// be started from the UI thread, as Loaded and the timer tick do. Failed reads are ignored,
    /// and the tiles are rebuilt only when the count or any value differs.
    /// </summary>
    private void RefreshBatteries()
    {
        Task.Run(BluetoothBatteryService.ReadAll).ContinueWith(t =>
        {
            if (t.IsFaulted) return;
            var latest = t.Result;
            if (latest.Count == _batteries.Count &&
                latest.All(kv => _batteries.TryGetValue(kv.Key, out var value) && value == kv.Value))
                return;
            _batteries = latest;
            RenderDeviceTiles();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Rebuilds every tile from scratch. Each tile shows a badge chosen from the device kind, its
    /// preset and custom icon or label, an optional skip marker and an optional battery gauge. Each
    /// button is wired so that a click switches output and a 650 ms hold toggles rotation
    /// exclusion.
    /// </summary>
    private void RenderDeviceTiles()
    {
        DeviceTiles.Children.Clear();
        // Queued at Loaded priority so the chip is measured after layout has sized the new
        // children. It also runs when tiles are off, and then it collapses the chip.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, UpdateActiveChip);
        if (!_settings.Current.DeviceButtonsMode) return;
        var targetWidth = RollerTargetWidth();
        // The width depends on the device count. A change triggers a deferred reposition so the
        // window stays aligned after it resizes.
        if (Width != targetWidth)
        {
            Width = targetWidth;
            Dispatcher.BeginInvoke(Reposition);
        }
        DeviceTiles.Margin = DeviceTilesMargin;
        if (_devices.Count == 0)
        {
            DeviceTiles.Children.Add(new TextBlock { Text = "No output devices", Foreground = _appearance.Foreground, VerticalAlignment = VerticalAlignment.Center });
            return;
        }
        for (int i = 0; i < _devices.Count; i++)
        {
            int index = i;
            var device = _devices[i];
            bool active = i == _currentIndex;
            // Devices skipped during scrolling stay clickable but are drawn at 52% opacity.
            bool skipped = _settings.Current.RotationExcludedDeviceIds
                .Contains(device.Id, StringComparer.OrdinalIgnoreCase);
            var background = new Grid { Opacity = skipped ? 0.52 : 1 };
            var badgeBrush = active ? _appearance.ChipForeground : _appearance.Muted;
            string defaultGlyph = device.Kind switch
            {
                AudioDeviceKind.Bluetooth => "\uE702",
                AudioDeviceKind.Headphones => "\uE7F6",
                AudioDeviceKind.Display => "\uE7F4",
                _ => "\uE767"
            };
            // An Auto preset is replaced by a glyph preset that uses the connection-kind glyph
            // chosen above.
            var foundPreset = DeviceBadgePresets.ForOutput(
                _settings.Current.OutputDeviceBadges.GetValueOrDefault(device.Id), device.Name);
            var icon = foundPreset.Key == "Auto"
                ? new DeviceBadgePreset("Auto", "Device", defaultGlyph, true, null)
                : foundPreset;
            string? customIconPath = _settings.Current.OutputCustomIconPaths.GetValueOrDefault(device.Id);
            _settings.Current.OutputDeviceLabels.TryGetValue(device.Id, out var outputLabel);
            // A custom label identical to the preset's badge text is dropped, so the same text is
            // not drawn twice.
            string? customLabel = string.Equals(outputLabel, foundPreset.Badge, StringComparison.OrdinalIgnoreCase)
                ? null : outputLabel;
            // The per-device list decides on its own once it has any entries. The global option
            // only applies while that list is empty. In both cases the connection glyph is added
            // only above a custom icon or a non-glyph, non-Auto preset.
            bool showConnectionType = (_settings.Current.OutputShowConnectionDeviceIds
                    .Contains(device.Id, StringComparer.OrdinalIgnoreCase) ||
                    (_settings.Current.ShowConnectionTypeAboveBadge &&
                     _settings.Current.OutputShowConnectionDeviceIds.Length == 0)) &&
                (customIconPath != null || foundPreset.Key != "Auto" && !foundPreset.IsGlyph);
            if (showConnectionType)
            {
                bool hasLabel = !string.IsNullOrEmpty(customLabel);
                int iconSize = hasLabel ? 14 : 18;
                int fontSize = hasLabel ? 7 : 9;
                var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                panel.Children.Add(DeviceBadgeVisual.Create(
                    new DeviceBadgePreset("Connection", "Connection type", defaultGlyph, true, null),
                    badgeBrush, 30, iconSize, 19, null));
                // The listed brand presets and non-glyph presets without a logo slug get the wider
                // 40 size, and the rest get 32. The label font shrinks from 9 to 7 when a text
                // label is stacked below.
                panel.Children.Add(DeviceBadgeVisual.Create(icon, badgeBrush,
                    foundPreset.Key is "Bose" or "Rode" or "Behringer" or "Roland" or "Yamaha" or "Fifine" or "Shure" or "Realtek" || (foundPreset.LogoSlug == null && !foundPreset.IsGlyph) ? 40 : 32, fontSize, 9, customIconPath));
                if (hasLabel)
                {
                    panel.Children.Add(new TextBlock
                    {
                        Text = customLabel,
                        FontSize = 7,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = badgeBrush,
                        TextAlignment = TextAlignment.Center,
                        MaxWidth = 46,
                        MaxHeight = 8,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });
                }
                background.Children.Add(panel);
            }
            else if (string.IsNullOrEmpty(customLabel))
            {
                // Badge-only tile. Wide brand or slug-less presets get 44, Auto and glyph presets
                // 30, and other logos 38. Badge text of four or more characters drops from 15 to
                // 13.
                background.Children.Add(DeviceBadgeVisual.Create(icon, badgeBrush,
                    foundPreset.Key is "Bose" or "Rode" or "Behringer" or "Roland" or "Yamaha" or "Fifine" or "Shure" or "Realtek" || (foundPreset.LogoSlug == null && !foundPreset.IsGlyph) ? 44 : (foundPreset.Key == "Auto" || foundPreset.IsGlyph ? 30 : 38), 22, foundPreset.Badge.Length >= 4 ? 13 : 15, customIconPath));
            }
            else
            {
                var badgeWithLabel = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Badge plus label. Each size steps down from the badge-only case so that the 9 pt
                // label fits below.
                badgeWithLabel.Children.Add(DeviceBadgeVisual.Create(icon, badgeBrush,
                    foundPreset.Key is "Bose" or "Rode" or "Behringer" or "Roland" or "Yamaha" or "Fifine" or "Shure" or "Realtek" || (foundPreset.LogoSlug == null && !foundPreset.IsGlyph) ? 40 : (foundPreset.Key == "Auto" || foundPreset.IsGlyph ? 27 : 34),
                    foundPreset.Key == "Auto" || foundPreset.IsGlyph ? 18 : 19,
                    foundPreset.Badge.Length >= 4 ? 11 : 13, customIconPath));
                badgeWithLabel.Children.Add(new TextBlock
                {
                    Text = customLabel,
                    FontSize = 9,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = badgeBrush,
                    TextAlignment = TextAlignment.Center,
                    MaxWidth = 46,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                background.Children.Add(badgeWithLabel);
            }
            // The skipped marker is a small circle with a diagonal stroke in the tile's top-left
            // corner.
            if (skipped)
            {
                background.Children.Add(new Grid
                {
                    Width = 10,
                    Height = 10,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new(4, 3, 0, 0),
                    Children =
                    {
                        new Ellipse { Stroke = _appearance.Foreground, StrokeThickness = 1.3 },
                        new System.Windows.Shapes.Path
                        {
                            Data = Geometry.Parse("M2.4,2.4 L7.6,7.6"),
                            Stroke = _appearance.Foreground,
                            StrokeThickness = 1.3,
                            StrokeStartLineCap = PenLineCap.Round,
                            StrokeEndLineCap = PenLineCap.Round
                        }
                    }
                });
            }
            // Batteries are matched by device name. Levels of 20 or less are drawn red.
            int? battery = BluetoothBatteryService.Match(_batteries, device.Name);
            if (battery.HasValue)
            {
                int value = battery.Value;
                bool critical = value <= 20;
                var fillBrush = critical
                    ? new SolidColorBrush(Color.FromRgb(255, 59, 48))
                    : new SolidColorBrush(Color.FromRgb(242, 242, 247));
                var bodyGrid = new Grid { Width = 21, Height = 10 };
                bodyGrid.Children.Add(
                    new Border {
                        Background = new SolidColorBrush(Color.FromArgb(102,142,142,147)),
                        CornerRadius = new CornerRadius(3.5)
                    });
                bodyGrid.Children.Add(
                    new Border {
                        Background = fillBrush,
                        CornerRadius = new CornerRadius(2.6),
                        Margin = new Thickness(1),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Width = Math.Max(3, 19 * Math.Clamp(value,0,100) / 100.0)
                    });
                bodyGrid.Children.Add(
                    new TextBlock {
                        Text = value.ToString(),
                        FontSize = 7,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = critical ? Brushes.White : new SolidColorBrush(Color.FromRgb(28,28,30)),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                var batteryBadge = new StackPanel {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0,0,0,0),
                    Opacity = 0.8,
                    IsHitTestVisible = false
                };
                batteryBadge.Children.Add(bodyGrid);
                batteryBadge.Children.Add(new System.Windows.Shapes.Rectangle {
                    Width = 1.4, Height = 3.5,
                    Fill = new SolidColorBrush(Color.FromArgb(136, 142,142,147)),
                    VerticalAlignment = VerticalAlignment.Center,
                    RadiusX = 0.8, RadiusY = 0.8
                });
                background.Children.Add(batteryBadge);
            }
            // The transparent background makes the whole tile hit-testable. The size handler caps
            // the corner radius at half the height so short tiles stay pill-shaped.
            var tile = new Border
            {
                Child = background,
                CornerRadius = new CornerRadius(_appearance.ControlRadius),
                Background = Brushes.Transparent
            };
            tile.SizeChanged += (_, e) =>
                tile.CornerRadius = new CornerRadius(Math.Min(_appearance.ControlRadius, e.NewSize.Height / 2));
            var button = new Button { Content = tile };
            button.ToolTip = device.Name + (battery.HasValue ? $" — battery {battery.Value}%" : "") +
                (active ? " (active)" : "") + (skipped
                    ? " — skipped while scrolling; hold to restore"
                    : " — hold to skip while scrolling");
            button.Style = (Style)FindResource("DeviceButtonStyle");
            button.Margin = new Thickness(2, 0, 2, 0);
            // The accessible name adds the icon label, connection kind, custom label and active
            // state, when present, to the device name.
            button.SetValue(AutomationProperties.NameProperty,
                device.Name +
                (icon.Key == "Auto" ? "" : ", " + icon.Label + " icon") +
                (showConnectionType ? $", {device.Kind} connection" : "") +
                (string.IsNullOrEmpty(outputLabel) ? "" : ", label " + outputLabel) +
                (active ? " (active)" : ""));
            // held lets the timer's toggle suppress the Click raised on release, so a long press
            // only changes rotation and never switches output. Release or leaving the button
            // before 650 ms cancels the hold.
            bool held = false;
            var holdTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(650) };
            holdTimer.Tick += (_, _) =>
            {
                holdTimer.Stop();
                held = true;
                ToggleRotation(device.Id);
            };
            button.PreviewMouseLeftButtonDown += (_, _) =>
            {
                held = false;
                holdTimer.Start();
            };
            button.PreviewMouseLeftButtonUp += (_, _) => holdTimer.Stop();
            button.MouseLeave += (_, _) => holdTimer.Stop();
            button.Click += (_, _) =>
            {
                if (held)
                {
                    held = false;
                    return;
                }
                SwitchTo(index);
            };
            DeviceTiles.Children.Add(button);
        }
    }

    /// <summary>
    /// Outside device-button mode this is the fixed roller width. With tiles it is 50 px per device
    /// plus 46 px for arrows and padding, clamped to 96–320. For example, 3 devices give 196, 1
    /// device gives 96 and 6 devices give 346, capped to 320.
    /// </summary>
    private double RollerTargetWidth()
    {
        var fixedWidth = _settings.Current.RollerWidth;
        if (!_settings.Current.DeviceButtonsMode)
            return fixedWidth;

        if (_devices.Count == 0)
            return double.IsFinite(Width) && Width > 0 ? Width : fixedWidth;

        const double tileWidth = 50;
        const double arrowSize = 34;
        var preferred = _devices.Count * tileWidth + arrowSize + 12;
        return Math.Max(96, Math.Min(320, preferred));
    }

    private void DeviceTiles_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateActiveChip();
    }

    /// <summary>
    /// Places the highlight chip over the active tile. It is hidden whenever the tile count and the
    /// device list disagree or nothing is current.
    /// </summary>
    private void UpdateActiveChip()
    {
        var tileCount = DeviceTiles.Children.Count;
        if (!_settings.Current.DeviceButtonsMode || tileCount == 0 ||
            tileCount != _devices.Count || _currentIndex < 0 ||
            _currentIndex >= tileCount || DeviceTiles.ActualWidth <= 0)
        {
            ActiveChip.Visibility = Visibility.Collapsed;
            _chipIndex = -1;
            return;
        }
        // Each slot is an equal share of the strip. The chip is 4 px narrower and offset 2 px to
        // sit centred. For example, a 200 px strip with 4 tiles gives 50 px slots, a 46 px chip,
        // and X 102 for index 2.
        double width = DeviceTiles.ActualWidth / tileCount;
        ActiveChip.Margin = DeviceTiles.Margin;
        ActiveChip.Width = Math.Max(0, width - 4);
        ActiveChip.CornerRadius = new CornerRadius(Math.Min(_appearance.ControlRadius,
            DeviceTiles.ActualHeight / 2));
        ActiveChip.Background = _appearance.ChipBackground;
        double target = _currentIndex * width + 2;
        // The chip animates only when it moves from a visible earlier position and animations are
        // enabled. A fresh or re-shown chip jumps into place.
        bool animateChip = _chipIndex >= 0 && _chipIndex != _currentIndex &&
            ActiveChip.Visibility == Visibility.Visible && _settings.Current.AnimateDeviceChanges;
        ActiveChip.Visibility = Visibility.Visible;
        if (animateChip)
        {
            ActiveChipShift.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(target, TimeSpan.FromMilliseconds(220))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }
        else
        {
            // Any running animation is removed before X is set, because an active animation would
            // override the local value.
            ActiveChipShift.BeginAnimation(TranslateTransform.XProperty, null);
            ActiveChipShift.X = target;
        }
        _chipIndex = _currentIndex;
    }

    /// <summary>
    /// Toggles a device in the scroll-rotation exclusion list on a copy of the settings and saves
    /// it. HashSet.Add returns false when the id is already present, which selects the removal.
    /// </summary>
    private void ToggleRotation(string deviceId)
    {
        var settings = _settings.Current.Clone();
        var excluded = new HashSet<string>(settings.RotationExcludedDeviceIds, StringComparer.OrdinalIgnoreCase);
        if (!excluded.Add(deviceId)) excluded.Remove(deviceId);
        settings.RotationExcludedDeviceIds = excluded.ToArray();
        _settings.Save(settings);
    }

    /// <summary>
    /// True modulo into the list, or -1 when it is empty. For example, with 4 devices, -1 maps to 3
    /// and 4 maps to 0.
    /// </summary>
    private int Wrap(int index) => _devices.Count == 0 ? -1
        : ((index % _devices.Count) + _devices.Count) % _devices.Count;

    /// <summary>
    /// Steps one eligible device in the sign of delta, skipping devices excluded from rotation.
    /// Larger deltas still move only one position.
    /// </summary>
    private void SwitchRelative(int delta)
    {
        if (_devices.Count == 0)
            return;
        int[] eligible = Enumerable.Range(0, _devices.Count)
            .Where(i => !_settings.Current.RotationExcludedDeviceIds
                .Contains(_devices[i].Id, StringComparer.OrdinalIgnoreCase))
            .ToArray();
        if (eligible.Length == 0)
            return;
        int position = Array.IndexOf(eligible, _currentIndex);
        // When the current output is not eligible, because it is skipped or nothing is current,
        // the step lands on the last eligible device for a backward move and the first for a
        // forward one.
        if (position < 0)
        {
            SwitchTo(delta < 0 ? eligible[^1] : eligible[0], delta);
            return;
        }
        if (eligible.Length < 2) return;
        int nextPosition = position + Math.Sign(delta);
        // Without wrapping, a step past either end is ignored. With wrapping and eligible indexes
        // [0, 2, 3], a forward step from device 3 goes from position 2 to 3, which wraps to 0 and
        // selects device 0.
        if (!_settings.Current.WrapDeviceList && (nextPosition < 0 || nextPosition >= eligible.Length))
            return;
        nextPosition = ((nextPosition % eligible.Length) + eligible.Length) % eligible.Length;
        SwitchTo(eligible[nextPosition], delta);
    }

    /// <summary>
    /// Switches optimistically. The new device is marked default in a fresh array and rendered at
    /// once, and the real system change is queued for DrainSwitchesAsync. A later call before the
    /// drain picks up the request replaces the queued target.
    /// </summary>
    private void SwitchTo(int index, int direction = 0)
    {
        if (index < 0 || index >= _devices.Count) return;
        var device = _devices[index];
        try
        {
            int oldIndex = _currentIndex;
            var oldDevice = _currentIndex >= 0 && _currentIndex < _devices.Count
                ? _devices[_currentIndex] : null;
            // The previous device is remembered only when the output really changes, so
            // middle-click never targets the device that is already current.
            if (!string.IsNullOrWhiteSpace(oldDevice?.Id) &&
                !oldDevice.Id.Equals(device.Id, StringComparison.OrdinalIgnoreCase))
                _previousDeviceId = oldDevice.Id;
            _pendingSwitch = (device.Id, _settings.Current.SwitchCommunicationsDevice);
            // When the caller gives no direction, it is inferred from the index movement.
            if (direction == 0 && oldIndex >= 0 && oldIndex != index)
                direction = index > oldIndex ? 1 : -1;
            _currentIndex = index;
            _devices = _devices.Select((d, i) => d with { IsDefault = i == index }).ToArray();
            Render();
            AnimateSwitch(direction);
            // Only one drain loop runs at a time. A running loop picks up the newly queued switch
            // itself.
            if (!_switching) _ = DrainSwitchesAsync();
        }
        catch (Exception ex)
        {
            CurrentText.ToolTip = "Could not switch to " + device.Name + ": " + ex.Message;
        }
    }

    /// <summary>
    /// Applies queued switches one after another until none is left or closing begins. If three
    /// switches arrive while the first is in flight, only the last is applied after it. A failure
    /// is logged and shown in the tooltip, and the loop continues.
    /// </summary>
    private async Task DrainSwitchesAsync()
    {
        _switching = true;
        try
        {
            while (_pendingSwitch is { } pending && !_allowClose)
            {
                _pendingSwitch = null;
                try { await _audio.SetDefaultPlaybackDeviceAsync(pending.Id, pending.CommunicationsToo); }
                catch (Exception ex)
                {
                    DiagnosticLog.Write("Audio switch failed.", ex);
                    CurrentText.ToolTip = "Could not switch output: " + ex.Message;
                }
            }
        }
        finally
        {
            // The finally block clears the switching flag before RefreshDevices, so the refresh is
            // not skipped and the display matches the system's real default.
            _switching = false;
            if (!_allowClose) RefreshDevices();
        }
    }

    /// <summary>
    /// Plays a short 180 ms fade from 0.62 to full on the active tile or the device button. With
    /// animations off it removes any running fade and resets transforms.
    /// </summary>
    private void AnimateSwitch(int direction)
    {
        if (!_settings.Current.AnimateDeviceChanges)
        {
            DeviceButton.BeginAnimation(UIElement.OpacityProperty, null);
            DeviceButton.RenderTransform = Transform.Identity;
            foreach (UIElement tile in DeviceTiles.Children) { tile.BeginAnimation(UIElement.OpacityProperty, null); tile.RenderTransform = Transform.Identity; }
            return;
        }
        var fade = new DoubleAnimation(0.62, 1, TimeSpan.FromMilliseconds(180));
        fade.EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        if (_settings.Current.DeviceButtonsMode && _currentIndex >= 0 && _currentIndex < DeviceTiles.Children.Count)
            DeviceTiles.Children[_currentIndex].BeginAnimation(UIElement.OpacityProperty, fade);
        else
            DeviceButton.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>
    /// Extra popup width needed to reach the 180 px minimum. For example, a 120 px roller needs 60
    /// px more, and a roller wider than 180 px needs none.
    /// </summary>
    private double HoverPanelExtraWidth =>
        Math.Max(0, MinHoverPanelWidth - RootBorder.ActualWidth);

    private void RootBorder_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Popup width is the roller width plus the extra width and the controls' side margins, so
        // the panel can be centred by the placement callback.
        HoverPopup.Width = RootBorder.ActualWidth + HoverPanelExtraWidth
            + HoverControls.Margin.Left + HoverControls.Margin.Right;
    }

    /// <summary>
    /// Centres the popup over the roller and puts it above the roller's top edge, or above the
    /// taskbar's top when that edge is higher, leaving a 1 px gap.
    /// </summary>
    private CustomPopupPlacement[] HoverPopup_PlacementCallback(
        Size popupSize, Size targetSize, Point offset)
    {
        var controlsMargin = HoverControls.Margin;
        var extra = HoverPanelExtraWidth;
        // Shifts left by the left margin plus half the extra width. For example, a 120 px roller
        // with an 8 px margin gives -8 - 30 = -38.
        var horizontalOffset = -controlsMargin.Left - extra / 2;
        var target = RootBorder.PointToScreen(new Point(0, 0));
        var popupBottomOffset = 0.0;
        var tray = TaskbarNative.FindWindow("Shell_TrayWnd", null);
        // The taskbar is used only when its top edge lies between the popup's would-be top and the
        // roller's bottom. Min(0, …) only ever moves the popup up, never down.
        if (tray != IntPtr.Zero &&
            TaskbarNative.GetWindowRect(tray, out var taskbar) &&
            taskbar.Top > target.Y - popupSize.Height &&
            taskbar.Top <= target.Y + targetSize.Height)
        {
            popupBottomOffset = Math.Min(0, taskbar.Top - target.Y);
        }

        var popupSpan = popupSize.Height + controlsMargin.Top + controlsMargin.Bottom;
        // Moves up by the full popup height, its vertical margins and the gap, so the popup's
        // bottom edge sits above the chosen line.
        var verticalOffset = popupBottomOffset - popupSpan - HoverPopupGapAboveTaskbar;
        return [new CustomPopupPlacement(new Point(horizontalOffset, verticalOffset), PopupPrimaryAxis.None)];
    }

    /// <summary>
    /// Hit-tests the roller and the popup in screen coordinates from the Win32 cursor position, so
    /// a pointer resting in either counts as hovering.
    /// </summary>
    private bool CursorOverRollerOrPopup()
    {
        if (!TaskbarNative.GetCursorPos(out var cursor))
            return false;
        var screenPoint = new Point(cursor.X, cursor.Y);
        if (ContainsScreenPoint(RootBorder, screenPoint))
            return true;
        return HoverPopup.IsOpen && ContainsScreenPoint(HoverControls, screenPoint);
    }

    /// <summary>
    /// An element that is not visible never contains the point.
    /// </summary>
    private static bool ContainsScreenPoint(FrameworkElement element, Point screenPoint)
    {
        if (!element.IsVisible)
            return false;
        var topLeft = element.PointToScreen(new Point(0, 0));
        var bounds = new Rect(topLeft, new Size(element.ActualWidth, element.ActualHeight));
        return bounds.Contains(screenPoint);
    }

    private void RootBorder_MouseEnter(object sender, MouseEventArgs e)
    {
        _hoverCloseTimer.Stop();
        RecordFullscreenActivity();
        // When the popup is disabled or already open, entering only cancels a pending close.
        if (!_settings.Current.ShowMediaControlsOnHover || HoverPopup.IsOpen)
            return;
        _hoverOpenTimer ??= new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(450)
        };
        // The handler is removed and then added so repeated entries never attach it twice.
        // Restarting makes the 450 ms delay count from the latest entry.
        _hoverOpenTimer.Tick -= HoverOpenTimer_Tick;
        _hoverOpenTimer.Tick += HoverOpenTimer_Tick;
        _hoverOpenTimer.Stop();
        _hoverOpenTimer.Start();
    }

    private void HoverOpenTimer_Tick(object? sender, EventArgs e)
    {
        _hoverOpenTimer?.Stop();
        // The popup opens only if the pointer is still over the roller when the delay ends.
        if (RootBorder.IsMouseOver && _settings.Current.ShowMediaControlsOnHover)
            HoverPopup.IsOpen = true;
    }

    private void HoverControls_MouseEnter(object sender, MouseEventArgs e)
    {
        _hoverCloseTimer.Stop();
        RecordFullscreenActivity();
    }

    /// <summary>
    /// Refreshes the microphone mute state each time the popup opens. It then raises the popup's
    /// own window to the topmost band without moving, resizing or activating it.
    /// </summary>
    private void HoverPopup_Opened(object? sender, EventArgs e)
    {
        _ = RefreshMicrophoneMuteAsync();
        if (PresentationSource.FromVisual(HoverControls) is HwndSource source)
            TaskbarNative.SetWindowPos(source.Handle, TaskbarNative.HWND_TOPMOST,
                0, 0, 0, 0,
                TaskbarNative.SWP_NOMOVE | TaskbarNative.SWP_NOSIZE |
                TaskbarNative.SWP_NOACTIVATE);
    }

    private void HoverPopup_Closed(object? sender, EventArgs e)
    {
    }

    /// <summary>
    /// Leaving the roller always cancels a pending open. Only AutoHide mode starts the 180 ms close
    /// delay, so Pinned and MediaActive popups stay as they are.
    /// </summary>
    private void HoverSurface_MouseLeave(object? sender, MouseEventArgs e)
    {
        _hoverOpenTimer?.Stop();
        if (_settings.Current.MiniPlayerMode != "AutoHide")
            return;
        _hoverCloseTimer.Stop();
        _hoverCloseTimer.Start();
    }

    /// <summary>
    /// Updates the pin glyph and tooltip, then opens or closes the popup for the mode. Pinned, and
    /// MediaActive with a current session, open it. AutoHide leaves it to the hover logic, and any
    /// other mode closes it.
    /// </summary>
    private void ApplyMiniPlayerMode()
    {
        var mode = _settings.Current.MiniPlayerMode;
        PinMiniPlayerGlyph.Text = mode == "Pinned" ? "\uE77A" : "\uE718";
        PinMiniPlayerButton.ToolTip = mode == "Pinned"
            ? "Return mini player to auto-hide"
            : "Pin mini player";
        if (!_settings.Current.ShowMediaControlsOnHover)
        {
            HoverPopup.IsOpen = false;
            return;
        }
        if (mode == "Pinned"
            || (mode == "MediaActive" && _media.Current != null))
        {
            HoverPopup.IsOpen = true;
        }
        else if (mode != "AutoHide")
        {
            HoverPopup.IsOpen = false;
        }
    }

    private void PinMiniPlayer_Click(object sender, RoutedEventArgs e)
    {
        // Toggles between Pinned and AutoHide on a settings copy. From MediaActive it moves to
        // Pinned.
        var settings = _settings.Current.Clone();
        settings.MiniPlayerMode = settings.MiniPlayerMode == "Pinned"
            ? "AutoHide"
            : "Pinned";
        _settings.Save(settings);
    }

    private void OpenAudioRollerSettings_Click(object sender, RoutedEventArgs e) =>
        SettingsRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Shows the update badge and folds the notice into the settings button's tooltip and
    /// accessible name.
    /// </summary>
    public void RefreshUpdateNotice(UpdateCheckService updates)
    {
        UpdateBadge.Visibility = updates.NoticeVisible ? Visibility.Visible : Visibility.Collapsed;
        var text = updates.NoticeVisible
            ? "Open Audio Roller settings — update available"
            : "Open Audio Roller settings";
        SettingsButton.ToolTip = text;
        AutomationProperties.SetName(SettingsButton, text);
    }

    /// <summary>
    /// Rebuilds the microphone row from the included recording devices. The arrow and mute buttons
    /// are disabled while a microphone switch or mute change is running. The row is hidden when
    /// there are no microphones.
    /// </summary>
    private void RefreshMicrophoneControl()
    {
        var microphones = IncludedRecordingDevices();
        var current = microphones.FirstOrDefault(device => device.IsDefault);
        MicrophoneMuteButton.IsEnabled =
            current != null && !_switchingMicrophone && !_mutingMicrophone;
        _ = RefreshMicrophoneMuteAsync();
        MicrophoneRow.Visibility = microphones.Count == 0
            ? Visibility.Collapsed : Visibility.Visible;
        PreviousMicrophoneButton.IsEnabled =
            NextMicrophoneButton.IsEnabled = !_switchingMicrophone && !_mutingMicrophone && microphones.Count > 1;
        MicrophoneNameText.Text = current == null
            ? "Choose microphone"
            : MicrophoneDisplayName(current);
        MicrophoneDisplay.ToolTip = microphones.Count == 0
            ? "No active microphones"
            : current == null ? "Choose microphone with the arrows"
                : "Microphone: " + current.Name + ". Use the arrows to switch.";
        var micPreset = DeviceBadgePresets.Find(current == null ? null
            : _settings.Current.MicrophoneBadges.GetValueOrDefault(current.Id));
        string? micCustomPath = current == null ? null
            : _settings.Current.MicrophoneCustomIconPaths.GetValueOrDefault(current.Id);
        // A badge override is shown for a custom image file that exists, or for a non-Auto preset
        // that has a glyph or a logo. The Fifine preset gets the wider 42 size.
        bool showMicOverride = micCustomPath != null && File.Exists(micCustomPath) ||
            (micPreset.Key != "Auto" && (micPreset.IsGlyph || micPreset.LogoSlug != null));
        MicrophoneCustomBadge.Content = !showMicOverride ? null
            : DeviceBadgeVisual.Create(micPreset, _appearance.Muted, micPreset.Key == "Fifine" ? 42 : 18, 14, 9, micCustomPath);
        MicrophoneCustomBadge.ToolTip = micCustomPath != null
            ? "Custom image: " + micCustomPath
            : micPreset.Label;
        MicrophoneCustomBadge.Visibility = current != null && showMicOverride
            ? Visibility.Visible : Visibility.Collapsed;
        // The Bluetooth marker is added for Bluetooth microphones unless their preset already is
        // the Bluetooth badge.
        MicrophoneBluetoothBadge.Visibility = current?.Kind == AudioDeviceKind.Bluetooth
            && micPreset.Key != "Bluetooth"
            ? Visibility.Visible : Visibility.Collapsed;
        if (microphones.Count > 1)
        {
            // Neighbour tooltips wrap like CycleMicrophoneAsync. With no current microphone,
            // "previous" names the last device and "next" the first.
            var currentIndex = current == null ? -1
                : microphones.ToList().FindIndex(device =>
                    string.Equals(device.Id, current.Id, StringComparison.OrdinalIgnoreCase));
            var previous = currentIndex < 0
                ? microphones.Count - 1
                : (currentIndex + microphones.Count - 1) % microphones.Count;
            var next = currentIndex < 0
                ? 0
                : (currentIndex + 1) % microphones.Count;
            PreviousMicrophoneButton.ToolTip = "Previous microphone: " + microphones[previous].Name;
            NextMicrophoneButton.ToolTip = "Next microphone: " + microphones[next].Name;
        }
        // Accessible names follow the tooltips, with fixed names as fallbacks when a tooltip is
        // null.
        AutomationProperties.SetName(PreviousMicrophoneButton,
            PreviousMicrophoneButton.ToolTip?.ToString() ?? "Previous microphone");
        AutomationProperties.SetName(NextMicrophoneButton,
            NextMicrophoneButton.ToolTip?.ToString() ?? "Next microphone");
        AutomationProperties.SetName(MicrophoneDisplay,
            MicrophoneDisplay.ToolTip?.ToString() ?? "Current microphone");
    }

    /// <summary>
    /// Reads the default microphone's mute state and updates the slash, colour, tooltip and button.
    /// The button stays disabled until a read succeeds, and it remains disabled when no microphone
    /// is present or the read fails.
    /// </summary>
    private async Task RefreshMicrophoneMuteAsync()
    {
        // Each call takes a new generation. A slower earlier read that finishes after a later one
        // sees a mismatch and leaves the newer result in place.
        int generation = ++_microphoneMuteRefresh;
        var device = IncludedRecordingDevices().FirstOrDefault(d => d.IsDefault);
        MicrophoneMuteButton.IsEnabled = false;
        if (device == null) return;
        try
        {
            var muted = await _audio.GetMicrophoneMuteAsync(device.Id, false);
            if (generation != _microphoneMuteRefresh)
                return;
            MicrophoneMuteSlash.Visibility = muted ? Visibility.Visible : Visibility.Collapsed;
            MicrophoneMuteIcon.Stroke = muted
                ? new SolidColorBrush(Color.FromRgb(229, 115, 115))
                : _appearance.Foreground;
            var label = (muted ? "Unmute" : "Mute") + " microphone: " + device.Name;
            MicrophoneMuteButton.ToolTip = label;
            AutomationProperties.SetName(MicrophoneMuteButton, label);
            MicrophoneMuteButton.IsEnabled = !_switchingMicrophone && !_mutingMicrophone;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("Microphone mute state unavailable.", ex);
        }
    }

    /// <summary>
    /// Locks all microphone buttons while the audio call runs. The call passes true where
    /// RefreshMicrophoneMuteAsync passes false. A failure shows a warning box, and the finally
    /// block unlocks and re-reads through RefreshMicrophoneControl.
    /// </summary>
    private async void MicrophoneMute_Click(object sender, RoutedEventArgs e)
    {
        var device = IncludedRecordingDevices().FirstOrDefault(d => d.IsDefault);
        if (device == null || _switchingMicrophone || _mutingMicrophone)
            return;
        _mutingMicrophone = true;
        MicrophoneMuteButton.IsEnabled = false;
        PreviousMicrophoneButton.IsEnabled = NextMicrophoneButton.IsEnabled = false;
        try { await _audio.GetMicrophoneMuteAsync(device.Id, true); }
        catch (Exception ex)
        {
            DiagnosticLog.Write("Microphone mute failed.", ex);
            MessageBox.Show("Could not mute or unmute microphone: " + ex.Message,
                "Audio Roller", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _mutingMicrophone = false; RefreshMicrophoneControl(); }
    }

    /// <summary>
    /// Queried fresh on every call, then filtered by the recording exclusions and ordered by the
    /// saved microphone order.
    /// </summary>
    private IReadOnlyList<AudioDevice> IncludedRecordingDevices()
    {
        return AppSettings.OrderDevices(_audio.GetRecordingDevices().Where(d =>
            !_settings.Current.ExcludedRecordingDeviceIds.Contains(d.Id, StringComparer.OrdinalIgnoreCase)),
            _settings.Current.MicrophoneDeviceOrder);
    }

    /// <summary>
    /// A non-blank short name replaces the device name. A missing or whitespace entry falls back to
    /// the full name.
    /// </summary>
    private string MicrophoneDisplayName(AudioDevice device)
    {
        if (!_settings.Current.MicrophoneShortNames.TryGetValue(device.Id, out var shortName) ||
            string.IsNullOrWhiteSpace(shortName))
            return device.Name;
        return shortName;
    }

    private async void PreviousMicrophone_Click(object sender, RoutedEventArgs e)
        => await CycleMicrophoneAsync(-1);

    private async void NextMicrophone_Click(object sender, RoutedEventArgs e)
        => await CycleMicrophoneAsync(1);

    /// <summary>
    /// Moves one microphone forward or back with wraparound. For example, with 3 microphones and
    /// the current index 0, -1 gives (0 - 1 + 3) % 3 = 2. With no default, -1 picks the last and +1
    /// the first.
    /// </summary>
    private async Task CycleMicrophoneAsync(int direction)
    {
        var microphones = IncludedRecordingDevices();
        if (_switchingMicrophone || _mutingMicrophone || microphones.Count < 2)
            return;
        var currentIndex = Array.FindIndex(microphones.ToArray(), device => device.IsDefault);
        var nextIndex = currentIndex < 0
            ? (direction < 0 ? microphones.Count - 1 : 0)
            : (currentIndex + direction + microphones.Count) % microphones.Count;
        await SwitchMicrophoneAsync(microphones[nextIndex]);
    }

    /// <summary>
    /// Does nothing when the target is already the default or another change is running. The flag
    /// is set and the row refreshed before awaiting, so the arrows are disabled during the switch.
    /// </summary>
    private async Task SwitchMicrophoneAsync(AudioDevice device)
    {
        if (_switchingMicrophone || _mutingMicrophone || device.IsDefault) return;
        _switchingMicrophone = true;
        RefreshMicrophoneControl();
        try
        {
            await _audio.SetDefaultRecordingDeviceAsync(device.Id);
            DiagnosticLog.Write("Microphone switched to " + device.Name + ".");
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("Microphone switch failed.", ex);
            MessageBox.Show("Could not switch microphone: " + ex.Message,
                "Audio Roller", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _switchingMicrophone = false; RefreshMicrophoneControl(); }
    }

    /// <summary>
    /// Only InvalidOperationException and COMException are caught and logged here.
    /// </summary>
    private async void ToggleMute_Click(object sender, RoutedEventArgs e)
    {
        try { ApplyMuteGlyph(await _audio.ToggleMuteAsync()); }
        catch (Exception ex) when (ex is InvalidOperationException or COMException)
        { DiagnosticLog.Write("Mute toggle failed: " + ex.Message); }
    }

    private void ApplyMuteGlyph(bool muted)
    {
        MuteGlyph.Text = muted ? "\uE74F" : "\uE767";
        MuteButton.ToolTip =
            muted ? "Unmute the current output" : "Mute the current output";
    }

    private async Task RefreshMuteStateAsync()
    {
        try { ApplyMuteGlyph(await _audio.GetMuteAsync()); }
        catch (Exception ex) { DiagnosticLog.Write("Mute state unavailable.", ex); }
    }

    /// <summary>
    /// Opens the Settings app's sound page through the shell. If that launch fails, it opens the
    /// classic sound control panel instead, and a second failure is only logged.
    /// </summary>
    private void OpenSoundSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("ms-settings:sound") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            try
            {
                Process.Start(new ProcessStartInfo("control", "mmsys.cpl,,0") { UseShellExecute = true });
            }
            catch (Exception ex2) when (ex2 is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                DiagnosticLog.Write("Could not open sound settings: " + ex2.Message);
            }
        }
    }

    /// <summary>
    /// Sends a key-down and a key-up for the given virtual key, a complete press.
    /// </summary>
    private static void SendMediaKey(byte virtualKey)
    {
        TaskbarNative.keybd_event(virtualKey, 0, 0, UIntPtr.Zero);
        TaskbarNative.keybd_event(virtualKey, 0, TaskbarNative.KEYEVENTF_KEYUP, UIntPtr.Zero);
    }

    private async void PreviousTrack_Click(object sender, RoutedEventArgs e) => await _media.PreviousAsync();

    /// <summary>
    /// The glyph is set to the one Media_StateChanged shows for the opposite state, so the button
    /// reflects the expected result right away. With no tracked session a media key press is sent
    /// instead.
    /// </summary>
    private async void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        PlayPauseGlyph.Text = _media.Current?.IsPlaying == true ? "\uE768" : "\uE769";
        if (_media.Current == null) SendMediaKey(0xB3);
        else await _media.ToggleAsync();
    }

    private async void NextTrack_Click(object sender, RoutedEventArgs e) => await _media.NextAsync();

    /// <summary>
    /// Wheel input over the roller. During a corner reveal, or when the pointer is over the meter,
    /// it adjusts volume. Otherwise each event switches at most one output, throttled to one switch
    /// per 65 ms.
    /// </summary>
    private async void HandleMouseWheel(int wheelDelta)
    {
        if (wheelDelta == 0)
            return;
        RecordFullscreenActivity();
        if (_fullscreenRevealVisible || IsPointerOverVolumeMeter())
        {
            await AdjustVolumeFromRollerAsync(wheelDelta);
            return;
        }
        if (!_settings.Current.MouseWheelSwitching)
            return;
        var now = DateTime.UtcNow;
        if ((now - _lastWheelSwitch).TotalMilliseconds < 65)
            return;
        _lastWheelSwitch = now;
        // Scrolling up (positive delta) means the previous device unless the direction is
        // reversed. Any delta size gives a single step.
        int delta = wheelDelta > 0 ? -1 : 1;
        if (_settings.Current.ReverseScrollDirection) delta *= -1;
        SwitchRelative(delta);
    }

    /// <summary>
    /// Tests the pointer against the meter's own bounds, edges included.
    /// </summary>
    private bool IsPointerOverVolumeMeter()
    {
        var point = Mouse.GetPosition(VolumeMeter);
        return point.X >= 0 && point.Y >= 0 &&
            point.X <= VolumeMeter.ActualWidth && point.Y <= VolumeMeter.ActualHeight;
    }

    /// <summary>
    /// Accumulates wheel delta and applies whole 120-unit notches. Integer division truncates
    /// toward zero, so the remainder keeps its sign. Deltas of 60 and 60 give one step. A delta of
    /// -200 gives -1 step and leaves -80. Each step is multiplied by the configured volume step.
    /// </summary>
    private async Task AdjustVolumeFromRollerAsync(int wheelDelta)
    {
        _volumeWheelRemainder += wheelDelta;
        int steps = _volumeWheelRemainder / 120;
        if (steps == 0) return;
        _volumeWheelRemainder -= steps * 120;
        if (_settings.Current.ReverseTaskbarVolumeDirection) steps *= -1;
        try { await _audio.AdjustMasterVolumeAsync(steps * _settings.Current.TaskbarWheelVolumeStep); }
        catch (Exception ex)
        { DiagnosticLog.Write("Roller volume adjustment failed.", ex); }
    }

    /// <summary>
    /// Capturing the mouse keeps move and button-up events coming even when the pointer leaves the
    /// meter during a drag. Marking the event handled stops it from reaching the roller behind.
    /// </summary>
    private void VolumeMeter_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        BeginFullscreenInteraction();
        _draggingVolume = true;
        _volumeDragMoved = false;
        _volumeDragStart = e.GetPosition(VolumeMeter);
        VolumeMeter.CaptureMouse();
        e.Handled = true;
    }

    private void VolumeMeter_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_draggingVolume || e.LeftButton != MouseButtonState.Pressed) return;
        var point = e.GetPosition(VolumeMeter);
        var travel = LineMeter ? Math.Abs(point.X - _volumeDragStart.X)
            : Math.Abs(point.Y - _volumeDragStart.Y);
        // A 2 px dead zone along the meter's axis separates a click from the start of a drag.
        if (!_volumeDragMoved && travel < 2) return;
        _volumeDragMoved = true;
        SetVolumeFromMeterPosition(point);
    }

    /// <summary>
    /// Losing capture for any reason ends the drag and the fullscreen interaction.
    /// </summary>
    private void VolumeMeter_LostMouseCapture(object? sender, MouseEventArgs e)
    {
        _draggingVolume = false;
        EndFullscreenInteraction();
    }

    private async void VolumeMeter_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The drag result is read before the flag is cleared. Releasing capture raises
        // LostMouseCapture, which ends the interaction as well.
        bool wasDragging = _draggingVolume && _volumeDragMoved; _draggingVolume = false;
        if (VolumeMeter.IsMouseCaptured) VolumeMeter.ReleaseMouseCapture();
        EndFullscreenInteraction();
        if (wasDragging)
        {
            SetVolumeFromMeterPosition(e.GetPosition(VolumeMeter));
            e.Handled = true;
            return;
        }
        // A click applies the user's configured click presets rather than
        // silently toggling mute state.
        int current = _audio.GetMasterVolumePercent();
        if (current < 0) return;
        // The click cycles presets. From 100 it goes to 0. With two presets, or at 50 and above,
        // it goes to 100, otherwise to 50. For example, 30 goes to 50 with three presets and to
        // 100 with two, and 70 goes to 100.
        int target = current >= 100 ? 0
            : _settings.Current.MeterClickPresetCount == 2 || current >= 50 ? 100 : 50;
        try { await _audio.SetMasterVolumeAsync(target); }
        catch (Exception ex)
        { DiagnosticLog.Write("Meter volume preset failed.", ex); }
    }

    private bool LineMeter => _settings.Current.VolumeMeterStyle == "Line";

    /// <summary>
    /// Maps a pointer position to a percent. The line meter grows left to right, and the bar meter
    /// bottom to top. For example, a 40 px tall bar clicked at y 10 gives 1 - 0.25 = 0.75, so 75%.
    /// </summary>
    private void SetVolumeFromMeterPosition(Point point)
    {
        if (VolumeMeter.ActualHeight <= 0 || VolumeMeter.ActualWidth <= 0) return;
        var fraction = LineMeter ? Math.Clamp(point.X / VolumeMeter.ActualWidth, 0, 1)
            : 1 - Math.Clamp(point.Y / VolumeMeter.ActualHeight, 0, 1);
        int percent = (int)Math.Round(100 * fraction);
        // Repeated positions with the same percent are ignored. Otherwise the newest value is
        // queued and a drain loop starts if none is running.
        if (_pendingDragVolume == percent) return;
        _pendingDragVolume = percent;
        if (!_settingDraggedVolume) _ = DrainDraggedVolumeAsync();
    }

    /// <summary>
    /// Sets volume to the newest dragged percent until the value stops changing, so fast drags send
    /// only the latest values. The finally block clears the queue so the next drag starts fresh,
    /// even after a failure.
    /// </summary>
    private async Task DrainDraggedVolumeAsync()
    {
        _settingDraggedVolume = true;
        try
        {
            int applied = -1;
            while (_pendingDragVolume >= 0 && _pendingDragVolume != applied)
            {
                applied = _pendingDragVolume;
                await _audio.SetMasterVolumeAsync(applied);
            }
        }
        catch (Exception ex)
        { DiagnosticLog.Write("Meter drag volume adjustment failed.", ex); }
        finally { _pendingDragVolume = -1; _settingDraggedVolume = false; }
    }

    /// <summary>
    /// Wheel input over the taskbar. During a corner reveal it behaves like the roller wheel.
    /// Otherwise whole notches are counted in a separate remainder and turned into volume steps.
    /// </summary>
    private async void HandleTaskbarVolumeWheel(int wheelDelta)
    {
        if (_fullscreenRevealVisible)
        {
            RecordFullscreenActivity();
            await AdjustVolumeFromRollerAsync(wheelDelta);
            return;
        }
        if (!_settings.Current.TaskbarWheelVolume || wheelDelta == 0)
            return;
        _taskbarWheelRemainder += wheelDelta;
        int steps = _taskbarWheelRemainder / 120;
        if (steps == 0)
            return;
        _taskbarWheelRemainder -= steps * 120;
        if (_settings.Current.ReverseTaskbarVolumeDirection)
            steps *= -1;
        // Prefer Windows' native volume popup and volume key repeatability.
        if (_settings.Current.ShowWindowsVolumePopup)
        {
            byte key = steps > 0 ? (byte)0xAF : (byte)0xAE; // VOLUME_UP/DOWN
            for (int i = 0; i < Math.Abs(steps); i++)
            {
                TaskbarNative.keybd_event(key, 0, 0, UIntPtr.Zero);
                TaskbarNative.keybd_event(key, 0, TaskbarNative.KEYEVENTF_KEYUP, UIntPtr.Zero);
            }
            return;
        }
        try
        {
            await _audio.AdjustMasterVolumeAsync(
                steps * _settings.Current.TaskbarWheelVolumeStep);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("Taskbar volume adjustment failed.", ex);
        }
    }

    /// <summary>
    /// Middle-click switches back to the remembered previous output if it is still listed. The
    /// event is marked handled whenever the feature is enabled and a previous device exists, even
    /// if that device is gone.
    /// </summary>
    private void Root_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle ||
            !_settings.Current.MiddleClickPreviousDevice) return;
        if (string.IsNullOrWhiteSpace(_previousDeviceId)) return;
        var index = _devices.Select((device, i) => new { device, i })
            .FirstOrDefault(x =>
                x.device.Id.Equals(_previousDeviceId, StringComparison.OrdinalIgnoreCase))?.i ?? -1;
        if (index >= 0) SwitchTo(index);
        e.Handled = true;
    }

    private void Previous_Click(object sender, RoutedEventArgs e) => SwitchRelative(-1);
    private void Next_Click(object sender, RoutedEventArgs e) => SwitchRelative(1);
    private void DeviceButton_Click(object sender, RoutedEventArgs e) => ShowDeviceMenu();
    private void Root_MouseRightButtonUp(object sender, MouseButtonEventArgs e) => ShowDeviceMenu();
    public void ShowTrayMenu() => ShowDeviceMenu(fromTray: true);
    /// <summary>
    /// Example: at 144 DPI the scale is 1.5. A cursor at (1500, 1080) with a working area that ends
    /// at 1040 gives the point (1000, 693.3).
    /// </summary>
    private static Rect TrayMenuAnchor()
    {
        var cursor = System.Windows.Forms.Cursor.Position;
        var screen = System.Windows.Forms.Screen.FromPoint(cursor);
        using var graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
        double scale = graphics.DpiX / 96.0;
        // PlacementRectangle is a logical rectangle. Tray icon positions are
        // physical pixels, and the working area bottom already excludes the
        // taskbar.
        var y = Math.Min(cursor.Y, screen.WorkingArea.Bottom);
        return new Rect(cursor.X / scale, y / scale, 0, 0);
    }

    /// <summary>
    /// Builds a fresh context menu each time. It lists outputs with the default checked, then
    /// roller, settings, Windows sound, refresh and exit actions. It is anchored to the roller, or
    /// to the cursor when opened from the tray.
    /// </summary>
    private void ShowDeviceMenu(bool fromTray = false)
    {
        // Asks for a device refresh and re-renders first, so the items reflect current devices as
        // far as the service already knows them.
        _audio.RequestRefresh();
        RefreshDevices();
        var menu = new ContextMenu
        {
            PlacementTarget = fromTray ? null : RootBorder,
            Placement = PlacementMode.Top,
            PlacementRectangle = fromTray ? TrayMenuAnchor() : Rect.Empty,
            StaysOpen = false,
            Style = (Style)FindResource("RollerContextMenu"),
            ItemContainerStyle = (Style)FindResource("RollerMenuItem")
        };
        if (_devices.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = "No active playback devices", IsEnabled = false });
        }
        else
        {
            for (int i = 0; i < _devices.Count; i++)
            {
                int index = i;
                var device = _devices[i];
                var item = new MenuItem
                {
                    Header = device.Name,
                    IsCheckable = true,
                    IsChecked = device.IsDefault
                };
                item.Click += (_, _) => SwitchTo(index);
                menu.Items.Add(item);
            }
        }
        menu.Items.Add(Separator());
        if (fromTray)
        {
            var showRoller = new MenuItem { Header = "Show Audio Roller" };
            showRoller.Click += (_, _) => ShowTemporary();
            menu.Items.Add(showRoller);
        }
        var settings = new MenuItem { Header = "Audio Roller settings…" };
        settings.Click += (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty);
        menu.Items.Add(settings);
        var windowsSound = new MenuItem { Header = "Windows sound settings" };
        windowsSound.Click += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo("ms-settings:sound") { UseShellExecute = true }); }
            catch { }
        };
        menu.Items.Add(windowsSound);
        var refresh = new MenuItem { Header = "Refresh devices" };
        refresh.Click += (_, _) => _audio.RequestRefresh();
        menu.Items.Add(refresh);
        menu.Items.Add(Separator());
        var exit = new MenuItem { Header = "Exit Audio Roller" };
        exit.Click += (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty);
        menu.Items.Add(exit);
        Separator Separator() => new Separator
        {
            Style = (Style)FindResource("RollerMenuSeparator")
        };
        menu.Opened += (_, _) =>
        {
            // The menu counts as protecting the reveal only when it opens during a fullscreen
            // corner reveal. Closing clears the flag.
            _fullscreenMenuOpen = _fullscreenRevealVisible;
            RecordFullscreenActivity();
            DiagnosticLog.Write("Device menu opened.");
        };
        var dismissTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(35)
        };
        // Every 35 ms the menu closes if any mouse button is down while the pointer is outside it,
        // so a click elsewhere always dismisses it.
        dismissTimer.Tick += (_, _) =>
        {
            if (System.Windows.Forms.Control.MouseButtons != System.Windows.Forms.MouseButtons.None
                && !menu.IsMouseOver)
                menu.IsOpen = false;
        };
        menu.Opened += (_, _) => dismissTimer.Start();
        menu.Closed += (_, _) =>
        {
            dismissTimer.Stop();
            _fullscreenMenuOpen = false;
            RecordFullscreenActivity();
            DiagnosticLog.Write("Device menu closed.");
        };
        menu.IsOpen = true;
    }

    /// <summary>
    /// Audio and settings events are posted to the UI thread, since their handlers touch controls.
    /// </summary>
    private void Audio_DevicesChanged(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(RefreshDevices);

    private void Audio_VolumeChanged(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(RenderVolume);

    private void Settings_SettingsChanged(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(ApplySettings);

    /// <summary>
    /// Only colour changes matter, and only while blending with the taskbar. The sampler cache is
    /// cleared before the re-apply so a new colour is read.
    /// </summary>
    private void SystemEvents_UserPreferenceChanged(object sender,
        UserPreferenceChangedEventArgs e)
    {
        if (_settings.Current.BlendWithTaskbar &&
            e.Category == UserPreferenceCategory.Color)
        {
            TaskbarColorSampler.Invalidate();
            Dispatcher.BeginInvoke(ApplySettings);
        }
    }
    /// <summary>
    /// Hotkey id 1 moves to the previous output, and every other id moves to the next.
    /// </summary>
    private void HandleHotkey(int id) => SwitchRelative(id == 1 ? -1 : 1);

    /// <summary>
    /// Session updates are posted to the UI thread. With no state, the header reads "Nothing
    /// playing", play/pause stays enabled so a click can send a media key, and the track buttons
    /// are disabled.
    /// </summary>
    private void Media_StateChanged(MediaSessionState? state) => Dispatcher.BeginInvoke(() =>
    {
        RenderMediaSessions();
        MediaHeaderText.Text = state == null ? "Nothing playing" : "Now playing";
        NowPlayingText.Text = state?.DisplayText ?? string.Empty;
        NowPlayingText.Visibility = state == null ? Visibility.Collapsed : Visibility.Visible;
        MediaSourceText.Text = state?.ApplicationName ?? string.Empty;
        // The single source name is hidden when several sessions exist, because the session list
        // names each one.
        MediaSourceText.Visibility = state == null || _media.Sessions.Count > 1
            ? Visibility.Collapsed : Visibility.Visible;
        PlayPauseGlyph.Text = state?.IsPlaying == true ? "\uE769" : "\uE768";
        // Centre the transport icon optically within its square button.
        PlayPauseGlyph.Margin = state?.IsPlaying == true
            ? new(0)
            : new(2, 0, 0, 0);
        PlayPauseButton.IsEnabled = state?.CanToggle ?? true;
        PreviousTrackButton.IsEnabled = state?.CanPrevious ?? false;
        NextTrackButton.IsEnabled = state?.CanNext ?? false;
        SetArtwork(state?.Artwork);
        ApplyMiniPlayerMode();
    });

    /// <summary>
    /// Shows the master volume as text and as the meter scale. An unavailable volume (-1) shows
    /// "--%" and an empty meter, and keeps the previous fill colour.
    /// </summary>
    private void RenderVolume()
    {
        int percent = _audio.GetMasterVolumePercent();
        VolumeText.Text = percent < 0 ? "--%" : $"{percent}%";
        VolumeFillScale.ScaleY = percent < 0 ? 0 : Math.Clamp(percent / 100.0, 0, 1);
        VolumeLineScale.ScaleX = VolumeFillScale.ScaleY;
        if (percent >= 0)
        {
            double fraction = Math.Clamp(percent / 100.0, 0, 1);
            var workingColor = _appearance.VolumeLevel.Color;
            // Below 50% the colour blends from a 35%-darkened base up to the base. Above 50% it
            // blends from the base toward a 30%-lightened base. For example, 25% is halfway
            // between the darkened colour and the base, and 100% is fully lightened.
            var color = fraction <= 0.5
                ? BlendMeterColor(BlendMeterColor(workingColor, Colors.Black, 0.35), workingColor, fraction * 2)
                : BlendMeterColor(workingColor, BlendMeterColor(workingColor, Colors.White, 0.3), (fraction - 0.5) * 2);
            var fillBrush = new SolidColorBrush(color);
            fillBrush.Freeze();
            VolumeFill.Background = fillBrush;
            VolumeLineFill.Background = fillBrush;
        }
        VolumeText.SetValue(AutomationProperties.NameProperty,
            percent < 0 ? "Volume unavailable" : $"Volume {percent} percent");
    }

    /// <summary>
    /// Linear blend per channel that always returns an opaque colour. For example, a red of 200
    /// blended 35% toward black gives 130.
    /// </summary>
    private static Color BlendMeterColor(Color from, Color to, double amount) => Color.FromRgb(
        (byte)Math.Round(from.R + (to.R - from.R) * amount),
        (byte)Math.Round(from.G + (to.G - from.G) * amount),
        (byte)Math.Round(from.B + (to.B - from.B) * amount));

    private void VolumeMeter_SizeChanged(object sender, SizeChangedEventArgs e) =>
        UpdateVolumeMeterGeometry();

    /// <summary>
    /// Builds a clip that squares off the left side of the meter fill and rounds its right corners
    /// to match VolumeTrack. The radius is the appearance radius minus the border, clamped to half
    /// the smaller dimension. A zero size skips the update until the next size change.
    /// </summary>
    private void UpdateVolumeMeterGeometry()
    {
        double width = VolumeMeter.ActualWidth;
        double height = VolumeMeter.ActualHeight;
        if (width <= 0 || height <= 0) return;
        double r = Math.Clamp(_appearance.Radius - _appearance.BorderWidth, 0, Math.Min(width, height) / 2);
        VolumeTrack.CornerRadius = new CornerRadius(0, r, r, 0);
        var fillMask = new StreamGeometry();
        using (var context = fillMask.Open())
        {
            context.BeginFigure(new Point(0, 0), isFilled: true, isClosed: true);
            context.LineTo(new Point(width - r, 0), isStroked: true, isSmoothJoin: false);
            if (r > 0) context.ArcTo(new Point(width, r), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
            context.LineTo(new Point(width, height - r), true, false);
            if (r > 0) context.ArcTo(new Point(width - r, height), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
            context.LineTo(new Point(0, height), true, false);
        }
        fillMask.Freeze();
        VolumeFillClip.Clip = fillMask;
    }

    /// <summary>
    /// Decodes album art into a 96 px wide frozen bitmap. With no bytes or any decode error, the
    /// artwork is hidden and its column collapses.
    /// </summary>
    private void SetArtwork(byte[]? bytes)
    {
        if (bytes == null || bytes.Length == 0)
        {
            ArtworkImage.Source = null;
            ArtworkBorder.Visibility = Visibility.Collapsed;
            ArtworkColumn.Width = new GridLength(0);
            return;
        }
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, so disposing the stream at the end of
            // this block does not affect the image.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.DecodePixelWidth = 96;
            image.StreamSource = stream;
            image.EndInit();
            image.Freeze();
            ArtworkImage.Source = image;
            ArtworkBorder.Visibility = Visibility.Visible;
            ArtworkColumn.Width = new GridLength(45);
        }
        catch
        {
            ArtworkImage.Source = null;
            ArtworkBorder.Visibility = Visibility.Collapsed;
            ArtworkColumn.Width = new GridLength(0);
        }
    }

    private async void PauseAll_Click(object sender, RoutedEventArgs e) => await _media.PauseAllAsync();

    /// <summary>
    /// Lists sessions only when there are several. Each row has a select button and a play/pause
    /// toggle that carry the session id in Tag, and the current session is highlighted. Pause-all
    /// appears when at least two sessions are playing.
    /// </summary>
    private void RenderMediaSessions()
    {
        MediaSessionsPanel.Children.Clear();
        MediaSessionsPanel.Visibility = _media.Sessions.Count > 1
            ? Visibility.Visible : Visibility.Collapsed;
        PauseAllButton.Visibility = _media.Sessions.Count(s => s.IsPlaying) >= 2
            ? Visibility.Visible : Visibility.Collapsed;
        MediaSourceText.Visibility = _media.Current == null || _media.Sessions.Count > 1
            ? Visibility.Collapsed : Visibility.Visible;
        if (_media.Sessions.Count <= 1) return;
        foreach (var session in _media.Sessions)
        {
            var row = new Grid { Height = 27, ClipToBounds = true };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            var select = new Button { Style = (Style)FindResource("MediaSourceButton"),
                Content = new TextBlock { Text = session.ApplicationName, TextTrimming = TextTrimming.CharacterEllipsis,
                    TextWrapping = TextWrapping.NoWrap, FontSize = 10, VerticalAlignment = VerticalAlignment.Center },
                Tag = session.Id };
            select.Click += (_, _) => _media.Select((string)select.Tag);
            var isPlaying = session.IsPlaying;
            var toggle = new Button { Style = (Style)FindResource("MediaSessionToggleButton"),
                Content = new TextBlock { Text = isPlaying ? "\uE769" : "\uE768", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets") },
                IsEnabled = session.CanToggle, Tag = session.Id };
            toggle.Click += async (_, _) => await _media.ToggleAsync((string)toggle.Tag);
            Grid.SetColumn(toggle, 1);
            row.Children.Add(select);
            row.Children.Add(toggle);
            MediaSessionsPanel.Children.Add(new Border
            {
                Child = row,
                Background = session.Id == _media.Current?.Id ? _appearance.Selection : Brushes.Transparent,
                CornerRadius = (CornerRadius)Resources["MediaRowRadius"],
                Margin = new Thickness(0, 0, 0, 1),
                ClipToBounds = true
            });
        }
    }

    /// <summary>
    /// Hides the roller while a fullscreen window is in front and starts corner monitoring. After
    /// fullscreen ends, it waits on a 100 ms timer before showing the roller again.
    /// </summary>
    private void EvaluateFullscreen()
    {
        bool fullscreen = _settings.Current.HideOverFullscreenApps && IsForegroundFullscreen();
        if (fullscreen)
        {
            _fullscreenExitTimer?.Stop();
            _hiddenForFullscreen = true;
            // During a corner reveal the roller stays shown. Otherwise both the popup and the
            // window are hidden.
            if (!_fullscreenRevealVisible && IsVisible)
            {
                // Hide the child popup too because it is a separate topmost window.
                HoverPopup.IsOpen = false;
                Hide();
            }
            StartFullscreenRevealMonitoring();
        }
        else if (_hiddenForFullscreen)
        {
            if (_fullscreenExitTimer == null)
            {
                _fullscreenExitTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(100)
                };
                _fullscreenExitTimer.Tick += (_, _) =>
                {
                    if (!_hiddenForFullscreen) { _fullscreenExitTimer.Stop(); return; }
                    // Never restore on a single stale foreground report.
                    if (IsForegroundFullscreen())
                    {
                        _fullscreenExitTimer.Stop();
                        DiagnosticLog.Write("Fullscreen exit cancelled; fullscreen again.");
                        return;
                    }
                    // Prefer restoring once Windows' taskbar is back beneath
                    // the roller; cap the wait so other cases still recover.
                    var waited = DateTime.UtcNow - _fullscreenExitStartedUtc;
                    if (!IsTaskbarUnderRoller() &&
                        waited < TimeSpan.FromSeconds(3))
                        return;

                    _fullscreenExitTimer.Stop();
                    DiagnosticLog.Write(
                        $"Fullscreen exit: showing roller after {waited.TotalMilliseconds:0} ms (taskbar back={IsTaskbarUnderRoller()}).");
                    _hiddenForFullscreen = false;
                    StopFullscreenRevealMonitoring();
                    if (_settings.Current.ShowTaskbarRoller)
                    {
                        ShowTemporary();
                        ApplyMiniPlayerMode();
                        _positioner.StabilizeReposition();
                    }
                };
            }
            // The start time is set only when the timer is idle, so repeated foreground changes do
            // not keep extending the wait.
            if (!_fullscreenExitTimer.IsEnabled)
            {
                _fullscreenExitStartedUtc = DateTime.UtcNow;
                DiagnosticLog.Write("Fullscreen ended; waiting for taskbar before showing roller.");
                _fullscreenExitTimer.Start();
            }
        }
    }

    /// <summary>
    /// For taskbar placements, the taskbar counts as back when the window at the centre of the
    /// roller's rectangle has the taskbar or the roller as its root. Other placements, and corner
    /// reveals, just wait 400 ms.
    /// </summary>
    private bool IsTaskbarUnderRoller()
    {
        // Outside the taskbar, or while revealed from the corner, only wait a
        // short grace period.
        if (!TaskbarPositionService.IsInTaskbar(_settings.Current.Placement) ||
            _fullscreenRevealVisible)
            return DateTime.UtcNow - _fullscreenExitStartedUtc
                > TimeSpan.FromMilliseconds(400);
        var hwnd = new WindowInteropHelper(this).Handle;
        var tray = TaskbarNative.FindWindow("Shell_TrayWnd", null);
        if (tray == IntPtr.Zero ||
            !TaskbarNative.GetWindowRect(hwnd, out var rect)) return false;
        var point = new TaskbarNative.POINT
        {
            X = (rect.Left + rect.Right) / 2,
            Y = (rect.Top + rect.Bottom) / 2
        };
        var hit = TaskbarNative.WindowFromPoint(point);
        var root = TaskbarNative.GetAncestor(hit, TaskbarNative.GA_ROOT);
        return root == tray || root == hwnd;
    }

    /// <summary>
    /// The corner watcher runs only when corner reveal is enabled, and it is stopped otherwise.
    /// </summary>
    private void StartFullscreenRevealMonitoring()
    {
        if (_settings.Current.RevealInFullscreenFromCorner)
        {
            _fullscreenRevealWatchTimer.Start();
            return;
        }
        _fullscreenRevealWatchTimer.Stop();
    }

    /// <summary>
    /// Resets all reveal state, stops wheel capture and the watcher, cancels any fade, and restores
    /// the configured placement.
    /// </summary>
    private void StopFullscreenRevealMonitoring()
    {
        _taskbarWheel.SetCaptureAll(false);
        _fullscreenRevealWatchTimer.Stop();
        CancelFullscreenFadeOut();
        _fullscreenRevealVisible = false;
        _fullscreenInteractionActive = false;
        _fullscreenMenuOpen = false;
        _fullscreenLastPointerX = int.MinValue;
        _fullscreenLastPointerY = int.MinValue;
        _positioner.Placement = _settings.Current.Placement;
    }

    /// <summary>
    /// Each poll stops itself when monitoring no longer applies and hands back to
    /// EvaluateFullscreen once the foreground is no longer fullscreen. Otherwise it updates
    /// activity and lets FullscreenRevealPolicy decide whether to show or hide the reveal.
    /// </summary>
    private void WatchFullscreenRevealZone()
    {
        if (!_hiddenForFullscreen || !_settings.Current.RevealInFullscreenFromCorner)
        {
            _fullscreenRevealWatchTimer.Stop();
            return;
        }
        if (!IsForegroundFullscreen())
        {
            EvaluateFullscreen();
            return;
        }

        if (!TaskbarNative.GetCursorPos(out var point)) return;
        bool cursorMoved = point.X != _fullscreenLastPointerX ||
            point.Y != _fullscreenLastPointerY;
        _fullscreenLastPointerX = point.X;
        _fullscreenLastPointerY = point.Y;
        bool activationZone = IsPointerInFullscreenActivationZone(point);
        bool cursorOverControls = _fullscreenRevealVisible && CursorOverRollerOrPopup();
        // Activity is recorded only when the cursor moved, and only inside the activation zone or
        // over the revealed controls.
        if (cursorMoved && (activationZone || cursorOverControls))
            RecordFullscreenActivity();
        // An interaction ends once no mouse button is down and no meter drag is running, so a
        // release outside the window does not keep the reveal pinned.
        if (_fullscreenInteractionActive &&
            System.Windows.Forms.Control.MouseButtons == System.Windows.Forms.MouseButtons.None &&
            !_draggingVolume)
            EndFullscreenInteraction();
        bool protectedByInteraction = _fullscreenInteractionActive ||
            _draggingVolume || _fullscreenMenuOpen;
        if (protectedByInteraction) RecordFullscreenActivity();

        var action = FullscreenRevealPolicy.Decide(_fullscreenRevealVisible,
            cursorMoved, activationZone, cursorOverControls,
            protectedByInteraction, _fullscreenLastActivityUtc,
            DateTime.UtcNow, TimeSpan.FromSeconds(
                _settings.Current.FullscreenRevealSeconds));
        if (action == FullscreenRevealAction.Show)
            ShowFullscreenReveal();
        else if (action == FullscreenRevealAction.Hide)
            HideFullscreenReveal();
    }

    /// <summary>
    /// Limits the zone check to the monitor of the foreground window. Points outside it, or a
    /// failed monitor lookup, never count.
    /// </summary>
    private static bool IsPointerInFullscreenActivationZone(TaskbarNative.POINT point)
    {
        var foreground = TaskbarNative.GetForegroundWindow();
        var info = new TaskbarNative.MONITORINFO
        {
            Size = Marshal.SizeOf<TaskbarNative.MONITORINFO>()
        };
        if (foreground == IntPtr.Zero ||
            !TaskbarNative.GetMonitorInfo(
                TaskbarNative.MonitorFromWindow(
                    foreground, TaskbarNative.MONITOR_DEFAULTTONEAREST),
                ref info))
        {
            return false;
        }

        var monitorBounds = info.Monitor;
        if (point.X < monitorBounds.Left || point.X >= monitorBounds.Right ||
            point.Y < monitorBounds.Top || point.Y >= monitorBounds.Bottom)
            return false;
        return FullscreenRevealPolicy.IsInActivationZone(
            point.X, point.Y, monitorBounds.Left, monitorBounds.Top,
            monitorBounds.Width, monitorBounds.Height);
    }

    /// <summary>
    /// Shows the roller at the FullscreenRight placement and captures all wheel input for volume.
    /// Any fade in progress is cancelled first.
    /// </summary>
    private void ShowFullscreenReveal()
    {
        if (!_settings.Current.ShowTaskbarRoller) return;
        DiagnosticLog.Write($"Fullscreen reveal shown; foreground {DescribeWindow(TaskbarNative.GetForegroundWindow())}.");
        CancelFullscreenFadeOut();
        _fullscreenRevealVisible = true;
        _taskbarWheel.SetCaptureAll(true);
        _positioner.Placement = "FullscreenRight";
        ShowTemporary();
        RecordFullscreenActivity();
    }

    /// <summary>
    /// Builds a class and process description for the diagnostic log. The process name stays "?"
    /// when the lookup fails.
    /// </summary>
    private static string DescribeWindow(IntPtr hwnd)
    {
        var className = new System.Text.StringBuilder(64);
        TaskbarNative.GetClassName(hwnd, className, className.Capacity);
        TaskbarNative.GetWindowThreadProcessId(hwnd, out uint pid);
        string process = "?";
        try { using var p = Process.GetProcessById((int)pid); process = p.ProcessName; }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { }
        return $"class={className} process={process}";
    }

    /// <summary>
    /// Ignored unless a reveal is visible. Any activity also cancels a running fade-out and
    /// restores full opacity.
    /// </summary>
    private void RecordFullscreenActivity()
    {
        if (!_fullscreenRevealVisible) return;
        CancelFullscreenFadeOut();
        _fullscreenLastActivityUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Fades the revealed roller out over 180 ms and then hides it. Nothing happens while the user
    /// is interacting, dragging or has the menu open.
    /// </summary>
    private void HideFullscreenReveal()
    {
        if (!_hiddenForFullscreen || !_fullscreenRevealVisible ||
            _fullscreenFadeOutActive || _fullscreenInteractionActive ||
            _draggingVolume || _fullscreenMenuOpen)
            return;
        _fullscreenFadeOutActive = true;
        var fadeOut = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(180))
        {
            FillBehavior = FillBehavior.Stop
        };
        // A cancelled fade clears the flag, so a completion that arrives later is ignored.
        // FillBehavior.Stop lets the opacity be reset to 1 before hiding, so the next show is not
        // transparent.
        fadeOut.Completed += (_, _) =>
        {
            if (!_fullscreenFadeOutActive) return;
            _fullscreenFadeOutActive = false;
            Opacity = 1;
            _taskbarWheel.SetCaptureAll(false);
            HoverPopup.IsOpen = false;
            if (IsVisible) Hide();
            _fullscreenRevealVisible = false;
            _positioner.Placement = _settings.Current.Placement;
        };
        BeginAnimation(OpacityProperty, fadeOut, HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Returns early when no fade is running and the opacity is already full. Otherwise it removes
    /// the animation and restores full opacity.
    /// </summary>
    private void CancelFullscreenFadeOut()
    {
        if (!_fullscreenFadeOutActive && Opacity >= 1) return;
        _fullscreenFadeOutActive = false;
        BeginAnimation(OpacityProperty, null);
        Opacity = 1;
    }

    private void FullscreenInteraction_MouseDown(object sender, MouseButtonEventArgs e)
        => BeginFullscreenInteraction();

    private void FullscreenInteraction_MouseUp(object sender, MouseButtonEventArgs e)
        => EndFullscreenInteraction();

    private void BeginFullscreenInteraction()
    {
        if (!_fullscreenRevealVisible) return;
        _fullscreenInteractionActive = true;
        RecordFullscreenActivity();
    }

    private void EndFullscreenInteraction()
    {
        if (!_fullscreenRevealVisible) return;
        _fullscreenInteractionActive = false;
        RecordFullscreenActivity();
    }

    /// <summary>
    /// Ignores the startup foreground window until it changes or the startup timer clears it. The
    /// first other foreground clears it for good before evaluating fullscreen state.
    /// </summary>
    private void HandleForegroundChanged()
    {
        var foreground = TaskbarNative.GetForegroundWindow();
        if (_startupForegroundWindow != IntPtr.Zero &&
            foreground == _startupForegroundWindow)
            return;
        _startupForegroundWindow = IntPtr.Zero;
        EvaluateFullscreen();
    }

    /// <summary>
    /// A window counts as fullscreen when it is not the roller, the taskbar or one of the listed
    /// shell surfaces, has no caption or sizing frame, and covers its monitor within 2 px. A window
    /// spanning -1..1921 on a 0..1920 monitor qualifies, and a maximised window with a caption does
    /// not.
    /// </summary>
    private bool IsForegroundFullscreen()
    {
        var foreground = TaskbarNative.GetForegroundWindow();
        if (foreground == IntPtr.Zero ||
            foreground == new WindowInteropHelper(this).Handle ||
            foreground == TaskbarNative.FindWindow("Shell_TrayWnd", null) ||
            !TaskbarNative.GetWindowRect(foreground, out var rect))
            return false;
        var className = new System.Text.StringBuilder(64);
        TaskbarNative.GetClassName(foreground, className, className.Capacity);
        if (className.ToString() is "Progman" or "WorkerW" or
            "Shell_SecondaryTrayWnd" or "MultitaskingViewFrame" or
            "XamlExplorerHostIslandWindow")
            return false;

        long style = TaskbarNative.GetWindowLongPtr(
            foreground, TaskbarNative.GWL_STYLE).ToInt64();
        if ((style & TaskbarNative.WS_CAPTION) != 0 || (style & TaskbarNative.WS_THICKFRAME) != 0)
            return false;

        var monitor = TaskbarNative.MonitorFromWindow(
            foreground, TaskbarNative.MONITOR_DEFAULTTONEAREST);
        var info = new TaskbarNative.MONITORINFO
        {
            Size = Marshal.SizeOf<TaskbarNative.MONITORINFO>()
        };
        if (!TaskbarNative.GetMonitorInfo(monitor, ref info)) return false;
        const int tolerance = 2;
        return rect.Left <= info.Monitor.Left + tolerance &&
            rect.Top <= info.Monitor.Top + tolerance &&
            rect.Right >= info.Monitor.Right - tolerance &&
            rect.Bottom >= info.Monitor.Bottom - tolerance;
    }

    /// <summary>
    /// Any hide that happens outside an exit or fullscreen hiding is undone through ShowTemporary
    /// while the roller is enabled.
    /// </summary>
    private void RollerWindow_IsVisibleChanged(
        object sender, DependencyPropertyChangedEventArgs e)
    {
        DiagnosticLog.Write(
            $"Roller visibility={e.NewValue}; enabled={_settings.Current.ShowTaskbarRoller}.");
        // Any hide before an explicit Exit is unexpected for a taskbar utility,
        // so restore it through the normal placement-aware path.
        if (e.NewValue is false && !_allowClose &&
            !_hiddenForFullscreen && _settings.Current.ShowTaskbarRoller)
            Dispatcher.BeginInvoke(ShowTemporary);
    }

    /// <summary>
    /// Until AllowCloseAndClose sets the flag, closing is cancelled, and the roller is re-shown or
    /// hidden according to the setting. A real close removes every subscription made in the
    /// constructor, stops the timers and disposes the services.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        DiagnosticLog.Write($"Roller closing; explicit={_allowClose}.");
        if (!_allowClose)
        {
            e.Cancel = true;
            if (_settings.Current.ShowTaskbarRoller)
                Dispatcher.BeginInvoke(ShowTemporary);
            else
                Hide();
            return;
        }
        IsVisibleChanged -= RollerWindow_IsVisibleChanged;
        _audio.DevicesChanged -= Audio_DevicesChanged;
        _audio.DefaultDeviceChanged -= Audio_DevicesChanged;
        _audio.VolumeChanged -= Audio_VolumeChanged;
        _settings.SettingsChanged -= Settings_SettingsChanged;
        SystemEvents.UserPreferenceChanged -= SystemEvents_UserPreferenceChanged;
        _positioner.MouseWheel -= HandleMouseWheel;
        _positioner.HotkeyPressed -= HandleHotkey;
        _positioner.ForegroundChanged -= HandleForegroundChanged;
        _taskbarWheel.Wheel -= HandleTaskbarVolumeWheel;
        _hoverCloseTimer.Stop();
        _batteryTimer.Stop();
        _fullscreenExitTimer?.Stop();
        StopFullscreenRevealMonitoring();
        _media.StateChanged -= Media_StateChanged;
        _media.Dispose();
        _taskbarWheel.Dispose();
        _positioner.Dispose();
        base.OnClosing(e);
    }

    /// <summary>
    /// The flag is set before Close, so OnClosing lets the close go through and the switch loop and
    /// restore handlers stop.
    /// </summary>
    public void AllowCloseAndClose()
    {
        _allowClose = true;
        Close();
    }
}
