/*
 * Decodes RFC 2047 encoded words, unfolds and splits raw header blocks into name/value fields, and
 * reads parameters from structured header values. Param sends quoted or plain values through
 * Decode, while RFC 2231 extended values are only percent-unescaped. Charset names go through
 * Charsets.Get, so an unknown name falls back to UTF-8 instead of failing.
 */
namespace DALSARIO.M365Checker.Core.Mail;

/// <summary>Dekodiert <c>=?charset?B|Q?…?=</c> (RFC 2047) in Headern.</summary>
public static partial class EncodedWords
{
    [System.Text.RegularExpressions.GeneratedRegex(@"\?=\s+=\?")]
    private static partial System.Text.RegularExpressions.Regex Gap();

    [System.Text.RegularExpressions.GeneratedRegex(@"=\?([^?]+)\?([bBqQ])\?([^?]*)\?=")]
    private static partial System.Text.RegularExpressions.Regex Word();

    public static string Decode(string? s)
    {
        if (string.IsNullOrEmpty(s) || !s.Contains("=?")) return s ?? "";
        // RFC 2047: Leerraum zwischen benachbarten encoded-words entfällt.
        s = Gap().Replace(s, "?==?");
        return Word().Replace(s, m =>
        {
            try
            {
                // A charset such as "utf-8*en" carries an RFC 2231 language suffix after '*'; only
                // the part before it is looked up.
                var cs = Charsets.Get(m.Groups[1].Value.Split('*')[0]);
                char enc = m.Groups[2].Value.Length == 1 ? char.ToLowerInvariant(m.Groups[2].Value[0]) : 'b';
                // Q encoding writes spaces as '_', so they are mapped back before the
                // quoted-printable step.
                byte[] raw = enc == 'b'
                    ? Convert.FromBase64String(PadBase64(m.Groups[3].Value))
                    : QuotedPrintable.Decode(m.Groups[3].Value.Replace('_', ' '));
                return cs.GetString(raw);
            }
            catch (FormatException) { return m.Value; } // Kodierung ungültig → wörtlich belassen
        });
    }

    /// <summary>Entfernt Fremdzeichen und ergänzt fehlendes Padding; ein überzähliges Zeichen fällt weg.</summary>
    internal static string PadBase64(string s)
    {
        // Any '=' already present is removed too, so padding is recomputed rather than doubled.
        s = System.Text.RegularExpressions.Regex.Replace(s, "[^A-Za-z0-9+/]", "");
        // Base64 needs a multiple of four characters: 6 characters get "==" to reach 8, 7 get "=",
        // and 5 lose their last character because a single leftover cannot form a byte.
        return (s.Length % 4) switch
        {
            1 => s[..^1],
            2 => s + "==",
            3 => s + "=",
            _ => s,
        };
    }

    public static List<HeaderField> ParseHeaders(string? raw)
    {
        var hs = new List<HeaderField>();
        if (string.IsNullOrEmpty(raw)) return hs;
        // Unfaltung: Folgezeilen (mit WSP beginnend) gehören zum Vorgängerwert.
        var unfolded = System.Text.RegularExpressions.Regex.Replace(raw, @"\r?\n[ \t]+", " ");
        foreach (var line in unfolded.Split('\n'))
        {
            var l = line.TrimEnd('\r');
            var colon = l.IndexOf(':');
            // The name is the text before the first colon, so a value may itself contain colons.
            if (colon <= 0 || l[..colon].Contains(' ')) continue; // ungültiger Header-Name → ignorieren
            hs.Add(new(l[..colon].Trim(), l[(colon + 1)..].Trim()));
        }
        return hs;
    }

    public static string? Param(string? header, string name)
    {
        if (string.IsNullOrEmpty(header)) return null;
        // RFC 2231 ext-value: name*=charset'lang'%data – geht vor dem normalen Parameter,
        // sonst schnappt "name=" auch "name*=" mit und liest den Codepagenamen als Wert.
        var ext = System.Text.RegularExpressions.Regex.Match(header,
            $@"(?i)(?:^|;)\s*{name}\*=\s*([^']*)'[^']*'([^;\s]+)");
        if (ext.Success)
        {
            try { return Uri.UnescapeDataString(ext.Groups[2].Value); } catch (UriFormatException) { return ext.Groups[2].Value; }
        }
        var m = System.Text.RegularExpressions.Regex.Match(header,
            $@"(?i)(?:^|;)\s*{name}\s*=\s*(?:""([^""]*)""|([^;\s]+))");
        if (!m.Success) return null;
        return Decode(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
    }
}
