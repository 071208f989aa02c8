/*
 * Turns address header values into EmailAddress records. ParseList splits the text on commas that
 * are outside double quotes, using the Item pattern. It trims each piece, passes it to Parse, and
 * drops pieces for which Parse returns null. Parse takes the name and address from the
 * angle-bracket form, or otherwise from the first Email match anywhere in the text. It then strips
 * a mailto: prefix, lowercases the address and decodes encoded words in the display name.
 */
namespace DALSARIO.M365Checker.Core.Mail;

/// <summary>
/// Zerlegt Adresslisten: "Anzeigename &lt;local@domain&gt;", reine Adresse, "mailto:"-Präfix,
/// Kommas innerhalb von Anführungszeichen.
/// </summary>
public static partial class AddressParser
{
    public static List<EmailAddress> ParseList(string? s)
    {
        var list = new List<EmailAddress>();
        if (string.IsNullOrWhiteSpace(s)) return list;
        foreach (System.Text.RegularExpressions.Match match in Item().Matches(s))
        {
            var part = match.Value.Trim();
            if (part.Length == 0) continue;
            var a = Parse(part);
            if (a != null) list.Add(a);
        }
        return list;
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"(?:""(?:[^""\\]|\\.)*""|[^,""])+")]
    private static partial System.Text.RegularExpressions.Regex Item();

    public static EmailAddress? Parse(string s)
    {
        s = s.Trim();
        string name, addr;

        var m = System.Text.RegularExpressions.Regex.Match(s, @"^(.*?)<([^>]*)>");
        if (m.Success)
        {
            name = m.Groups[1].Value.Trim().Trim('"').Trim();
            addr = m.Groups[2].Value.Trim();
        }
        else
        {
            // Nur E-Mail: irgendwo im Text.
            var em = Email().Match(s);
            // Non-empty text without an address becomes a name-only entry with an empty address;
            // text ending in ':' yields null, so ParseList leaves it out.
            if (!em.Success) return s.Length > 0 && !s.EndsWith(':') ? new EmailAddress(EncodedWords.Decode(s), "") : null;
            addr = em.Value;
            name = s.Replace(em.Value, "").Trim().Trim('"', '(', ')', ' ');
        }

        // The prefix check is case-insensitive and runs after either branch.
        if (addr.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) addr = addr[7..];
        return new EmailAddress(EncodedWords.Decode(name), addr.ToLowerInvariant());
    }

    // Lokalteil, @, Domain mit mindestens einem Punkt.
    [System.Text.RegularExpressions.GeneratedRegex(@"[\w.+'-]+@[\w-]+(?:\.[\w-]+)+")]
    public static partial System.Text.RegularExpressions.Regex Email();
}
