/*
 * Wraps the Windows Core Audio COM interfaces to list active playback and recording endpoints,
 * switch defaults, and read or change volume and mute. The constructor registers for endpoint
 * notifications and starts following the default output's volume callback. NotificationClient
 * follows the callback again whenever the console render default changes. SetVolume,
 * FollowDefaultVolume and Dispose all take _volumeGate around the followed endpoint. Events are
 * raised on the thread of the notifying callback or task, and RequestRefresh raises DevicesChanged
 * on its caller's thread, so handlers must marshal UI work themselves.
 */
using System.Runtime.InteropServices;
using AudioRoller.Interop;
using AudioRoller.Models;

namespace AudioRoller.Services;

public sealed class AudioDeviceService : IDisposable
{
    private const uint DEVICE_STATE_ACTIVE = 0x1;
    private const uint STGM_READ = 0x0;
    private const uint CLSCTX_ALL = 0x17;
    private const int E_NOTFOUND = unchecked((int)0x80070490);
    private const uint FormFactorHeadphones = 3, FormFactorHeadset = 5, FormFactorDigitalAudioDisplayDevice = 9;
    private static readonly Guid AudioEndpointVolumeId = typeof(IAudioEndpointVolume).GUID;
    private static readonly PropertyKey FriendlyNameKey = new(new Guid("A45C254E-DF1C-4EFD-8020-67D146A850E0"), 14);
    private static readonly PropertyKey EnumeratorNameKey = new(new Guid("A45C254E-DF1C-4EFD-8020-67D146A850E0"), 24);
    private static readonly PropertyKey DriverInstanceKey = new(new Guid("B3F8FA53-0004-438E-9003-51A46E139BFC"), 2);
    private static readonly PropertyKey FormFactorKey = new(new Guid("1DA5D803-D492-4EDD-8C23-E0C0FFEE7F0E"), 0);

    private readonly IMMDeviceEnumerator _enumerator;
    private readonly NotificationClient _notifications;
    private readonly VolumeCallback _volumeCallback;
    private readonly object _volumeGate = new();
    /// <summary>
    /// The endpoint whose volume callback is currently registered, or null; only read and replaced
    /// under _volumeGate.
    /// </summary>
    private IAudioEndpointVolume? _followedVolume;
    private bool _disposed;

    public event EventHandler? DevicesChanged;
    public event EventHandler? DefaultDeviceChanged;
    public event EventHandler? VolumeChanged;

    public AudioDeviceService()
    {
        _enumerator = CreateEnumerator();
        _notifications = new NotificationClient(this);
        _volumeCallback = new VolumeCallback(this);
        _enumerator.RegisterEndpointNotificationCallback(_notifications);
        // Runs off the constructor's thread; it raises VolumeChanged once even if registration
        // failed.
        _ = Task.Run(FollowDefaultVolume);
    }

    public IReadOnlyList<AudioDevice> GetPlaybackDevices() => GetDevices(EDataFlow.Render);

    public IReadOnlyList<AudioDevice> GetRecordingDevices() => GetDevices(EDataFlow.Capture);

    public AudioDevice? GetDefaultPlaybackDevice() =>
        GetPlaybackDevices().FirstOrDefault(device => device.IsDefault);

    /// <summary>
    /// Exceptions from the switch surface through the returned task.
    /// </summary>
    public Task SetDefaultPlaybackDeviceAsync(string id, bool communicationsToo) =>
        Task.Run(() => SetDefault(id, communicationsToo));

    public Task SetDefaultRecordingDeviceAsync(string id) => Task.Run(() => SetDefault(id, false));

    public int GetMasterVolumePercent()
    {
        try
        {
            var volume = DefaultOutputVolume();
            // Returns -1 when there is no playback device or the read fails; a scalar of 0.437
            // gives 44.
            return volume == null ? -1 : (int)Math.Round(volume.GetMasterVolumeLevelScalar() * 100);
        }
        catch (COMException ex)
        {
            DiagnosticLog.Write("The volume could not be read.", ex);
            return -1;
        }
    }

    public Task SetMasterVolumeAsync(int percent) => Task.Run(() => SetVolume(_ => percent));

    public Task AdjustMasterVolumeAsync(int deltaPercent) => Task.Run(() => SetVolume(current => current + deltaPercent));

    /// <summary>
    /// Throws InvalidOperationException inside the task when no playback device exists.
    /// </summary>
    public Task<bool> GetMuteAsync() => Task.Run(() => RequireDefaultOutputVolume().GetMute());

