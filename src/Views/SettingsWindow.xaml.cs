/*
 * Runs the settings dialog, where the user edits a cloned copy of the current AppSettings bound as
 * DataContext, plus two editable lists of playback and recording devices. Device rows are built
 * from the saved id lists and dictionaries on load, and on save they are written back into the
 * clone, which is then handed to SettingsService, and start-with-Windows is synchronized. The
 * dialog also shows which hotkeys failed to register and the update-check state, refreshing both
 * when their Changed events fire.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AudioRoller.Models;
using AudioRoller.Services;
using Microsoft.Win32;

namespace AudioRoller.Views;

public partial class SettingsWindow : Window
{
    private readonly SettingsService _settings;
    private readonly StartupService _startup;
    private readonly AudioDeviceService _audio;
    private readonly UpdateCheckService _updates;
    /// <summary>
    /// These collections are bound once as ItemsSource and then cleared and refilled on every
    /// reload, so the list bindings never need to be reset.
    /// </summary>
    private readonly ObservableCollection<DeviceRow> _outputs = [];
    private readonly ObservableCollection<DeviceRow> _microphones = [];

    public SettingsWindow(SettingsService settings, StartupService startup, AudioDeviceService audio, UpdateCheckService updates)
    {
        InitializeComponent();
        _settings = settings;
        _startup = startup;
        _audio = audio;
        _updates = updates;
        DesignBox.ItemsSource = RollerAppearance.Designs;
        PlacementBox.ItemsSource = new[] { "TaskbarAuto", "Taskbar", "TaskbarLeft", "AboveTray", "TopLeft", "TopCenter", "TopRight", "BottomLeft", "BottomCenter", "BottomRight" };
        MiniPlayerModeBox.ItemsSource = new[] { "AutoHide", "MediaActive", "Pinned" };
        MeterStyleBox.ItemsSource = new[] { "Fill", "Line" };
        WheelStepBox.ItemsSource = new[] { 1, 2, 5 };
        PresetCountBox.ItemsSource = new[] { 2, 3 };
        OutputList.ItemsSource = _outputs;
        MicrophoneList.ItemsSource = _microphones;
        HotkeyStatus.Changed += HotkeyStatus_Changed;
        _updates.Changed += Updates_Changed;
        // Detaches both handlers when the window closes, so later Changed events no longer call
        // into a closed window.
        Closed += (_, _) =>
        {
            HotkeyStatus.Changed -= HotkeyStatus_Changed;
            _updates.Changed -= Updates_Changed;
        };
        LoadSettings();
        RefreshHotkeyStatus();
        RefreshUpdates();
    }

    private void LoadSettings()
    {
        // Editing a clone means nothing reaches the live settings until Save; closing without
        // saving discards the edits.
        var settings = _settings.Current.Clone();
        DataContext = settings;
        // Device ids are matched against the saved lists ignoring case, so a saved id whose case
        // differs from the device's still applies.
        LoadRows(_outputs, OutputsUnavailableText, () => AppSettings.OrderDevices(_audio.GetPlaybackDevices(), settings.OutputDeviceOrder),
            device => new DeviceRow(device.Id, device.Name)
            {
                Show = !settings.ExcludedDeviceIds.Contains(device.Id, StringComparer.OrdinalIgnoreCase),
                Skip = settings.RotationExcludedDeviceIds.Contains(device.Id, StringComparer.OrdinalIgnoreCase),
                ShowConnection = settings.OutputShowConnectionDeviceIds.Contains(device.Id, StringComparer.OrdinalIgnoreCase),
                Label = settings.OutputDeviceLabels.GetValueOrDefault(device.Id) ?? string.Empty,
                Badge = DeviceBadgePresets.Find(settings.OutputDeviceBadges.GetValueOrDefault(device.Id)),
                CustomIconPath = settings.OutputCustomIconPaths.GetValueOrDefault(device.Id)
            });
        LoadRows(_microphones, MicrophonesUnavailableText, () => AppSettings.OrderDevices(_audio.GetRecordingDevices(), settings.MicrophoneDeviceOrder),
            device => new DeviceRow(device.Id, device.Name)
            {
                Show = !settings.ExcludedRecordingDeviceIds.Contains(device.Id, StringComparer.OrdinalIgnoreCase),
                Label = settings.MicrophoneShortNames.GetValueOrDefault(device.Id) ?? string.Empty,
                Badge = DeviceBadgePresets.Find(settings.MicrophoneBadges.GetValueOrDefault(device.Id)),
                CustomIconPath = settings.MicrophoneCustomIconPaths.GetValueOrDefault(device.Id)
            });
    }

    private static void LoadRows(ObservableCollection<DeviceRow> rows, TextBlock unavailable,
        Func<AudioDevice[]> read, Func<AudioDevice, DeviceRow> toRow)
    {
        // Clearing first keeps a reload after Save from duplicating rows; if listing fails, the
        // list stays empty and the unavailable text is shown instead.
        rows.Clear();
        try
        {
            foreach (var device in read())
                rows.Add(toRow(device));
            unavailable.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            DiagnosticLog.Write("Settings could not list the audio devices.", ex);
            unavailable.Visibility = Visibility.Visible;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        var settings = (AppSettings)DataContext;
        settings.ExcludedDeviceIds = Apply(settings.ExcludedDeviceIds, _outputs, row => !row.Show);
        settings.RotationExcludedDeviceIds = Apply(settings.RotationExcludedDeviceIds, _outputs, row => row.Skip);
        settings.OutputShowConnectionDeviceIds = Apply(settings.OutputShowConnectionDeviceIds, _outputs, row => row.ShowConnection);
        Apply(settings.OutputDeviceLabels, _outputs, row => row.Label);
        // Choosing the Auto badge maps to null, which the dictionary overload treats as blank and
        // removes the entry.
        Apply(settings.OutputDeviceBadges, _outputs, row => row.Badge.Key == "Auto" ? null : row.Badge.Key);
        Apply(settings.OutputCustomIconPaths, _outputs, row => row.CustomIconPath);
        settings.OutputDeviceOrder = MergeOrder(settings.OutputDeviceOrder, _outputs);
        settings.ExcludedRecordingDeviceIds = Apply(settings.ExcludedRecordingDeviceIds, _microphones, row => !row.Show);
        Apply(settings.MicrophoneShortNames, _microphones, row => row.Label);
        Apply(settings.MicrophoneBadges, _microphones, row => row.Badge.Key == "Auto" ? null : row.Badge.Key);
        Apply(settings.MicrophoneCustomIconPaths, _microphones, row => row.CustomIconPath);
        settings.MicrophoneDeviceOrder = MergeOrder(settings.MicrophoneDeviceOrder, _microphones);
        try
        {
            // If writing fails, the method returns here, so start-with-Windows is not synchronized
            // and the rows are not reloaded.
            _settings.Save(settings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Write("Settings could not be saved.", ex);
            StatusText.Text = "Settings could not be saved: " + ex.Message;
            return;
        }
        try
        {
            // Saving has already succeeded at this point, so a startup failure is only reported,
            // not rolled back.
            _startup.Synchronize(settings.StartWithWindows);
            StatusText.Text = "Saved.";
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("Start with Windows could not be updated.", ex);
            StatusText.Text = "Saved, but starting with Windows could not be updated: " + ex.Message;
        }
        // Reloads from the service's current settings, giving a fresh clone so further edits don't
        // touch the object just saved.
        LoadSettings();
    }

    // Listed ids are saved in the rows' order; ids of devices that are not listed keep their slots.
    private static string[] MergeOrder(string[] saved, IEnumerable<DeviceRow> rows)
    {
        // Example: saved [A, B, C] with rows [C, D, A] passes [A, B, C, D] as the first argument
        // and [C, D, A] as the listed order.
        var listed = rows.Select(row => row.Id).ToList();
        return AppSettings.MergeDeviceOrder([.. saved, .. listed.Except(saved, StringComparer.OrdinalIgnoreCase)], listed);
    }

    // Ids of devices that are not listed keep their saved state.
    private static string[] Apply(string[] ids, IEnumerable<DeviceRow> rows, Func<DeviceRow, bool> included)
    {
        var listed = rows.ToList();
        // Example for the hidden list (included = !Show): ids [X, A], rows A hidden and B shown
        // gives [X, A]; X is unlisted and kept, the old A is dropped and re-added because A is
        // hidden.
        return ids.Where(id => !listed.Any(row => row.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
            .Concat(listed.Where(included).Select(row => row.Id))
            .ToArray();
    }

    /// <summary>
    /// Edits the dictionary in place; entries for devices not in the rows are left untouched.
    /// </summary>
    private static void Apply(Dictionary<string, string> values, IEnumerable<DeviceRow> rows, Func<DeviceRow, string?> value)
    {
        foreach (var row in rows)
        {
            // Blank or whitespace-only values remove the device's entry; other values are stored
            // without trimming.
            if (string.IsNullOrWhiteSpace(value(row)))
                values.Remove(row.Id);
            else
                values[row.Id] = value(row)!;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void ChooseIcon_Click(object sender, RoutedEventArgs e)
    {
        // The filter limits the dialog to PNG and JPEG images; cancelling it leaves the icon
        // unchanged.
        var dialog = new OpenFileDialog { Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg" };
        if (dialog.ShowDialog(this) == true)
            SetIcon(sender, dialog.FileName);
    }

    private void ClearIcon_Click(object sender, RoutedEventArgs e) => SetIcon(sender, null);

    private void SetIcon(object sender, string? path)
    {
        var (rows, row) = RowOf(sender);
        row.CustomIconPath = path;
        // DeviceRow raises no property-change notifications, so replacing the item with a copy
        // makes the list raise a replace change and redraw CustomIconText.
        rows[rows.IndexOf(row)] = row with { };
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e) => Move(sender, -1);

    private void MoveDown_Click(object sender, RoutedEventArgs e) => Move(sender, 1);

    private void Move(object sender, int delta)
    {
        var (rows, row) = RowOf(sender);
        var index = rows.IndexOf(row);
        // Moves past either end are ignored: index 0 with delta -1 gives -1 and does nothing.
        if (index + delta >= 0 && index + delta < rows.Count)
            rows.Move(index, index + delta);
    }

    private (ObservableCollection<DeviceRow> Rows, DeviceRow Row) RowOf(object sender)
    {
        // The sender is a button inside the row's item template, so its DataContext is the row.
        var row = (DeviceRow)((FrameworkElement)sender).DataContext;
        // DeviceRow is a record, so Contains and IndexOf compare rows by value; rows stay distinct
        // because each carries its own device Id.
        return (_outputs.Contains(row) ? _outputs : _microphones, row);
    }

    /// <summary>
    /// Queues the refresh on the window's dispatcher so it runs on the UI thread, whichever thread
    /// raised the event.
    /// </summary>
    private void HotkeyStatus_Changed(object? sender, EventArgs e) => Dispatcher.BeginInvoke(RefreshHotkeyStatus);

    private void RefreshHotkeyStatus()
    {
        var failed = HotkeyStatus.Failed;
        HotkeyFailedText.Text = "These hotkeys could not be registered (another app may own them): " + string.Join(", ", failed);
        // The text is always rebuilt but shown only when at least one hotkey failed.
        HotkeyFailedText.Visibility = failed.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Updates_Changed(object? sender, EventArgs e) => Dispatcher.BeginInvoke(RefreshUpdates);

    private void RefreshUpdates()
    {
        LastCheckText.Text = _updates.LastSuccessfulCheck is { } last
            ? $"Last checked: {last.ToLocalTime():g}"
            : "Not checked yet.";
        UpdateAvailablePanel.Visibility = _updates.NoticeVisible ? Visibility.Visible : Visibility.Collapsed;
        // Available may be null, leaving the version blank, but the panel is visible only when
        // NoticeVisible is true.
        UpdateAvailableText.Text = $"Audio Roller {_updates.Available?.Version} is available.";
    }

    private void Download_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the shell open the URL with its default handler; failures are only
        // logged.
        try { Process.Start(new ProcessStartInfo(_updates.DownloadUrl) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        { DiagnosticLog.Write("Could not open the download page.", ex); }
    }

    private void Dismiss_Click(object sender, RoutedEventArgs e) => _updates.Dismiss();

    private async void CheckNow_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button during the await keeps repeated clicks from starting overlapping
        // checks.
        CheckNowButton.IsEnabled = false;
        CheckResultText.Text = "Checking…";
        var result = await _updates.CheckAsync(manual: true);
        CheckResultText.Text = !result.Success ? "The check failed. Try again later."
            : result.Newer is { } newer ? $"Audio Roller {newer.Version} is available."
            : "Audio Roller is up to date.";
        CheckNowButton.IsEnabled = true;
        // The manual check can change the last-check time and the notice, so the update panel is
        // redrawn as well.
        RefreshUpdates();
    }

    /// <summary>
    /// Mutable properties let the item template bind two ways; Id and Name come from the device and
    /// don't change.
    /// </summary>
    private sealed record DeviceRow(string Id, string Name)
    {
        public bool Show { get; set; }
        public bool Skip { get; set; }
        public bool ShowConnection { get; set; }
        public string Label { get; set; } = string.Empty;
        /// <summary>
        /// The default is the first preset, used when no saved badge applies.
        /// </summary>
        public DeviceBadgePreset Badge { get; set; } = DeviceBadgePresets.All[0];
        public string? CustomIconPath { get; set; }
        public string CustomIconText => CustomIconPath is null ? "No custom icon" : Path.GetFileName(CustomIconPath);
    }
}
