using System.Collections.Frozen;

namespace VelriNor.WebPortal.Remote;

/// <summary>Maps a browser <c>KeyboardEvent.code</c> to a Windows virtual-key code.</summary>
public static class KeyCodes
{
    /// <summary>
    /// Keys are DOM code names compared ordinally, since those names are case-sensitive.
    /// NumpadEnter and Enter share one code.
    /// </summary>
    private static readonly FrozenDictionary<string, int> Named = new Dictionary<string, int>
    {
        ["Backspace"] = 0x08, ["Tab"] = 0x09, ["Enter"] = 0x0D, ["NumpadEnter"] = 0x0D,
        ["ShiftLeft"] = 0xA0, ["ShiftRight"] = 0xA1, ["ControlLeft"] = 0xA2, ["ControlRight"] = 0xA3,
        ["AltLeft"] = 0xA4, ["AltRight"] = 0xA5, ["MetaLeft"] = 0x5B, ["MetaRight"] = 0x5C, ["ContextMenu"] = 0x5D,
        ["Pause"] = 0x13, ["CapsLock"] = 0x14, ["Escape"] = 0x1B, ["Space"] = 0x20,
        ["PageUp"] = 0x21, ["PageDown"] = 0x22, ["End"] = 0x23, ["Home"] = 0x24,
        ["ArrowLeft"] = 0x25, ["ArrowUp"] = 0x26, ["ArrowRight"] = 0x27, ["ArrowDown"] = 0x28,
        ["PrintScreen"] = 0x2C, ["Insert"] = 0x2D, ["Delete"] = 0x2E,
        ["NumpadMultiply"] = 0x6A, ["NumpadAdd"] = 0x6B, ["NumpadSubtract"] = 0x6D,
        ["NumpadDecimal"] = 0x6E, ["NumpadDivide"] = 0x6F, ["NumLock"] = 0x90, ["ScrollLock"] = 0x91,
        ["Semicolon"] = 0xBA, ["Equal"] = 0xBB, ["Comma"] = 0xBC, ["Minus"] = 0xBD, ["Period"] = 0xBE,
        ["Slash"] = 0xBF, ["Backquote"] = 0xC0, ["BracketLeft"] = 0xDB, ["Backslash"] = 0xDC,
        ["BracketRight"] = 0xDD, ["Quote"] = 0xDE, ["IntlBackslash"] = 0xE2,
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <returns>The virtual-key code, or 0 when the key is not known.</returns>
    public static int ToVirtualKey(string domCode)
    {
        if (Named.TryGetValue(domCode, out var vk))
            return vk;
        // Letter virtual keys equal the ASCII capital letter: "KeyQ" gives 'Q', 0x51.
        if (domCode.Length == 4 && domCode.StartsWith("Key", StringComparison.Ordinal) && domCode[3] is >= 'A' and <= 'Z')
            return domCode[3];
        // Digit virtual keys equal the ASCII digit: "Digit7" gives 0x37.
        if (domCode.Length == 6 && domCode.StartsWith("Digit", StringComparison.Ordinal) && char.IsAsciiDigit(domCode[5]))
            return domCode[5];
        // Numpad digits run from 0x60: "Numpad7" gives 0x67.
        if (domCode.Length == 7 && domCode.StartsWith("Numpad", StringComparison.Ordinal) && char.IsAsciiDigit(domCode[6]))
            return 0x60 + (domCode[6] - '0');
        // F1 to F24 run from 0x70: "F12" gives 0x6F + 12 = 0x7B. Names such as "F0" or "F25" fall
        // through to 0.
        if (domCode.Length is 2 or 3 && domCode[0] == 'F' && int.TryParse(domCode.AsSpan(1), out var f) && f is >= 1 and <= 24)
            return 0x6F + f;
        return 0;
    }
}
