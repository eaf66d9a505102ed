using AudioRoller.Services;

namespace AudioRoller.Tests;

public sealed class FullscreenRevealPolicyTests
{
    private static readonly DateTime Now = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    private static readonly TimeSpan Reveal = TimeSpan.FromSeconds(0.8);

    [Theory]
    [InlineData(true, true, FullscreenRevealAction.Show)]
    [InlineData(false, true, FullscreenRevealAction.None)]
    [InlineData(true, false, FullscreenRevealAction.None)]
    public void HiddenRollerShowsOnlyWhenThePointerMovesInTheZone(bool moved, bool inZone, FullscreenRevealAction expected)
    {
        Assert.Equal(expected, FullscreenRevealPolicy.Decide(false, moved, inZone, false, false, Now.AddMinutes(-1), Now, Reveal));
    }

    [Theory]
    [InlineData(false, false, 1000, FullscreenRevealAction.Hide)]
    [InlineData(true, false, 1000, FullscreenRevealAction.None)]
    [InlineData(false, true, 1000, FullscreenRevealAction.None)]
    [InlineData(false, false, 500, FullscreenRevealAction.None)]
    public void ShownRollerHidesOnceUnprotectedAndTheRevealTimeHasPassed(bool overControls, bool interacting, int idleMs,
        FullscreenRevealAction expected)
    {
        Assert.Equal(expected, FullscreenRevealPolicy.Decide(true, false, false, overControls, interacting,
            Now.AddMilliseconds(-idleMs), Now, Reveal));
    }

    [Theory]
    [InlineData(1919, 540, true)]
    [InlineData(1916, 360, true)]
    [InlineData(1915, 540, false)]
    [InlineData(1920, 540, false)]
    [InlineData(1919, 359, false)]
    [InlineData(1919, 720, false)]
    public void ActivationZoneIsTheRightEdgeInTheMiddleThirdOfTheMonitor(int x, int y, bool expected)
    {
        Assert.Equal(expected, FullscreenRevealPolicy.IsInActivationZone(x, y, 0, 0, 1920, 1080));
    }

    [Fact]
    public void ActivationZoneFollowsTheMonitorOffset()
    {
        Assert.True(FullscreenRevealPolicy.IsInActivationZone(3839, 540, 1920, 0, 1920, 1080));
        Assert.False(FullscreenRevealPolicy.IsInActivationZone(1919, 540, 1920, 0, 1920, 1080));
    }
}
