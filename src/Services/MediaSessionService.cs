/*
 * Tracks the system's media playback sessions through the WinRT session manager and exposes them
 * as immutable MediaSessionState snapshots. StartAsync obtains the manager and subscribes to its
 * events. Every session or manager event triggers RefreshAsync, which rereads all sessions,
 * reconciles per-session subscriptions and publishes the new list under _gate before raising
 * StateChanged. Current prefers the session picked through Select, otherwise the one the system
 * reports as current. The playback commands resolve that id to a followed session.
 */
using System.IO;
using System.Runtime.InteropServices;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Media.Control;
using Windows.Storage.Streams;
using Session = Windows.Media.Control.GlobalSystemMediaTransportControlsSession;
using SessionManager = Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager;

namespace AudioRoller.Services;

/// <summary>
/// DisplayText is the title, or the title and artist; Artwork holds raw thumbnail bytes or null.
/// </summary>
public sealed record MediaSessionState(string Id, string ApplicationName, string DisplayText, bool IsPlaying,
    bool CanToggle, bool CanPrevious, bool CanNext, byte[]? Artwork);

public sealed class MediaSessionService : IDisposable
{
    /// <summary>
    /// Taken for every write to the mutable fields below.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Lets one refresh run at a time, so overlapping events queue instead of reconciling
    /// subscriptions concurrently.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private readonly Dictionary<string, Session> _followed = [];
    private readonly Dictionary<string, string> _appNames = [];
    /// <summary>
    /// Handlers are kept in fields so the exact delegates added can later be removed.
    /// </summary>
    private readonly TypedEventHandler<Session, PlaybackInfoChangedEventArgs> _playbackChanged;
    private readonly TypedEventHandler<Session, MediaPropertiesChangedEventArgs> _propertiesChanged;
    private readonly TypedEventHandler<SessionManager, SessionsChangedEventArgs> _sessionsChanged;
    private readonly TypedEventHandler<SessionManager, CurrentSessionChangedEventArgs> _currentChanged;
    private SessionManager? _manager;
    private IReadOnlyList<MediaSessionState> _sessions = [];
    private string? _windowsCurrentId;
    private string? _selectedId;
    private bool _disposed;

    public event Action<MediaSessionState?>? StateChanged;

    public MediaSessionService()
    {
        _playbackChanged = (_, _) => _ = RefreshAsync();
        _propertiesChanged = (_, _) => _ = RefreshAsync();
        _sessionsChanged = (_, _) => _ = RefreshAsync();
        _currentChanged = (_, _) => _ = RefreshAsync();
    }

    public IReadOnlyList<MediaSessionState> Sessions
    {
        get { lock (_gate) return _sessions; }
    }

    public MediaSessionState? Current
    {
        get
        {
            // A selected id whose session has gone falls back to the system's current session; the
            // result is null when neither is present.
            lock (_gate)
                return _sessions.FirstOrDefault(session => session.Id == _selectedId)
                    ?? _sessions.FirstOrDefault(session => session.Id == _windowsCurrentId);
        }
    }

    public void Start() => _ = StartAsync();

    /// <summary>
    /// The id is not checked; StateChanged reports the resulting Current, which may be the
    /// fallback.
    /// </summary>
    public void Select(string id)
    {
        lock (_gate)
            _selectedId = id;
        StateChanged?.Invoke(Current);
    }

    public Task ToggleAsync() => ToggleAsync(Current?.Id);

    public Task ToggleAsync(string? id) => RunAsync(id, session => session.TryTogglePlayPauseAsync());

    public Task PreviousAsync() => RunAsync(Current?.Id, session => session.TrySkipPreviousAsync());

    public Task NextAsync() => RunAsync(Current?.Id, session => session.TrySkipNextAsync());

