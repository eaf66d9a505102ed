/*
 * Decides whether a hidden panel should show or a visible one should hide, from cursor position,
 * interaction and idle time.
 */
namespace AudioRoller.Services;

public enum FullscreenRevealAction { None, Show, Hide }

public static class FullscreenRevealPolicy
{
    public const int ActivationEdgePixels = 4;

    public static FullscreenRevealAction Decide(bool visible, bool cursorMoved, bool activationZone,
        bool cursorOverControls, bool protectedByInteraction, DateTime lastActivityUtc, DateTime nowUtc,
        TimeSpan revealDuration)
    {
        if (!visible)
            return cursorMoved && activationZone ? FullscreenRevealAction.Show : FullscreenRevealAction.None;
        if (protectedByInteraction || cursorOverControls || nowUtc - lastActivityUtc < revealDuration)
            return FullscreenRevealAction.None;
        return FullscreenRevealAction.Hide;
    }

    /// <summary>
    /// The zone is the rightmost 4 pixels over the middle third of the height: for 1920x1080 at
    /// 0,0, that is x 1916..1919 and y 360..719.
    /// </summary>
    public static bool IsInActivationZone(int x, int y, int left, int top, int width, int height) =>
        x >= left + width - ActivationEdgePixels && x < left + width &&
        y >= top + height / 3 && y < top + height - height / 3;
}
