/*
 * Turns hotkey text such as "Strg+Umschalt+F5" into a modifier bit mask, a key code and a
 * normalized German label. Tokens are split on "+" and matched without regard to case. Modifier
 * words set flag bits, and exactly one other token must resolve to a letter, a digit or a key from
 * F1 to F12. Every parsed result also carries the no-repeat flag.
 */
namespace LormeVio.Connector.MicroSip.Windows.Services;

public static class GlobalHotkeyParser
{
    /// <summary>
    /// Each flag is a distinct bit, so several modifiers combine with bitwise OR into one value.
    /// </summary>
    public const uint ModAlt = 0x0001;
    public const uint ModControl = 0x0002;
    public const uint ModShift = 0x0004;
    public const uint ModWin = 0x0008;
    public const uint ModNoRepeat = 0x4000;

    public readonly record struct HotkeyDefinition(uint Modifiers, uint VirtualKey, string NormalizedLabel);

    public static bool TryParse(string? value, out HotkeyDefinition definition)
    {
        definition = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        uint modifiers = 0;
        uint? virtualKey = null;
        var labels = new List<string>();

        // Empty tokens are dropped, so "Strg++A" parses like "Strg+A". A repeated modifier keeps
        // its bit but adds its label again, so "ctrl+ctrl+a" gives the label "Strg+Strg+A".
        foreach (var rawToken in value.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var token = rawToken.ToLowerInvariant();
            switch (token)
            {
                case "strg" or "ctrl" or "control":
                    modifiers |= ModControl;
                    labels.Add("Strg");
                    continue;
                case "alt":
                    modifiers |= ModAlt;
                    labels.Add("Alt");
                    continue;
                case "umschalt" or "shift":
                    modifiers |= ModShift;
                    labels.Add("Umschalt");
                    continue;
                case "windows" or "win":
                    modifiers |= ModWin;
                    labels.Add("Win");
                    continue;
            }

            // A second non-modifier token such as the "B" in "A+B" makes the whole text invalid.
            if (virtualKey is not null)
            {
                return false;
            }

            if (!TryResolveVirtualKey(token, out var resolvedKey, out var keyLabel))
            {
                return false;
            }

            virtualKey = resolvedKey;
            labels.Add(keyLabel);
        }

        // Text made only of modifiers, such as "Strg+Alt", is rejected because it names no key.
        if (virtualKey is null)
        {
            return false;
        }

        // Labels follow the input order, so "shift+ctrl+x" becomes "Umschalt+Strg+X".
        definition = new HotkeyDefinition(modifiers | ModNoRepeat, virtualKey.Value, string.Join("+", labels));
        return true;
    }

    private static bool TryResolveVirtualKey(string token, out uint virtualKey, out string label)
    {
        virtualKey = 0;
        label = string.Empty;

        // A single character maps to its uppercase character code, so "a" gives 0x41 and "7" gives
        // 0x37. A lone "f" is therefore the letter F and not a function key.
        if (token.Length == 1)
        {
            var character = char.ToUpperInvariant(token[0]);
            if (character is >= 'A' and <= 'Z')
            {
                virtualKey = character;
                label = character.ToString();
                return true;
            }

            if (character is >= '0' and <= '9')
            {
                virtualKey = character;
                label = character.ToString();
                return true;
            }

            return false;
        }

        // "f5" gives 0x70 + (5 - 1) = 0x74 with the label "F5". "f0", "f13" and other multi-letter
        // names such as "esc" are rejected.
        if (token[0] == 'f' && int.TryParse(token[1..], out var functionKeyNumber) && functionKeyNumber is >= 1 and <= 12)
        {
            virtualKey = (uint)(0x70 + (functionKeyNumber - 1));
            label = "F" + functionKeyNumber;
            return true;
        }

        return false;
    }
}
