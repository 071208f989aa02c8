/*
 * Reads an Outlook .msg file into a ParsedMail by looking up MAPI properties in the compound file.
 * Variable-length properties are streams named by tag and type, read through Str and Bin.
 * Fixed-size properties come from the properties stream, decoded by ReadFixed and read with Int
 * and Long. Read recurses into embedded message attachments, and each recipient and attachment is
 * a sub-storage with its own property streams. The internet codepage chosen first decodes all ANSI
 * strings, and the transport headers finally fill in fields that are still missing.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace DALSARIO.M365Checker.Core.Mail;

/// <summary>
/// Outlook-MSG: die MAPI-Eigenschaften liegen als
/// __substg1.0_TTTTPPPP-Streams im CFB-Container [MS-OXMSG].
/// TTTT ist die Eigenschaft, PPPP der Typ: 001F = UTF-16, 001E = ANSI,
/// 0102 = Binaer.
/// </summary>
public static class MsgReader
{
    /// <summary>
    /// Constructing the CompoundFile throws InvalidDataException for data that is not a compound
    /// file.
    /// </summary>
    public static ParsedMail Read(byte[] data) => Read(new CompoundFile(data), null, false, 0);

    internal static ParsedMail Read(CompoundFile cf, CompoundFile.Entry? storage,
        bool embedded, int depth)
    {
        var kids = cf.Children(storage ?? cf.Root);
        // The properties stream header is 32 bytes for the top-level message and 24 bytes for an
        // embedded one.
        var props = ReadFixed(cf, kids, embedded ? 24 : 32);
        // 3FDE: internet codepage der Nachricht (bevorzugt)
        int? inetCode = Int(props, "3FDE0003") ?? Int(props, "3FFD0003");
        // Type 0003 is a 32-bit integer. A missing or non-positive codepage leaves ANSI strings
        // decoded as Windows-1252.
        var ansi = inetCode is > 0 ? Charsets.Get(inetCode.Value, Charsets.Windows1252) : Charsets.Windows1252;

        var mail = new ParsedMail
        {
            Format = embedded ? "Outlook-Element (eingebettet)" : "Outlook .msg",
        };
        // 007D: Transport-Kopfzeilen [MS-OXMSG].
        mail.RawHeaders = Str(cf, kids, "007D", ansi);
        mail.Headers = EncodedWords.ParseHeaders(mail.RawHeaders);
        mail.Subject = Str(cf, kids, "0037", ansi);
        mail.Text = Str(cf, kids, "1000", ansi);
        // HTML-Body: Charset aus dem Markup erkennen, sonst die
        // Internet-Codepage bzw. UTF-8.
        byte[]? htmlBytes = Bin(cf, kids, "1013");
        // An empty binary stream counts as missing, so the string variants of 1013 are tried
        // instead.
        if (htmlBytes != null && htmlBytes.Length > 0)
        {
            // The fallback passed in is the message codepage when one was given, otherwise UTF-8;
            // trailing NULs are then removed.
            var enc = HtmlText.DetectEncoding(
                htmlBytes, inetCode is > 0 ? ansi : Encoding.UTF8);
            mail.Html = enc.GetString(htmlBytes).TrimEnd('\0');
        }
        else mail.Html = Str(cf, kids, "1013", ansi);
        // RTF-Body, wenn kein HTML vorliegt: komprimiert
        // 1009 → LZFu → RTF [MS-OXRTFCP].
        if (string.IsNullOrEmpty(mail.Html))
        {
            byte[]? rtf = Bin(cf, kids, "1009");
            // Compressed RTF starts with a 16-byte header, so shorter data is skipped.
            if (rtf != null && rtf.Length > 16)
            {
                try
                {
                    // Decompressed RTF that wraps HTML fills Html. Plain RTF text only fills Text
                    // when no text body was found. Only InvalidDataException is caught here.
                    var (body, isHtml) = Rtf.Extract(Rtf.Decompress(rtf));
                    if (isHtml) mail.Html = body;
                    else if (string.IsNullOrWhiteSpace(mail.Text)) mail.Text = body;
                }
                catch (InvalidDataException) { /* defekter RTF-Strom — dann eben ohne Body */ }
            }
        }
        // Absenderadresse: zuerst 5D02/5D01, dann 0065/0C1F, sofern SMTP.
        string? fromAddr = Str(cf, kids, "5D02", ansi) ?? Str(cf, kids, "5D01", ansi)
                         ?? Smtp(Str(cf, kids, "0065", ansi)) ?? Smtp(Str(cf, kids, "0C1F", ansi));
        string? fromName = Str(cf, kids, "0042", ansi) ?? Str(cf, kids, "0C1A", ansi);
        // 5D02 and 5D01 are taken as they are, while 0065 and 0C1F are used only if Smtp accepts
        // them. The address is lowercased, and From is set only when a name or an address exists.
        if (fromAddr != null || fromName != null)
            mail.From = new EmailAddress(fromName ?? "", (fromAddr ?? "").ToLowerInvariant());

        // Empfänger: __recip_version1.0_#XXXXXXXX, Rolle aus recipient_type.
        var recips = kids.Where(k => k.Key.StartsWith("__recip_version1.0_",
            StringComparison.OrdinalIgnoreCase)).OrderBy(k => k.Key);
        // Recipient storages are processed in order of their storage names.
        foreach (var (_, recip) in recips)
        {
            var pk = cf.Children(recip);
            // Recipient and attachment property streams use an 8-byte header.
            var pp = ReadFixed(cf, pk, 8);
            // 39FE is taken as it is, and 3003 only if it looks like SMTP; otherwise the address
            // stays empty.
            string? smtp = Str(cf, pk, "39FE", ansi) ?? Smtp(Str(cf, pk, "3003", ansi)) ?? "";
            var addr = new EmailAddress(Str(cf, pk, "3001", ansi) ?? "", smtp.ToLowerInvariant());
            // Value 2 goes to Cc and 3 to Bcc. Any other value, or a missing property, goes to To.
            switch (Int(pp, "0C150003"))
            {
                case 2: mail.Cc.Add(addr); break;
                case 3: mail.Bcc.Add(addr); break;
                default: mail.To.Add(addr); break;
            }
        }

        // Zeitstempel (PT_SYSTIME): 0E06, sonst 0039.
        long? filetime = Long(props, "0E060040") ?? Long(props, "00390040");
        // Type 0040 is a 64-bit FILETIME. Only positive values are converted, and values outside
        // the DateTime range are ignored.
        if (filetime is > 0)
        {
            try
            {
                var dt = DateTime.FromFileTimeUtc(filetime.Value);
                // The invariant culture keeps day and month names in English whatever the system
                // culture.
                mail.Date = dt.ToString("ddd, dd MMM yyyy HH:mm:ss 'UTC'",
                    CultureInfo.InvariantCulture);
            }
            catch (ArgumentOutOfRangeException) { /* defektes Zeitfeld */ }
        }
        mail.MessageId = Str(cf, kids, "1035", ansi);

        // Anlagen: __attach_version1.0_#XXXXXXXX
        var attachments = kids.Where(k => k.Key.StartsWith("__attach_version1.0_",
            StringComparison.OrdinalIgnoreCase)).OrderBy(k => k.Key);
        foreach (var (_, att) in attachments)
        {
            var pk = cf.Children(att);
            var pp = ReadFixed(cf, pk, 8);
            var a = new MailAttachment
            {
                Name = Str(cf, pk, "3707", ansi) ?? Str(cf, pk, "3704", ansi)
                       ?? Str(cf, pk, "3001", ansi) ?? "",
                MimeType = Str(cf, pk, "370E", ansi),
                ContentId = Str(cf, pk, "3712", ansi),
                Hidden = Int(pp, "7FFE000B") is not (null or 0),
            };
            // eingebettete Nachricht statt Bytes
            if (pk.TryGetValue("__substg1.0_3701000D", out var subStorage)
                && subStorage.IsStorage && depth < 10)
            {
                // A 3701000D storage is parsed as a message below depth 10. Beyond that, the else
                // branch looks for a binary 3701 stream and otherwise stores an empty array.
                a.Embedded = Read(cf, subStorage, true, depth + 1);
                if (a.Name.Length == 0)
                    a.Name = (a.Embedded.Subject ?? "Eingebettete Mail") + ".msg";
            }
            else
            {
                a.Data = Bin(cf, pk, "3701") ?? [];
            }
            mail.Attachments.Add(a);
        }

        // Fehlende Felder aus den Transport-Kopfzeilen ergänzen, ohne
        // vorhandene Empfängerlisten zu verlieren.
        if (mail.Headers.Count > 0)
        {
            // The recipient lists are saved first. If To or Cc is empty after CompleteFromHeaders,
            // the lists read from the recipient storages are put back.
            var toPart = mail.To;
            var ccPart = mail.Cc;
            mail.CompleteFromHeaders();
            if (mail.To.Count == 0) mail.To = toPart;
            if (mail.Cc.Count == 0) mail.Cc = ccPart;
        }
        return mail;
    }

    /// <summary>Adresse nur, wenn sie nach SMTP aussieht (keine Exchange-X500-Pfade).</summary>
    private static string? Smtp(string? s)
    {
        // Rejects values without an @ and any value starting with /.
        if (s == null || !s.Contains('@') || s.StartsWith('/')) return null;
        return s;
    }

    /// <summary>
    /// The UTF-16 stream wins over the ANSI one, and trailing NULs are stripped. Null means neither
    /// stream exists, which lets callers chain fallbacks with ??.
    /// </summary>
    private static string? Str(CompoundFile cf, Dictionary<string, CompoundFile.Entry> kids, string tag, Encoding ansi)
    {
        // String-Varianten: 001F Unicode, 001E ANSI.
        if (kids.TryGetValue("__substg1.0_" + tag + "001F", out var u))
            return Encoding.Unicode.GetString(cf.Read(u)).TrimEnd('\0');
        if (kids.TryGetValue("__substg1.0_" + tag + "001E", out var a))
            return ansi.GetString(cf.Read(a)).TrimEnd('\0');
        return null;
    }

    /// <summary>
    /// A storage under the binary name yields null, just like a missing stream.
    /// </summary>
    private static byte[]? Bin(CompoundFile cf, Dictionary<string, CompoundFile.Entry> kids, string tag) =>
        kids.TryGetValue("__substg1.0_" + tag + "0102", out var e) && !e.IsStorage ? cf.Read(e) : null;

    /// <summary>Properties-Part: Header 32 (Nachricht), 24 (eingebettet) bzw. 8 Byte (Empfänger/Anlage), dann 16-Byte-Einträge.</summary>
    private static Dictionary<string, byte[]> ReadFixed(
        CompoundFile cf, Dictionary<string, CompoundFile.Entry> kids, int headerLength)
    {
        var result = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // Without a properties stream the map is empty, so every Int and Long lookup returns null.
        if (!kids.TryGetValue("__properties_version1.0", out var props)) return result;
        var data = cf.Read(props);
        for (int p = headerLength; p + 16 <= data.Length; p += 16)
        {
            // Each 16-byte entry holds the tag (property ID in the high 16 bits, type in the low
            // 16) at offset 0 and the value in its last 8 bytes. Printed as 8 hex digits, the tag
            // gives keys like 0C150003, and a repeated tag keeps its last value.
            var tag = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(p)).ToString("X8");
            result[tag] = data[(p + 8)..(p + 16)];
        }
        return result;
    }

    /// <summary>
    /// Reads the first 4 of the 8 value bytes.
    /// </summary>
    private static int? Int(Dictionary<string, byte[]> p, string tag) =>
        p.TryGetValue(tag, out var b) ? BinaryPrimitives.ReadInt32LittleEndian(b) : null;

    private static long? Long(Dictionary<string, byte[]> p, string tag) =>
        p.TryGetValue(tag, out var b) ? BinaryPrimitives.ReadInt64LittleEndian(b) : null;
}
