using System.Net;
using System.Text;
using AudioRoller.Services;

namespace AudioRoller.Tests;

public sealed class UpdateCheckServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("audio-roller-update-").FullName;
    private readonly FeedHandler _feed = new();
    private DateTimeOffset _now = new(2026, 6, 1, 9, 0, 0, TimeSpan.Zero);

    public void Dispose() => Directory.Delete(_folder, true);

    private UpdateCheckService Create() => new(new HttpClient(_feed), UpdateCheckService.FeedUrl,
        Path.Combine(_folder, "update-check.json"), new Version(1, 2, 0, 0), () => _now);

    [Fact]
    public async Task ANewerVersionIsAvailableUntilDismissedAndTheDismissalIsKept()
    {
        _feed.Body = """{ "latest": "1.3.0" }""";
        using var updates = Create();
        var changed = 0;
        updates.Changed += (_, _) => changed++;

        var result = await updates.CheckAsync();

        Assert.True(result.Success);
        Assert.Equal(new Version(1, 3, 0), result.Newer?.Version);
        Assert.True(updates.NoticeVisible);
        Assert.Equal(_now, updates.LastSuccessfulCheck);
        updates.Dismiss();
        Assert.False(updates.NoticeVisible);
        Assert.Equal(2, changed);

        using var restarted = Create();
        Assert.Equal(new Version(1, 3, 0), restarted.Available?.Version);
        Assert.False(restarted.NoticeVisible);
    }

    [Fact]
    public async Task TheSameOrAnOlderVersionIsNotOffered()
    {
        _feed.Body = """{ "latest": "1.2.0" }""";
        using var updates = Create();

        var result = await updates.CheckAsync();

        Assert.True(result.Success);
        Assert.Null(result.Newer);
        Assert.False(updates.NoticeVisible);
    }

    [Fact]
    public async Task AutomaticChecksRunAtMostOnceADayButManualOnesAlwaysRun()
    {
        _feed.Body = """{ "latest": "1.2.1" }""";
        using var updates = Create();
        await updates.CheckAsync();

        _now = _now.AddHours(23);
        var skipped = await updates.CheckAsync();
        Assert.True(skipped.Skipped);
        Assert.Equal(1, _feed.Requests);

        await updates.CheckAsync(manual: true);
        _now = _now.AddHours(24);
        await updates.CheckAsync();
        Assert.Equal(3, _feed.Requests);
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("""{ "latest": "1.3" }""")]
    [InlineData("""{ "version": "1.3.0" }""")]
    [InlineData(null)]
    public async Task ABadOrOversizedFeedFailsAndOffersNothing(string? body)
    {
        _feed.Body = body ?? $$"""{ "latest": "9.0.0", "notes": "{{new string('x', 9000)}}" }""";
        using var updates = Create();

        var result = await updates.CheckAsync();

        Assert.False(result.Success);
        Assert.Null(updates.Available);
        Assert.Null(updates.LastSuccessfulCheck);
    }

    [Fact]
    public async Task AnUnreachableFeedFails()
    {
        _feed.Status = HttpStatusCode.NotFound;
        using var updates = Create();

        Assert.False((await updates.CheckAsync()).Success);
    }

    private sealed class FeedHandler : HttpMessageHandler
    {
        public string Body { get; set; } = "";
        public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            Assert.Equal(UpdateCheckService.FeedUrl, request.RequestUri?.ToString());
            return Task.FromResult(new HttpResponseMessage(Status) { Content = new StringContent(Body, Encoding.UTF8, "application/json") });
        }
    }
}
