/*
 * Parses a MIME message into a ParsedMail. The bytes are mapped one-to-one to chars with Latin1,
 * so regexes can split headers, bodies and boundaries, and each part is turned back into its exact
 * original bytes before decoding. Read parses the top-level headers, then hands the whole message
 * to ParsePart. ParsePart recurses into multipart bodies, fills in the first inline text and HTML
 * parts, and turns every other leaf into an attachment. message/rfc822 parts go through Read again
 * as nested mails, with separate depth limits for multipart nesting and for embedded mails.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace DALSARIO.M365Checker.Core.Mail;

/// <summary>
/// MIME-Eingang (RFC 5322 / 2045–2049): .eml-Dateien. Header mit
/// Faltzeilen und RFC-2047-Wörtern, multipart-Rekursion über alle
/// Boundaries, Base64/Quoted-Printable/7bit/8bit, Anlagen aller Art,
/// message/rfc822 als eingebettete Mail.
/// </summary>
public static class MimeReader
{
    /// <summary>
    /// Depth 0 marks the outer message; it only affects the Format label and the embedded-mail
    /// limit.
    /// </summary>
    public static ParsedMail Read(byte[] data) => Read(data, 0);

    private static ParsedMail Read(byte[] data, int depth)
    {
        string raw = Encoding.Latin1.GetString(data); // 1:1-Abbild aller Bytes
        var (head, body) = Split(raw);
        var mail = new ParsedMail
        {
            Format = depth == 0 ? "E-Mail .eml (MIME)" : "Eingebettete Mail (message/rfc822)",
        };
        // Rohe Kopfzeilen: die Latin1-Zeichen zurück in die Originalbytes,
        // diese als UTF-8 gelesen.
        mail.RawHeaders = Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(head));
        mail.Headers = EncodedWords.ParseHeaders(mail.RawHeaders);
        mail.CompleteFromHeaders();
        // counter is shared by reference across the whole recursion, so unnamed attachments get
        // consecutive names teil1, teil2 and so on within one mail.
        int counter = 0;
        // The full text, headers included, is passed on, so the top-level Content-Type decides how
        // the body is split.
        ParsePart(raw, mail, depth, 0, ref counter);
        return mail;
    }

    /// <summary>
    /// Head and body are separated at the first empty line, with LF or CRLF endings. A leading line
    /// break means there are no headers, and without any empty line the whole text counts as
    /// header.
    /// </summary>
    private static (string Head, string Body) Split(string raw)
    {
        if (raw.StartsWith("\r\n"))
            return ("", raw[2..]);
        if (raw.StartsWith('\n'))
            return ("", raw[1..]);
        var m = Regex.Match(raw, "\\r?\\n\\r?\\n");
        return m.Success ? (raw[..m.Index], raw[(m.Index + m.Length)..]) : (raw, "");
    }

    private static void ParsePart(string raw, ParsedMail mail, int mailDepth, int depth,
        ref int counter)
    {
        // Multipart nesting deeper than 30 levels is dropped without any part being added.
        if (depth > 30) return;
        var (head, body) = Split(raw);
        var hdr = EncodedWords.ParseHeaders(Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(head)));
        string? Get(string n) =>
            hdr.FirstOrDefault(h => h.Name.Equals(n, StringComparison.OrdinalIgnoreCase))?.Value;
        // A missing Content-Type defaults to text/plain, so a bare body becomes the text.
        string contentType = Get("Content-Type") ?? "text/plain";
        string mime = contentType.Split(';')[0].Trim().ToLowerInvariant();
        string encoding = (Get("Content-Transfer-Encoding") ?? "").Trim().ToLowerInvariant();
        string? disposition = Get("Content-Disposition");
        string disp = disposition?.Split(';')[0].Trim().ToLowerInvariant() ?? "";
        // A filename from Content-Disposition wins over the name parameter of Content-Type.
        string? fileName = EncodedWords.Param(disposition, "filename")
                           ?? EncodedWords.Param(contentType, "name");

        if (mime.StartsWith("multipart/"))
        {
            string? boundary = EncodedWords.Param(contentType, "boundary");
            // A multipart part without a boundary yields nothing.
            if (string.IsNullOrEmpty(boundary)) return;
            // Inhalt zwischen --boundary und --boundary--, Trennlinien gehören nicht zum Teil.
            var marker = new Regex("(?m)^--" + Regex.Escape(boundary) + "(--)?[ \\t]*(?:\\r?\\n|\\z)");
            // A marker must start a line and may end in "--" plus trailing blanks. Text before the
            // first marker (the preamble) is never included.
            var matches = marker.Matches(body);
            for (int i = 0; i < matches.Count; i++)
            {
                // The closing marker ends the part list, and anything after it is ignored.
                if (matches[i].Groups[1].Success) break;
                int start = matches[i].Index + matches[i].Length;
                int end = i + 1 < matches.Count ? matches[i + 1].Index : body.Length;
                // With body "--b\r\nA\r\n--b--", the first match ends after "--b\r\n", the part is
                // "A\r\n", and stripping one line break leaves "A".
                string part = body[start..end];
                // Genau eine trennende Zeilenschaltung davor gehört nicht zum Teil.
                if (part.EndsWith("\r\n")) part = part[..^2];
                else if (part.EndsWith('\n')) part = part[..^1];
                ParsePart(part, mail, mailDepth, depth + 1, ref counter);
            }
            return;
        }

        // Teilinhalt nach Kodierung in rohe Bytes (Zeichen sind hier Byte
        // 0–255 dank Latin1-Abbild, die Zeilenumbrüche der Quelle bleiben).
        byte[] bytes = encoding switch
        {
            "base64" => DecodeBase64(body),
            "quoted-printable" => QuotedPrintable.Decode(body),
            _ => Encoding.Latin1.GetBytes(body),
        };

        string? charset = EncodedWords.Param(contentType, "charset");
        // Embedded mails are parsed recursively below depth 10. Deeper ones fall through and are
        // stored as plain attachments.
        if (mime == "message/rfc822" && mailDepth < 10)
        {
            var embedded = Read(bytes, mailDepth + 1);
            mail.Attachments.Add(new MailAttachment
            {
                Name = fileName ?? (embedded.Subject ?? "Eingebettete Mail") + ".eml",
                MimeType = mime,
                Data = bytes,
                Embedded = embedded,
            });
            return;
        }

        // Any filename makes a part an attachment, even with an inline disposition.
        bool attachment = disp == "attachment" || fileName != null;
        // Only the first inline text/plain part becomes the body; later ones fall through to the
        // attachments.
        if (!attachment && mime == "text/plain" && mail.Text == null)
        {
            mail.Text = Charsets.Get(charset, null).GetString(bytes);
            return;
        }
        if (!attachment && mime == "text/html" && mail.Html == null)
        {
            mail.Html = Charsets.Get(charset, null).GetString(bytes);
            return;
        }

        // Only attachments stored here count toward the numbering; embedded mails and body parts
        // do not.
        counter++;
        mail.Attachments.Add(new MailAttachment
        {
            Name = fileName ?? $"teil{counter}{GuessExtension(mime)}",
            MimeType = mime,
            Data = bytes,
            ContentId = Get("Content-ID")?.Trim('<', '>', ' '),
        });
    }

    private static byte[] DecodeBase64(string body)
    {
        // Text that is still not valid Base64 after padding keeps its raw bytes, instead of
        // failing the whole mail.
        try
        {
            return Convert.FromBase64String(EncodedWords.PadBase64(body));
        }
        catch (FormatException)
        {
            return Encoding.Latin1.GetBytes(body);
        }
    }

    /// <summary>
    /// Unknown types get the extension .dat.
    /// </summary>
    private static string GuessExtension(string type) => type switch
    {
        "text/plain" => ".txt",
        "text/html" => ".html",
        "text/calendar" => ".ics",
        "image/png" => ".png",
        "image/jpeg" => ".jpg",
        "image/gif" => ".gif",
        "application/pdf" => ".pdf",
        _ => ".dat",
    };
}
