/*
 * Starts the tray app: loads settings, syncs the start-with-Windows setting, builds the audio
 * service, the roller window and the tray icon, shows the roller and starts an update check. The
 * roller and the tray both send their settings and exit requests to ShowSettings and
 * ExitApplication. Those two share the _exiting flag and the single settings-window reference.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using AudioRoller.Services;
using AudioRoller.Views;

namespace AudioRoller;

public partial class App : Application
{
    private SettingsService? _settings;
    private StartupService? _startup;
    private AudioDeviceService? _audio;
    private RollerWindow? _roller;
    private TrayIconService? _tray;
    private UpdateCheckService? _updates;
    private SettingsWindow? _settingsWindow;
    private bool _exiting;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var settings = _settings = new SettingsService();
        // Checked before anything saves settings, so a missing settings file marks the first
        // launch.
        var firstRun = !File.Exists(settings.SettingsPath);
        _startup = new StartupService();
        // A failure here is logged and startup goes on.
        try { _startup.Synchronize(settings.Current.StartWithWindows); }
        catch (Exception ex) { DiagnosticLog.Write("Start with Windows could not be updated.", ex); }

        _audio = new AudioDeviceService();
        var roller = _roller = new RollerWindow(_audio, settings);
        roller.SettingsRequested += (_, _) => ShowSettings();
        roller.ExitRequested += (_, _) => ExitApplication();
        _tray = new TrayIconService(_audio, roller, settings, ShowSettings, ExitApplication);
        roller.Show();

        // Falls back to 1.0.0 when the assembly carries no version.
        var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
        var updates = _updates = new UpdateCheckService(new HttpClient(), UpdateCheckService.FeedUrl,
            Path.Combine(Path.GetDirectoryName(settings.SettingsPath)!, "update-check.json"),
            version, () => DateTimeOffset.Now);
        roller.RefreshUpdateNotice(updates);
        // The refresh is queued onto the roller's dispatcher, so it runs on the window's thread
        // whichever thread raises Changed.
        updates.Changed += (_, _) => roller.Dispatcher.BeginInvoke(() => roller.RefreshUpdateNotice(updates));
        // Not awaited, so startup does not wait on the network.
        _ = updates.CheckAsync();

        if (firstRun)
        {
            settings.Save(settings.Current.Clone());
            _tray.ShowFirstRunHint();
        }
    }

    private void ShowSettings()
    {
        if (_exiting)
            return;
        // Only one settings window exists; a second request restores and focuses it.
        if (_settingsWindow != null)
        {
            if (_settingsWindow.WindowState == WindowState.Minimized)
                _settingsWindow.WindowState = WindowState.Normal;
            _settingsWindow.Activate();
            return;
        }
        _settingsWindow = new SettingsWindow(_settings!, _startup!, _audio!, _updates!);
        _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        _settingsWindow.Show();
        _settingsWindow.Activate();
    }

    private void ExitApplication()
    {
        // Makes exit run once, and ShowSettings checks the same flag so no window opens
        // mid-shutdown.
        if (_exiting)
            return;
        _exiting = true;
        _tray?.Dispose();
        _updates?.Dispose();
        _audio?.Dispose();
        _roller?.AllowCloseAndClose();
        Shutdown();
    }
}
