/*
 * Reads a small JSON update feed, remembers what it learned in a state file next to the app, and
 * tells the UI whether a newer version exists. The constructor restores the saved state, so a
 * known newer release can be shown before any network call. CheckAsync runs one check at a time
 * behind a semaphore and limits automatic checks to one attempt per day; a manual check ignores
 * that limit. Each change is written back through Save, and the Changed event tells listeners to
 * refresh.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace AudioRoller.Services;

public sealed record UpdateRelease(Version Version);
/// <summary>
/// Success is false when the check failed or was cancelled; Skipped is true when an automatic check
/// was not yet due. In every case Newer holds the release currently known.
/// </summary>
public sealed record UpdateCheckResult(bool Success, UpdateRelease? Newer, bool Skipped = false);

/// <summary>Checks a static update feed at most once per 24h unless asked, and never downloads or installs automatically.</summary>
public sealed class UpdateCheckService : IDisposable
{
    public const string FeedUrl = "https://vendor.example/updates/audio-roller/latest.json";
    public const string DownloadPage = "https://vendor.example/tools/audio-roller/";
    public const string HostedTestPage = "https://vendor.example/testing/audio-roller-update/";
    public const string HostedTestFeed = "https://vendor.example/testing/audio-roller-update/latest.json";
    private readonly bool _hostedTest;
    private readonly HttpClient _http;
    private readonly string _feed, _statePath;
    private readonly Version _current;
    private readonly Func<DateTimeOffset> _now;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _shutdown = new();
    private State _state = new();
    public event EventHandler? Changed;
    public UpdateRelease? Available { get; private set; }
    /// <summary>
    /// The notice stays hidden only while the dismissed string equals the three-part form of the
    /// available version, so a later release shows it again.
    /// </summary>
    public bool NoticeVisible => Available is not null && _state.Dismissed != Available.Version.ToString(3);
    public bool IsTest { get; }
    public DateTimeOffset? LastSuccessfulCheck => _state.LastSuccessfulCheck;
    public string DownloadUrl => _hostedTest ? HostedTestPage : IsTest
        ? "http://127.0.0.1:8181/01_claude_projects/VendorSite/tools/audio-roller/tests/update-feed/index.html"
        : DownloadPage;
    internal UpdateCheckService(HttpClient http, string feed, string statePath, Version current, Func<DateTimeOffset> now)
    {
        _http = http; _feed = feed; _statePath = statePath; _current = Normalize(current); _now = now;
        // If the state file is missing or cannot be read, loading fails silently and the default
        // empty state is kept.
        try { _state = JsonSerializer.Deserialize<State>(File.ReadAllText(statePath)) ?? new State(); } catch { }
        // Restores the cached release only if it is still newer than the running version, for
        // example after the app has been updated.
        if (Version.TryParse(_state.Latest, out var v) && Normalize(v) > _current) Available = new UpdateRelease(Normalize(v));
    }

    public async Task<UpdateCheckResult> CheckAsync(bool manual = false)
    {
        // Once Dispose has cancelled the shutdown token, waiting callers stop here and get the
        // cached result marked as failed.
        try { await _gate.WaitAsync(_shutdown.Token); } catch (OperationCanceledException) { return new UpdateCheckResult(false, Available); }
        try
        {
            if (!manual && !IsDue(_state.LastAttempt, _now())) return new UpdateCheckResult(true, Available, true);
            // The attempt is saved before the request, so a failed check still delays the next
            // automatic one by 24 hours.
            _state.LastAttempt = _now();
            Save();
            // Six-second timeout, also cancelled on shutdown.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token); cts.CancelAfter(TimeSpan.FromSeconds(6));
            using var response = await _http.GetAsync(_feed, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
            using MemoryStream data = new();
            var buffer = new byte[1024]; int read;
            while ((read = await stream.ReadAsync(buffer, cts.Token)) > 0)
            {
                // Checked before each write. With 8000 bytes stored, a further 1024-byte read
                // throws instead of growing past 8192.
                if (data.Length + read > 8192) throw new InvalidDataException("Update feed too large.");
                data.Write(buffer, 0, read);
            }
            // Parse returns null when the feed is not newer, which clears any cached release.
            Available = Parse(Encoding.UTF8.GetString(data.ToArray()), _current);
            _state.LastSuccessfulCheck = _now();
            _state.Latest = Available?.Version.ToString(3);
            Save(); Changed?.Invoke(this, EventArgs.Empty);
            return new UpdateCheckResult(true, Available);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException or InvalidDataException or JsonException or ObjectDisposedException)
        {
            DiagnosticLog.Write("Optional update check unavailable."); return new UpdateCheckResult(false, Available);
        }
        finally { _gate.Release(); }
    }
    public void Dismiss() { _state.Dismissed = Available?.Version.ToString(3); Save(); Changed?.Invoke(this, EventArgs.Empty); }
    private void Save()
    {
        // Writes a temporary file and then moves it over the old one, so an interrupted write
        // leaves the previous state in place.
        try { Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!); File.WriteAllText(_statePath + ".tmp", JsonSerializer.Serialize(_state)); File.Move(_statePath + ".tmp", _statePath, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
    public void Dispose() { _shutdown.Cancel(); _http.Dispose(); }
    private sealed class State { public DateTimeOffset? LastAttempt { get; set; } public DateTimeOffset? LastSuccessfulCheck { get; set; } public string? Latest { get; set; } public string? Dismissed { get; set; } }
    internal static Version Normalize(Version version) => new(version.Major, version.Minor, Math.Max(0, version.Build));
    /// <summary>
    /// A timestamp in the future, such as after the clock was set back, also counts as due, so
    /// checks cannot be blocked indefinitely.
    /// </summary>
    internal static bool IsDue(DateTimeOffset? last, DateTimeOffset now) => last is not { } value || value > now || now - value >= TimeSpan.FromHours(24);
    internal static UpdateRelease? Parse(string json, Version current)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("latest", out var value) || value.ValueKind != JsonValueKind.String || !Version.TryParse(value.GetString(), out var parsed) || parsed.Build < 0 || parsed.Revision > 0) throw new InvalidDataException("Invalid update version.");
        // With current 1.4 and latest "1.4.0", the two normalized versions are equal, so the
        // result is null.
        var latest = Normalize(parsed); return latest > Normalize(current) ? new UpdateRelease(latest) : null;
    }
}