    public async Task PauseAllAsync()
    {
        // Pauses over a snapshot, one session at a time.
        foreach (var state in Sessions.Where(state => state.IsPlaying))
            await RunAsync(state.Id, session => session.TryPauseAsync());
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            // Detaching from the manager and from every followed session stops new refreshes
            // triggered by events.
            if (_manager != null)
            {
                _manager.SessionsChanged -= _sessionsChanged;
                _manager.CurrentSessionChanged -= _currentChanged;
            }
            foreach (var session in _followed.Values)
                Unfollow(session);
            _followed.Clear();
        }
    }

    private async Task StartAsync()
    {
        try
        {
            var manager = await SessionManager.RequestAsync();
            lock (_gate)
            {
                // Dispose may have run while the manager was awaited; in that case nothing is
                // subscribed.
                if (_disposed)
                    return;
                _manager = manager;
                manager.SessionsChanged += _sessionsChanged;
                manager.CurrentSessionChanged += _currentChanged;
            }
            await RefreshAsync();
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or UnauthorizedAccessException)
        {
            DiagnosticLog.Write("Media sessions unavailable.", ex);
        }
    }

    private async Task RefreshAsync()
    {
        await _refreshGate.WaitAsync();
        try
        {
            // A refresh before StartAsync has finished, or after Dispose, does nothing.
            var manager = _manager;
            if (manager == null || _disposed)
                return;
            var sessions = UniqueIds(manager.GetSessions());
            var states = new List<MediaSessionState>();
            // States are read before taking _gate because reading awaits.
            foreach (var (id, session) in sessions)
                states.Add(await ReadAsync(id, session));
            var current = manager.GetCurrentSession();
            lock (_gate)
            {
                if (_disposed)
                    return;
                // Drops sessions whose id is gone or now names a different session object, which
                // happens when suffixed ids shift.
                foreach (var (id, session) in _followed.ToArray())
                {
                    if (sessions.GetValueOrDefault(id) == session)
                        continue;
                    Unfollow(session);
                    _followed.Remove(id);
                }
                foreach (var (id, session) in sessions)
                {
                    // TryAdd only subscribes sessions that are not already followed, so a session
                    // is never subscribed twice.
                    if (_followed.TryAdd(id, session))
                    {
                        session.PlaybackInfoChanged += _playbackChanged;
                        session.MediaPropertiesChanged += _propertiesChanged;
                    }
                }
                // Matches the current session by object first, then by its unsuffixed
                // AppUserModelId, which is the first session of that app.
                _windowsCurrentId = current == null ? null
                    : sessions.FirstOrDefault(pair => pair.Value == current).Key
                    ?? sessions.Keys.FirstOrDefault(id => id == current.SourceAppUserModelId);
                _sessions = states;
            }
            // Raised outside the lock on whatever thread finished the refresh.
            StateChanged?.Invoke(Current);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or ArgumentException)
        {
            DiagnosticLog.Write("Media sessions could not be read.", ex);
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    // An app can hold several sessions under one AppUserModelId; the later ones get "#2", "#3"...
    private static Dictionary<string, Session> UniqueIds(IReadOnlyList<Session> sessions)
    {
        // Suffixes follow GetSessions order, so an id can move to another session between
        // refreshes.
        var unique = new Dictionary<string, Session>();
        foreach (var session in sessions)
        {
            var id = session.SourceAppUserModelId;
            for (var n = 2; unique.ContainsKey(id); n++)
                id = $"{session.SourceAppUserModelId}#{n}";
            unique[id] = session;
        }
        return unique;
    }

    private async Task<MediaSessionState> ReadAsync(string id, Session session)
    {
        // Read outside the try, so a failure here reaches RefreshAsync and abandons that refresh;
        // property failures only lose the title, artist and artwork.
        var playback = session.GetPlaybackInfo();
        string? title = null, artist = null;
        byte[]? artwork = null;
        try
        {
            var properties = await session.TryGetMediaPropertiesAsync();
            title = properties?.Title;
            artist = properties?.Artist;
            artwork = await ReadThumbnailAsync(properties?.Thumbnail);
        }
        catch (Exception ex) when (ex is COMException or IOException or InvalidOperationException)
        {
            DiagnosticLog.Write("Media properties unavailable.", ex);
        }
        // "Song" and "Band" give "Song — Band"; with no artist only the title, or empty text, is
        // shown.
        return new MediaSessionState(id, ApplicationName(session.SourceAppUserModelId),
            string.IsNullOrWhiteSpace(artist) ? title ?? string.Empty : $"{title} — {artist}",
            playback?.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing,
            playback?.Controls.IsPlayPauseToggleEnabled ?? false,
            playback?.Controls.IsPreviousEnabled ?? false,
            playback?.Controls.IsNextEnabled ?? false,
            artwork);
    }

    private static async Task<byte[]?> ReadThumbnailAsync(IRandomAccessStreamReference? thumbnail)
    {
        if (thumbnail == null)
            return null;
        // Copies the whole thumbnail into memory so the snapshot holds plain bytes.
        using var stream = await thumbnail.OpenReadAsync();
        using var input = stream.AsStreamForRead();
        using var copy = new MemoryStream();
        await input.CopyToAsync(copy);
        return copy.ToArray();
    }

    private string ApplicationName(string id)
    {
        lock (_gate)
        {
            // Names are cached per AppUserModelId; the lookup runs outside the lock, so two
            // callers may both resolve the same id.
            if (_appNames.TryGetValue(id, out var cached))
                return cached;
        }
        string name;
        try
        {
            name = AppInfo.GetFromAppUserModelId(id).DisplayInfo.DisplayName;
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or IOException)
        {
            // Falls back to the text after the last '!', minus its extension: "Player.exe" gives
            // "Player", and "Pkg_x!App" gives "App".
            name = Path.GetFileNameWithoutExtension(id[(id.LastIndexOf('!') + 1)..]);
        }
        lock (_gate)
            _appNames[id] = name;
        return name;
    }

    private async Task RunAsync(string? id, Func<Session, IAsyncOperation<bool>> action)
    {
        Session? session;
        // Only followed sessions can be commanded; a null or unknown id does nothing.
        lock (_gate)
            session = id == null ? null : _followed.GetValueOrDefault(id);
        if (session == null)
            return;
        try
        {
            // The boolean the session returns is ignored.
            await action(session);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            DiagnosticLog.Write("Media command failed.", ex);
        }
    }

    private void Unfollow(Session session)
    {
        session.PlaybackInfoChanged -= _playbackChanged;
        session.MediaPropertiesChanged -= _propertiesChanged;
    }
}
