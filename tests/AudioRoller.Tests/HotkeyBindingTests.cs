using AudioRoller.Models;

namespace AudioRoller.Tests;

public sealed class HotkeyBindingTests
{
    [Theory]
    [InlineData("Ctrl+Shift+Alt+Left", 0x7u, 0x25u)]
    [InlineData("control + WIN + f12", 0xAu, 0x7Bu)]
    [InlineData("alt+z", 0x1u, 0x5Au)]
    [InlineData("Shift+7", 0x4u, 0x37u)]
    public void ParsesModifiersAndKey(string text, uint modifiers, uint key)
    {
        Assert.True(HotkeyBinding.TryParse(text, out var parsedModifiers, out var parsedKey));
        Assert.Equal(modifiers, parsedModifiers);
        Assert.Equal(key, parsedKey);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("Ctrl+Alt")]
    [InlineData("Ctrl+Banana")]
    [InlineData("Ctrl+F25")]
    [InlineData("Left")]
    [InlineData("A+Ctrl")]
    public void RejectsBindingsWithoutExactlyOneKnownKeyAndAModifier(string? text)
    {
        Assert.False(HotkeyBinding.TryParse(text, out _, out _));
    }
}
