/*
 * Shows a notification-area icon whose tooltip names the default playback device, and forwards
 * left and right clicks to the roller window. Audio device and settings events queue their tooltip
 * and visibility updates on the roller's dispatcher. A first-run balloon can open settings when
 * clicked. Dispose detaches every subscribed handler and releases the icon.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using AudioRoller.Models;
using AudioRoller.Views;

namespace AudioRoller.Services;

public sealed class TrayIconService : IDisposable
{
    private readonly AudioDeviceService _audio;
    private readonly RollerWindow _roller;
    private readonly SettingsService _settings;
    private readonly Action _showSettings;
    private readonly Action _exit;
    private readonly Icon _appIcon;
    private readonly NotifyIcon _notifyIcon;
    private bool _disposed;

    public TrayIconService(
        AudioDeviceService audio,
        RollerWindow roller,
        SettingsService settings,
        Action showSettings,
        Action exit)
    {
        _audio = audio;
        _roller = roller;
        _settings = settings;
        _showSettings = showSettings;
        _exit = exit;

        _appIcon = LoadAppIcon();
        _notifyIcon = new NotifyIcon
        {
            Text = BuildTooltip(),
            Icon = _appIcon,
            Visible = _settings.Current.ShowTrayIcon,
        };
        _notifyIcon.MouseClick += OnMouseClick;
        _audio.DefaultDeviceChanged += OnDefaultChanged;
        // Both a new default device and a changed device list rebuild the tooltip.
        _audio.DevicesChanged += OnDefaultChanged;
        _settings.SettingsChanged += Settings_SettingsChanged;
    }

    private void OnMouseClick(object? sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            DiagnosticLog.Write("Tray left click.");
            // A left click toggles the roller and a right click opens its menu, both on the
            // roller's UI thread.
            _roller.Dispatcher.BeginInvoke(new Action(() => _roller.ToggleFromTray()));
        }
        else if (e.Button == MouseButtons.Right)
        {
            _roller.Dispatcher.BeginInvoke(new Action(() => _roller.ShowTrayMenu()));
        }
    }

    private void ShowRoller()
    {
        _roller.Dispatcher.BeginInvoke(new Action(() => _roller.ShowTemporary()));
    }

    private void OnDefaultChanged(object? sender, EventArgs e)
    {
        _roller.Dispatcher.BeginInvoke(new Action(() => _notifyIcon.Text = BuildTooltip()));
    }

    private void Settings_SettingsChanged(object? sender, EventArgs e)
    {
        _roller.Dispatcher.BeginInvoke(new Action(() =>
        {
            _notifyIcon.Visible = _settings.Current.ShowTrayIcon;
            _notifyIcon.Text = BuildTooltip();
        }));
    }

    private string BuildTooltip()
    {
        try
        {
            var name = _audio.GetDefaultPlaybackDevice()?.Name ?? "No playback device";
            var tooltip = $"Audio Roller — {name}";
            // Keeps the tooltip within 63 characters; longer text is cut to 60 characters plus
            // "...", which totals 63.
            return tooltip.Length <= 63 ? tooltip : tooltip[..60] + "...";
        }
        catch
        {
            // If the device can't be read, the tooltip falls back to the bare app name.
            return "Audio Roller";
        }
    }

    private static Icon LoadAppIcon()
    {
        // NotifyIcon needs a System.Drawing.Icon (not WPF's ImageSource).
        var resource = System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/audio-roller.ico"));
        if (resource?.Stream == null)
            return (Icon)SystemIcons.Information.Clone();
        using var stream = resource.Stream;
        // Picks the small-icon size image from the .ico, which is the size the notification area
        // uses.
        return new Icon(stream, SystemInformation.SmallIconSize);
    }

    public void ShowFirstRunHint()
    {
        // Shows nothing after Dispose or while the icon is hidden.
        if (_disposed || !_notifyIcon.Visible)
            return;
        _notifyIcon.BalloonTipClicked += (_, _) =>
            _roller.Dispatcher.BeginInvoke(_showSettings);
        _notifyIcon.ShowBalloonTip(
            10000,
            "Hey, welcome to Audio Roller 👋",
            "It lives on your taskbar. Click a device to switch, scroll the taskbar for volume, right-click for settings. Click here to set it up your way.",
            ToolTipIcon.None);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _audio.DefaultDeviceChanged -= OnDefaultChanged;
        _audio.DevicesChanged -= OnDefaultChanged;
        _settings.SettingsChanged -= Settings_SettingsChanged;
        _notifyIcon.MouseClick -= OnMouseClick;
        // Hiding the icon before disposing removes it from the notification area.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _appIcon.Dispose();
    }
}
