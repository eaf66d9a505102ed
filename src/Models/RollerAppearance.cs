/*
 * Builds the immutable set of brushes and sizes that styles the roller from user settings and an
 * optional taskbar color. Create first normalizes the design name and picks a base background,
 * accent and corner radius. Taskbar blending or custom colors can then override those. Whether the
 * final background reads as light decides the neutral text, chip, border, track and separator
 * tones. Each brush is frozen before the record is returned.
 */
using System.Windows;
using System.Windows.Media;

namespace AudioRoller.Models;

internal sealed record RollerAppearance(SolidColorBrush Background, SolidColorBrush Foreground, SolidColorBrush Muted,
    SolidColorBrush Accent, SolidColorBrush Border, SolidColorBrush Selection, double Radius, double ControlRadius, double EdgeInset, double BorderWidth, string Design,
    Brush ChipBackground, SolidColorBrush ChipForeground,
    SolidColorBrush Track, SolidColorBrush Separator, SolidColorBrush VolumeLevel)
{
    /// <summary>
    /// Lists the six canonical designs, the same names Normalize passes through unchanged.
    /// </summary>
    public static readonly string[] Designs = ["Anvil Signature", "Pill", "Pill Light", "Sharp", "Clean", "Minimal"];

    /// <summary>
    /// Other known names fold into a canonical design, and anything else, including null or empty,
    /// becomes Anvil Signature.
    /// </summary>
    public static string Normalize(string design) => design switch
    {
        "Anvil Signature" or "Pill" or "Pill Light" or "Sharp" or "Clean" or "Minimal" => design,
        "Anvil" => "Anvil Signature",
        "Soft" or "Paper" => "Pill Light",
        "Outline" or "Midnight" or "Neon Arcade" or "Aurora Glass" => "Clean",
        _ => "Anvil Signature"
    };

    public static RollerAppearance Create(AppSettings settings, Color? taskbarColor = null)
    {
        var design = Normalize(settings.Design);
        // False when no taskbar color is given; a luma above 150 counts as light.
        var taskbarLight = taskbarColor is { } tone && Luma(tone) > 150;
        var (bg, accent, radius) = design switch
        {
            "Anvil Signature" => ("#12132B", "#6A5CF6", 23d),
            "Pill Light" => ("#FFFFFF", "#2563EB", 23d),
            "Clean" => ("#181B24", "#60A5FA", 10d),
            "Sharp" => ("#181B24", "#A78BFA", 4d),
            "Minimal" => (taskbarLight ? "#0F172A" : "#FFFFFF", "#60A5FA", 23d),
            _ => ("#181B24", "#A78BFA", 23d)
        };
        // Taskbar blending wins over a custom background and drops the taskbar alpha. Neither
        // override applies to Minimal.
        if (settings.BlendWithTaskbar && taskbarColor is { } taskbar && design != "Minimal") bg = $"#{taskbar.R:X2}{taskbar.G:X2}{taskbar.B:X2}";
        else if (settings.BackgroundColor.Length > 0 && design != "Minimal") bg = settings.BackgroundColor;
        if (settings.AccentColor.Length > 0) accent = settings.AccentColor;

        // Minimal gets a fixed faint alpha and ignores RollerOpacity. Other designs scale the
        // alpha, e.g. 255 × 0.8 = 204.
        var color = Parse(bg); color.A = design == "Minimal" ? (byte)(taskbarLight ? 12 : 16) : (byte)Math.Round(color.A * settings.RollerOpacity);
        var background = Freeze(new SolidColorBrush(color));
        // Luma ignores alpha, so a translucent background is judged by its RGB only.
        var light = design == "Minimal" ? taskbarLight : Luma(color) > 150;
        Color Neutral(byte alpha) => light ? Color.FromArgb(alpha, 15, 23, 42) : Color.FromArgb(alpha, 255, 255, 255);
        var accentColor = Parse(accent);
        Brush? chipGradient = null; Color chip, chipForeground;
        switch (design)
        {
            // Must precede the next case, so only the default accent gets the fixed gradient.
            case "Anvil Signature" when settings.AccentColor.Length == 0:
                chip = accentColor;
                chipGradient = new LinearGradientBrush(Color.FromRgb(138, 43, 242), Color.FromRgb(31, 143, 242), 0);
                chipForeground = Colors.White;
                break;
            case "Pill" or "Sharp" or "Anvil Signature":
                chip = accentColor;
                chipForeground = Luma(accentColor) > 140 ? Color.FromRgb(21, 23, 28) : Colors.White;
                break;
            case "Pill Light":
                // Example: white blended 0.16 toward #2563EB gives (220, 230, 252).
                chip = Blend(Colors.White, accentColor, 0.16);
                chipForeground = Blend(accentColor, Colors.Black, 0.25);
                break;
            default:
                chip = Neutral((byte)(light ? 20 : 28));
                chipForeground = accentColor;
                break;
        }

        var customBorder = settings.ShowOutlineBorder;
        var border = customBorder ? accentColor : design == "Anvil Signature" && !light ? Color.FromArgb(70, 138, 108, 246) : Neutral(light ? (byte)26 : (byte)24);
        // Only a custom outline is scaled; e.g. alpha 255 × 0.5 rounds to 128.
        border.A = (byte)Math.Round(border.A * (customBorder ? settings.OutlineOpacity : 1));
        // Zero for Minimal without an outline, 1.5 with a custom outline, otherwise 1.
        var borderWidth = design == "Minimal" && !customBorder ? 0 : customBorder ? 1.5 : 1;
        // Arguments follow the record's parameter order. ControlRadius is the radius minus 2,
        // clamped at zero, so Sharp gets 2. The volume brush falls back to the accent when no
        // volume color is set.
        return new(background,
            Freeze(new SolidColorBrush(light ? Color.FromRgb(23, 32, 51) : Colors.White)),
            Freeze(new SolidColorBrush(light ? Color.FromRgb(83, 97, 116) : Color.FromRgb(185, 193, 206))),
            Freeze(new SolidColorBrush(accentColor)),
            Freeze(new SolidColorBrush(border)),
            Freeze(new SolidColorBrush(Neutral(light ? (byte)14 : (byte)22))),
            radius, Math.Max(0, radius - 2), 1, borderWidth, design, FreezeBrush(chipGradient ?? new SolidColorBrush(chip)), Freeze(new SolidColorBrush(chipForeground)), Freeze(new SolidColorBrush(Neutral(light ? (byte)10 : (byte)16))), Freeze(new SolidColorBrush(Neutral(light ? (byte)28 : (byte)30))),
            Freeze(new SolidColorBrush(settings.VolumeUsesAccent || settings.VolumeColor.Length == 0 ? accentColor : Parse(settings.VolumeColor))));
    }

    static double Luma(Color c) => c.R * .2126 + c.G * .7152 + c.B * .0722;

    /// <summary>
    /// Malformed color strings make the WPF converter throw, and the exception escapes Create.
    /// </summary>
    static Color Parse(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    static Color Blend(Color from, Color to, double amount) => Color.FromRgb(
        (byte)Math.Round(from.R + (to.R - from.R) * amount),
        (byte)Math.Round(from.G + (to.G - from.G) * amount),
        (byte)Math.Round(from.B + (to.B - from.B) * amount));
    /// <summary>
    /// Frozen brushes are immutable and can be shared across threads.
    /// </summary>
    static SolidColorBrush Freeze(SolidColorBrush brush) { brush.Freeze(); return brush; }
    static Brush FreezeBrush(Brush brush) { brush.Freeze(); return brush; }
}
