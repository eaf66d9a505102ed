/*
 * Parses hotkey text into RegisterHotKey modifier flags and a virtual-key code. For example,
 * "Ctrl+Shift+F5" gives modifiers 0x2 | 0x4 = 0x6 and key 0x74.
 */
namespace AudioRoller.Models;

public static class HotkeyBinding
{
    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    private const uint MOD_WIN = 0x0008;

    private static readonly Dictionary<string, uint> NamedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Left"] = 0x25, ["Up"] = 0x26, ["Right"] = 0x27, ["Down"] = 0x28,
        ["Space"] = 0x20, ["Enter"] = 0x0D, ["Tab"] = 0x09, ["Escape"] = 0x1B, ["Esc"] = 0x1B,
        ["Backspace"] = 0x08, ["Insert"] = 0x2D, ["Delete"] = 0x2E, ["Home"] = 0x24, ["End"] = 0x23,
        ["PageUp"] = 0x21, ["PageDown"] = 0x22
    };

    /// <summary>
    /// Parts are split on '+' and trimmed. Modifiers may repeat, but the key must come last, so
    /// "A+Ctrl" and "Ctrl+A+B" fail, as do an empty part, a bare key or modifiers alone.
    /// </summary>
    public static bool TryParse(string? text, out uint modifiers, out uint virtualKey)
    {
        modifiers = 0;
        virtualKey = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        uint? key = null;
        foreach (var part in text.Split('+').Select(part => part.Trim()))
        {
            if (key is not null)
                return false;
            var modifier = part.ToUpperInvariant() switch
            {
                "CTRL" or "CONTROL" => MOD_CONTROL,
                "ALT" => MOD_ALT,
                "SHIFT" => MOD_SHIFT,
                "WIN" => MOD_WIN,
                _ => 0u
            };
            if (modifier != 0)
                modifiers |= modifier;
            else if (TryParseKey(part, out var code))
                key = code;
            else
                return false;
        }
        if (key is null || modifiers == 0)
            return false;
        virtualKey = key.Value;
        return true;
    }

    private static bool TryParseKey(string part, out uint code)
    {
        code = 0;
        // Letters and digits use their uppercase character code as the virtual-key code, so 'a'
        // gives 0x41.
        if (part.Length == 1 && char.IsAsciiLetterOrDigit(part[0]))
        {
            code = char.ToUpperInvariant(part[0]);
            return true;
        }
        // Accepts F1 to F24, mapped from 0x70 upward; the second-character check rejects a leading
        // zero as in F05.
        if (part.Length is 2 or 3 && part[0] is 'F' or 'f' &&
            int.TryParse(part.AsSpan(1), out var number) && number is >= 1 and <= 24 && part[1] != '0')
        {
            code = (uint)(0x70 + number - 1);
            return true;
        }
        return NamedKeys.TryGetValue(part, out code);
    }
}