    public Task<bool> ToggleMuteAsync() => Task.Run(() =>
    {
        var volume = RequireDefaultOutputVolume();
        var muted = !volume.GetMute();
        volume.SetMute(muted, 0);
        return muted;
    });

    public Task<bool> GetMicrophoneMuteAsync(string id, bool toggle) => Task.Run(() =>
    {
        // Looks up the endpoint by id on a fresh enumerator; with toggle false this only reads the
        // mute state, with true it flips it and returns the new state.
        var volume = Activate(CreateEnumerator().GetDevice(id));
        var muted = volume.GetMute();
        if (toggle)
        {
            muted = !muted;
            volume.SetMute(muted, 0);
        }
        return muted;
    });

    public void RequestRefresh() => DevicesChanged?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        if (_disposed)
            return;
        // Set before unregistering, so a FollowDefaultVolume run waiting on the lock sees it and
        // does not register again.
        _disposed = true;
        try { _enumerator.UnregisterEndpointNotificationCallback(_notifications); }
        catch (COMException ex) { DiagnosticLog.Write("Device notifications could not be unregistered.", ex); }
        lock (_volumeGate)
            UnfollowVolume();
    }

    private static IMMDeviceEnumerator CreateEnumerator() => (IMMDeviceEnumerator)new MMDeviceEnumerator();

    private static IReadOnlyList<AudioDevice> GetDevices(EDataFlow flow)
    {
        var enumerator = CreateEnumerator();
        // A nonzero HRESULT, such as when there is no default device, leaves defaultId null, so no
        // entry is marked default.
        var defaultId = enumerator.GetDefaultAudioEndpoint(flow, ERole.Console, out var defaultDevice) == 0
            ? defaultDevice.GetId() : null;
        // Only active endpoints are listed; endpoints in any other state are skipped.
        var collection = enumerator.EnumAudioEndpoints(flow, DEVICE_STATE_ACTIVE);
        var count = collection.GetCount();
        var devices = new List<AudioDevice>((int)count);
        for (uint i = 0; i < count; i++)
        {
            var device = collection.Item(i);
            var id = device.GetId();
            var store = device.OpenPropertyStore(STGM_READ);
            // Falls back to the endpoint id when no friendly name can be read.
            devices.Add(new AudioDevice(id, ReadString(store, FriendlyNameKey) ?? id,
                string.Equals(id, defaultId, StringComparison.OrdinalIgnoreCase), KindOf(store)));
        }
        return devices;
    }

    private static AudioDeviceKind KindOf(IPropertyStore store)
    {
        // Bluetooth is tested first, so a Bluetooth headset is reported as Bluetooth rather than
        // Headphones.
        if (ReadString(store, EnumeratorNameKey)?.StartsWith("BTH", StringComparison.OrdinalIgnoreCase) == true ||
            ReadString(store, DriverInstanceKey)?.Contains(".BTH", StringComparison.OrdinalIgnoreCase) == true)
            return AudioDeviceKind.Bluetooth;
        // A missing or non-UI4 form factor reads as null and lands on Speaker.
        return ReadUInt(store, FormFactorKey) switch
        {
            FormFactorHeadphones or FormFactorHeadset => AudioDeviceKind.Headphones,
            FormFactorDigitalAudioDisplayDevice => AudioDeviceKind.Display,
            _ => AudioDeviceKind.Speaker
        };
    }

    private static string? ReadString(IPropertyStore store, PropertyKey key)
    {
        // Any nonzero HRESULT means the property is absent or unreadable and yields null.
        if (store.GetValue(ref key, out var value) != 0)
            return null;
        // Clear runs in finally so the variant is released even when GetString throws.
        try { return value.GetString(); }
        finally { value.Clear(); }
    }

    private static uint? ReadUInt(IPropertyStore store, PropertyKey key)
    {
        const ushort VT_UI4 = 19;
        if (store.GetValue(ref key, out var value) != 0)
            return null;
        // A VT_UI4 value is read from the low 32 bits of the variant's pointer-sized field; any
        // other type gives null.
        try { return value.vt == VT_UI4 ? unchecked((uint)(long)value.pointerValue) : null; }
        finally { value.Clear(); }
    }

    private static void SetDefault(string id, bool communicationsToo)
    {
        var policy = (IPolicyConfig)new CPolicyConfigClient();
        // Console and Multimedia are always set together; Communications is set only on request,
        // so a call device can stay separate.
        policy.SetDefaultEndpoint(id, ERole.Console);
        policy.SetDefaultEndpoint(id, ERole.Multimedia);
        if (communicationsToo)
            policy.SetDefaultEndpoint(id, ERole.Communications);
    }

    private static IAudioEndpointVolume Activate(IMMDevice device)
    {
        var iid = AudioEndpointVolumeId;
        return (IAudioEndpointVolume)device.Activate(ref iid, CLSCTX_ALL, 0);
    }

    private static IAudioEndpointVolume? DefaultOutputVolume()
    {
        // Queried fresh each time, so the result follows the current console render default.
        var hr = CreateEnumerator().GetDefaultAudioEndpoint(EDataFlow.Render, ERole.Console, out var device);
        // Having no render endpoint is the one failure reported as null; other HRESULTs throw.
        if (hr == E_NOTFOUND)
            return null;
        Marshal.ThrowExceptionForHR(hr);
        return Activate(device);
    }

    private static IAudioEndpointVolume RequireDefaultOutputVolume() =>
        DefaultOutputVolume() ?? throw new InvalidOperationException("No playback device is active.");

    private void SetVolume(Func<int, int> target)
    {
        // The lock makes read-then-write atomic against other SetVolume calls, so two +5 steps
        // from 40 end at 50, not 45.
        lock (_volumeGate)
        {
            var volume = RequireDefaultOutputVolume();
            var current = (int)Math.Round(volume.GetMasterVolumeLevelScalar() * 100);
            // The target is clamped to 0..100 before scaling; 95 plus 10 gives 105, which is
            // clamped to 100 and written as 1.0.
            volume.SetMasterVolumeLevelScalar(Math.Clamp(target(current), 0, 100) / 100f, 0);
        }
    }

    private void FollowDefaultVolume()
    {
        try
        {
            lock (_volumeGate)
            {
                if (_disposed)
                    return;
                // Unregisters from the old endpoint first so callbacks from a previous default
                // stop.
                UnfollowVolume();
                _followedVolume = DefaultOutputVolume();
                _followedVolume?.RegisterControlChangeNotify(_volumeCallback);
            }
        }
        catch (COMException ex)
        {
            DiagnosticLog.Write("Volume notifications unavailable.", ex);
        }
        // Raised outside the lock and even after a failure, so listeners learn that the followed
        // endpoint may have changed.
        VolumeChanged?.Invoke(this, EventArgs.Empty);
    }

    private void UnfollowVolume()
    {
        try { _followedVolume?.UnregisterControlChangeNotify(_volumeCallback); }
        catch (COMException ex) { DiagnosticLog.Write("Volume notifications could not be unregistered.", ex); }
        _followedVolume = null;
    }

    private sealed class NotificationClient(AudioDeviceService owner) : IMMNotificationClient
    {
        public void OnDeviceStateChanged(string deviceId, uint newState) => owner.DevicesChanged?.Invoke(owner, EventArgs.Empty);

        public void OnDeviceAdded(string deviceId) => owner.DevicesChanged?.Invoke(owner, EventArgs.Empty);

        public void OnDeviceRemoved(string deviceId) => owner.DevicesChanged?.Invoke(owner, EventArgs.Empty);

        public void OnDefaultDeviceChanged(EDataFlow flow, ERole role, string? defaultDeviceId)
        {
            // Only a change of the console render default changes which endpoint's volume is
            // followed; DefaultDeviceChanged is raised for every flow and role reported.
            if (flow == EDataFlow.Render && role == ERole.Console)
                Task.Run(owner.FollowDefaultVolume);
            owner.DefaultDeviceChanged?.Invoke(owner, EventArgs.Empty);
        }

        public void OnPropertyValueChanged(string deviceId, PropertyKey key)
        {
            // Only a friendly-name change counts as a device list change; other property updates
            // are ignored.
            if (key.fmtid == FriendlyNameKey.fmtid && key.pid == FriendlyNameKey.pid)
                owner.DevicesChanged?.Invoke(owner, EventArgs.Empty);
        }
    }

    private sealed class VolumeCallback(AudioDeviceService owner) : IAudioEndpointVolumeCallback
    {
        public int OnNotify(nint notifyData)
        {
            owner.VolumeChanged?.Invoke(owner, EventArgs.Empty);
            // 0 is S_OK to the caller.
            return 0;
        }
    }
}
