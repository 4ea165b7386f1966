using System.Text;

namespace ValneRo.Transcript;

public static class TextUtil
{
    /// <summary>
    /// True for a character that is "CJK" for joining purposes: Han ideographs (incl. the
    /// extension blocks and compatibility ideographs) and Kana. CJK text has no
    /// inter-word spaces, so juxtaposed CJK parts are concatenated rather than space-joined.
    /// </summary>
    public static bool IsCjk(Rune r)
    {
        int c = r.Value;
        return c is >= 0x4E00 and <= 0x9FFF    // CJK Unified Ideographs
            or >= 0x3400 and <= 0x4DBF         // Extension A
            or >= 0x20000 and <= 0x2A6DF       // Extension B
            or >= 0xF900 and <= 0xFAFF         // Compatibility Ideographs
            or >= 0x3040 and <= 0x309F         // Hiragana
            or >= 0x30A0 and <= 0x30FF;        // Katakana
    }

    /// <summary>
    /// Concatenate parts with a single ASCII space, except when both sides are CJK (no space).
    /// This is the "subword-aware join": English parts get a space; CJK parts pack.
    /// </summary>
    public static string JoinTexts(IReadOnlyList<string> parts)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < parts.Count; i++)
        {
            string p = parts[i];
            if (i == 0)
            {
                sb.Append(p);
                continue;
            }

            string prev = parts[i - 1];
            // Spaces are only skipped when the boundary characters on both sides are CJK. An empty
            // part on either side still gets a separating space, so empty parts produce double
            // spaces.
            if (prev.Length > 0 && p.Length > 0 && IsCjk(LastRune(prev)) && IsCjk(FirstRune(p)))
            {
                sb.Append(p);
            }
            else
            {
                sb.Append(' ');
                sb.Append(p);
            }
        }
        return sb.ToString();
    }

    /// <summary>Millisecond-granular monotonic time base; rounds half-away-from-zero.</summary>
    public static long Ms(double sec) =>
        double.IsNaN(sec) || double.IsInfinity(sec)
            ? 0L
            : (long)Math.Round(sec * 1000.0, MidpointRounding.AwayFromZero);

    private static Rune FirstRune(string s) => Rune.GetRuneAt(s, 0);

    private static Rune LastRune(string s)
    {
        int i = s.Length - 1;
        // A trailing surrogate pair is read from its high half, so a final Extension B ideograph
        // is seen as one rune.
        if (i >= 0 && char.IsLowSurrogate(s[i]))
        {
            i -= 1;
        }
        return Rune.GetRuneAt(s, i);
    }
}
