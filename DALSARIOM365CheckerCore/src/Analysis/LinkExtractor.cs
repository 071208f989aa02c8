using System.Net;
using System.Text.RegularExpressions;
using DALSARIO.M365Checker.Core.Mail;

namespace DALSARIO.M365Checker.Core.Analysis;

/// <summary>Aus einer EML/MSG-Mail alles Prüfbare holen: Links aus dem HTML, nackte URLs aus
/// dem Text.</summary>
public static partial class LinkExtractor
{
    // GeneratedRegex: kompiliert statt interpretiert.
    // HTML-Anker MIT ihrem Text — der Name des Ziels steht oft im Text, nicht im Link.
    [GeneratedRegex(@"(?is)<a\b([^>]*)>(.*?)</a\s*>")]
    private static partial Regex Anchor();
    // Alle anderen linktragenden Tags: <area>/<form>/<iframe>/<frame>/<embed>/<object>
    // navigieren per href/action/src/data.
    [GeneratedRegex(@"(?is)<(area|form|iframe|frame|embed|object)\b([^>]*)>")]
    private static partial Regex OtherTags();
    /// <summary>
    /// Matches the whole tag, so content is read from the full match.
    /// </summary>
    [GeneratedRegex(@"(?is)<meta\b[^>]*http-equiv\s*=\s*[""']?refresh[^>]*>")]
    private static partial Regex MetaRefresh();
    [GeneratedRegex(@"(?i)\b(?:https?://|www\.)[^\s<>""'\]\[]+")]
    private static partial Regex Url();

    /// <summary>Wert von href=/src= — in ", ' oder ohne Anführung (kommt vor).</summary>
    public static string? Attr(string attrs, string name)
    {
        // Three forms are accepted: double-quoted, single-quoted, or bare up to whitespace or '>'.
        // The first occurrence in the attribute text wins. Entities are decoded, so "&amp;" in a
        // URL becomes "&".
        var m = Regex.Match(attrs, @"(?is)\b" + name + @"\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))");
        if (!m.Success) return null;
        for (var i = 1; i <= 3; i++)
            if (m.Groups[i].Success) return WebUtility.HtmlDecode(m.Groups[i].Value).Trim();
        return null;
    }

    /// <summary>Alle prüfbaren Ziele eines HTML: Label = sichtbarer Text bzw. Tag-Rolle
    /// in eckigen Klammern; Ziel = href/src/action/data/Meta-refresh-URL.</summary>
    public static List<(string Label, string Url)> FromHtml(string html)
    {
        var re = new List<(string Label, string Url)>();
        if (string.IsNullOrEmpty(html)) return re;

        // Results are grouped as anchors, then other tags, then meta refresh, not in document
        // order. Duplicates stay.
        foreach (Match m in Anchor().Matches(html))
        {
            var href = Attr(m.Groups[1].Value, "href");
            if (href is null) continue;
            var inner = m.Groups[2].Value;
            var label = Regex.Replace(HtmlText.ToText(inner), @"\s+", " ").Trim();
            // Image-only links get the alt text of their first img, or a placeholder, so such an
            // entry never has an empty label.
            if (label.Length == 0 && Regex.IsMatch(inner, @"(?i)<img"))
            {
                var imgAlt = Regex.Match(inner, @"(?is)<img\b([^>]*)>") is { Success: true } img
                    ? Attr(img.Groups[1].Value, "alt") : null;
                label = string.IsNullOrWhiteSpace(imgAlt) ? Lang.Choose("[Bild]", "[image]") : Lang.Choose("[Bild: " + imgAlt + "]", "[image: " + imgAlt + "]");
            }
            re.Add((label, href));
        }

        // form/iframe/frame/embed/object/area: Rolle statt Text. Label = Tag, damit das
        // Finding das *wie* benennt.
        foreach (Match m in OtherTags().Matches(html))
        {
            var tag = m.Groups[1].Value.ToLowerInvariant();
            // form uses action, object uses data, area uses href, and the rest use src.
            var attrName = tag == "area" ? "href" : tag == "form" ? "action"
                         : tag == "object" ? "data" : "src";
            var url = Attr(m.Groups[2].Value, attrName);
            if (url is { Length: > 0 }) re.Add(("[" + tag + "]", url));
        }

        // <meta http-equiv="refresh" content="0;url=…">: die Weiterleitung als Ziel.
        foreach (Match m in MetaRefresh().Matches(html))
        {
            var content = Attr(m.Value, "content") ?? "";
            // Takes the value after "url=" up to the next quote or the end of content.
            var u = Regex.Match(content, @"(?i)url\s*=\s*['""]?([^'""]+)");
            if (u.Success) re.Add(("[meta refresh]", u.Groups[1].Value.Trim()));
        }
        return re;
    }

    /// <summary>Nackte URLs im Text; abschließende Satzzeichen oder Markdown-Sternchen abtrennen.</summary>
    public static List<string> FromText(string text)
    {
        var re = new List<string>();
        if (string.IsNullOrEmpty(text)) return re;
        foreach (Match m in Url().Matches(text))
        {
            // TrimEnd removes a whole run, so a URL followed by ")." loses both characters.
            var val = m.Value.TrimEnd('.', ',', ';', ':', ')', '!', '?', '>', '*');
            // Duplicates are dropped while the order of first occurrence is kept.
            if (!re.Contains(val)) re.Add(val);
        }
        return re;
    }
}
