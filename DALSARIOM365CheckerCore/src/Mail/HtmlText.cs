using System.Text;

namespace DALSARIO.M365Checker.Core.Mail;

/// <summary>HTML-zu-Text: nur Textlage rekonstruieren.</summary>
public static partial class HtmlText
{
    [System.Text.RegularExpressions.GeneratedRegex(@"(?is)<(script|style|head)\b.*?</\1\s*>")]
    private static partial System.Text.RegularExpressions.Regex Blocks();

    [System.Text.RegularExpressions.GeneratedRegex(@"(?i)<br\s*/?>|</(p|div|tr|li|h\d|table)\s*>")]
    private static partial System.Text.RegularExpressions.Regex Breaks();

    [System.Text.RegularExpressions.GeneratedRegex(@"(?s)<[^>]*>")]
    private static partial System.Text.RegularExpressions.Regex Tags();

    /// <summary>Entfernt script-, style- und head-Blöcke, wandelt Zeilen-Tags in Umbrüche und
    /// strippt die übrigen Tags.</summary>
    public static string ToText(string? html)
    {
        if (string.IsNullOrEmpty(html)) return "";
        // Removing these blocks first keeps script and style content out of the text. The
        // back-reference needs the matching closing tag.
        var t = Blocks().Replace(html, " ");
        // Breaks are inserted before stripping tags, because the stripper would remove the
        // markers.
        t = Breaks().Replace(t, "\n");
        t = Tags().Replace(t, "");
        // Entities are decoded after stripping, so "&lt;b&gt;" stays as the text "<b>".
        t = System.Net.WebUtility.HtmlDecode(t);
        // Leerzeichen, Tabs und nbsp zusammenziehen, lange Leerzeilenfolgen kürzen.
        t = System.Text.RegularExpressions.Regex.Replace(t, @"[ \t\u00A0]+", " ");
        // Three or more line breaks in a row collapse to a single blank line.
        t = System.Text.RegularExpressions.Regex.Replace(t, @"(\s*\n\s*){3,}", "\n\n");
        return t.Trim();
    }

    /// <summary>Liest meta charset / content-type aus den ersten 4096 Bytes.</summary>
    public static Encoding DetectEncoding(byte[] data, Encoding fallback)
    {
        // Latin1 maps bytes 1:1 whatever the real encoding is, so the ASCII meta tag can be found.
        // Only the first 4096 bytes are searched.
        var head = Encoding.Latin1.GetString(data, 0, Math.Min(data.Length, 4096));
        var m = System.Text.RegularExpressions.Regex.Match(head, @"(?i)charset\s*=\s*[""']?([\w-]+)");
        return m.Success ? Charsets.Get(m.Groups[1].Value, fallback) : fallback;
    }
}
