/*
 * Builds small multipart mails around crafted attachment bytes (ZIP archives, Outlook and Office
 * compound files, PDFs, images, UTF-16 text) and checks how the analysis classifies each
 * attachment. It also checks the notes and points each attachment gets, which links are pulled
 * from attachment content, and how an embedded mail becomes its own level. Tests that need saved
 * files go through MailCheck.RunAsync with a temp folder. The others call MailAnalyzer directly
 * through AnalyzeAsync, whose options set no attachment folder. Expected scores are sums of pinned
 * attachment and link points, so changing one weight breaks several assertions.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using DALSARIO.M365Checker.Core.Analysis;

namespace DALSARIO.M365Checker.Core.Tests;

/// <summary>Anhänge jeder Mailebene: speichern, erkennen, prüfen; eingebettete Mails als eigene Ebene.</summary>
public class AttachmentTests
{
    /// <summary>
    /// Each attachment follows a plain-text first part, so report numbers start at 1 for the first
    /// tuple. A Content-ID header is written only when one is given, which is how the inline-image
    /// test marks logo.gif.
    /// </summary>
    private static byte[] MailWith(params (string Name, byte[] Data, string? ContentId)[] attachments)
    {
        var sb = new StringBuilder("--m\nContent-Type: text/plain\n\nAnbei.\n");
        foreach (var (name, data, cid) in attachments)
            sb.Append($"--m\nContent-Type: application/octet-stream; name=\"{name}\"\nContent-Transfer-Encoding: base64\n{(cid == null ? "" : $"Content-ID: <{cid}>\n")}\n{Convert.ToBase64String(data, Base64FormattingOptions.InsertLineBreaks)}\n");
        // The sender is on a foreign domain and the recipient on dalsario.at. The trailing "--m--"
        // closes the multipart body after the last attachment.
        return Eml.Build("From: Buchhaltung <rechnung@lieferant.de>\nTo: Max Berger <max@dalsario.at>\nSubject: Rechnung 4711\nContent-Type: multipart/mixed; boundary=m", sb + "--m--\n");
    }

    /// <summary>
    /// Only OwnDomains is set, so AttachmentFolder stays null and nothing is written to disk.
    /// Assertions on SavedPath or folders belong in tests that use MailCheck.RunAsync.
    /// </summary>
    private static Task<MailReport> AnalyzeAsync(params (string Name, byte[] Data, string? ContentId)[] attachments) =>
        MailAnalyzer.AnalyzeAsync(Mail.MailLoader.Load(MailWith(attachments)), "test.eml", new AnalysisOptions { OwnDomains = ["dalsario.at"] }, default);

    private static byte[] ZipOf(params (string Name, string Content)[] entries)
    {
        // The archive is created with leaveOpen so the MemoryStream survives its disposal.
        // Disposing writes the central directory, so ToArray must come after the using block.
        // Latin1 maps each char 0–255 to one byte, so the NULs in Exe reach the entry unchanged.
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, content) in entries)
                using (var s = zip.CreateEntry(name).Open()) s.Write(Encoding.Latin1.GetBytes(content));
        return ms.ToArray();
    }

    /// <summary>
    /// "MZ" followed by 100 NUL chars; inside a ZIP it is expected to be reported as
    /// "Windows-Programm (EXE/DLL)".
    /// </summary>
    private static readonly string Exe = "MZ" + new string('\0', 100);
    /// <summary>
    /// An eight-byte PNG signature plus four zero bytes, enough for content detection to report
    /// "Bild (PNG)" whatever the file name says.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0];

    [Fact]
    public async Task ZipWithProgramAndHtmlDisguisedAsPdfAreSavedAndFlagged()
    {
        // The double extension .pdf.exe hides a program inside the archive; the note names the
        // entry and its detected kind.
        var zip = ZipOf(("Rechnung_4711.pdf.exe", Exe));
        var html = Encoding.UTF8.GetBytes("""<html><body><form action="https://dalsario-login.com/post"><input type="password" name="pw"></form></body></html>""");
        var folder = Eml.TempFolder();

        // Worked score: 5 for the ZIP holding a program, plus 7 for HTML posing as .pdf, plus 8
        // for the password form link, gives the asserted 20.
        var result = await MailCheck.RunAsync(MailWith(("Rechnungen.zip", zip, null), ("Rechnung_4711.pdf", html, null)), "rechnung.eml", folder, "Rechnung", ["dalsario.at"], false);

        var r = result.Report;
        var (first, second) = (r.Attachments[0], r.Attachments[1]);
        Assert.Equal((1, "ZIP-Archiv", 5, "Mail"), (first.No, first.Kind, first.Points, first.Level));
        Assert.Equal(["enthält Rechnung_4711.pdf.exe (Windows-Programm (EXE/DLL))"], first.Notes);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(zip)), first.Sha256);
        Assert.Equal(zip, File.ReadAllBytes(first.SavedPath!));
        // Saved files are named "<No>_<Name>.bin" inside the report's attachment folder, which
        // lies under the folder passed to RunAsync.
        Assert.Equal(Path.Combine(r.AttachmentFolder!, "1_Rechnungen.zip.bin"), first.SavedPath);
        Assert.StartsWith(folder, r.AttachmentFolder);
        Assert.Equal(("HTML-Seite", 7), (second.Kind, second.Points));
        Assert.Contains("Endung .pdf passt nicht zum Inhalt (HTML-Seite)", second.Notes);
        Assert.Equal(html, File.ReadAllBytes(Path.Combine(r.AttachmentFolder!, "2_Rechnung_4711.pdf.bin")));
        // The form action inside the HTML attachment is the only link. Its source names the
        // attachment number plus "[form]".
        var link = Assert.Single(r.Links);
        Assert.Equal(("Anhang 2 [form]", "https://dalsario-login.com/post", 8), (link.Source, link.Target, link.Points));
        Assert.Contains(r.Findings, f => f.Text == "Anhang Rechnungen.zip: enthält Rechnung_4711.pdf.exe (Windows-Programm (EXE/DLL))" && f.Points == 5);
        Assert.Equal(20, r.Score);
        Assert.Equal(Verdict.Phishing, r.Verdict);
    }

    [Fact]
    public async Task OutlookMsgIsReadWithSenderRecipientBodyAndAttachment()
    {
        // Builds an Outlook .msg as a compound file; the nested dictionaries become storages for
        // one recipient and one attachment.
        var msg = CompoundFileWriter.Build(new()
        {
            ["__substg1.0_0037001F"] = CompoundFileWriter.Text("Neue Bankverbindung"),
            ["__substg1.0_1000001F"] = CompoundFileWriter.Text("Bitte die dringende Überweisung heute auf das neue Konto."),
            ["__substg1.0_0C1A001F"] = CompoundFileWriter.Text("Anna Kern"),
            ["__substg1.0_5D01001F"] = CompoundFileWriter.Text("anna.kern@gmail.com"),
            ["__recip_version1.0_#00000000"] = new Dictionary<string, object>
            {
                ["__substg1.0_3001001F"] = CompoundFileWriter.Text("Max Berger"),
                ["__substg1.0_39FE001F"] = CompoundFileWriter.Text("max@dalsario.at"),
            },
            ["__attach_version1.0_#00000000"] = new Dictionary<string, object>
            {
                ["__substg1.0_3707001F"] = CompoundFileWriter.Text("Konto.txt"),
                ["__substg1.0_370E001F"] = CompoundFileWriter.Text("text/plain"),
                ["__substg1.0_37010102"] = Encoding.UTF8.GetBytes("Neue IBAN bitte hier bestätigen: https://konto-update.top/form"),
            },
        });

        var r = (await MailCheck.RunAsync(msg, "bank.msg", Eml.TempFolder(), "bank", ["dalsario.at"], false)).Report;

        Assert.Equal("Neue Bankverbindung", r.Subject);
        Assert.Equal([("Format", "Outlook .msg"), ("Von", "Anna Kern <anna.kern@gmail.com>"), ("An", "Max Berger <max@dalsario.at>"), ("Betreff", "Neue Bankverbindung")],
            r.Sections[0].Fields.Select(f => (f.Name, f.Value)));
        Assert.Contains(r.Findings, f => f.Text.Contains("„dringende Überweisung“"));
        var a = Assert.Single(r.Attachments);
        // Size 63: the attachment text has 62 characters, but "ä" takes two bytes in UTF-8.
        Assert.Equal(("Konto.txt", "Text", "text/plain", 63L), (a.Name, a.Kind, a.MimeType, a.Size));
        // The URL inside the text attachment is extracted as a link with source "Anhang 1" and 1
        // point.
        Assert.Equal(("Anhang 1", "https://konto-update.top/form", 1), (r.Links[0].Source, r.Links[0].Target, r.Links[0].Points));
    }

    [Fact]
    public async Task ForwardedMailAsAttachmentIsItsOwnLevel()
    {
        // The outer mail passes SPF, DKIM and DMARC for the own domain. The message/rfc822 part
        // carries a lookalike PayPal sender whose DMARC fails.
        var data = Eml.Build("""
            From: Max Berger <max@dalsario.at>
            To: it@dalsario.at
            Subject: WG: komische Mail
            Authentication-Results: spf=pass smtp.mailfrom=dalsario.at; dkim=pass header.d=dalsario.at; dmarc=pass header.from=dalsario.at
            Content-Type: multipart/mixed; boundary=x
            """, """
            --x
            Content-Type: text/plain

            Ist die echt?
            --x
            Content-Type: message/rfc822

            From: "PayPal" <service@paypal-konto.top>
            Subject: Konto gesperrt
            Authentication-Results: dmarc=fail header.from=paypal-konto.top
            Content-Type: text/html

            <a href="https://paypal-konto.top/login">PayPal-Konto entsperren</a>
            --x--
            """);

        var r = (await MailCheck.RunAsync(data, "wg.eml", Eml.TempFolder(), "wg", ["dalsario.at"], false)).Report;

        // The embedded mail gets a level named from its attachment number and its subject plus
        // ".eml".
        Assert.Equal(["Mail", "Anhang 1: Konto gesperrt.eml"], r.Sections.Select(s => s.Level));
        Assert.Equal("E-Mail (eingebettet)", r.Attachments.Single().Kind);
        // An embedded mail is analysed as its own level and not saved as a .bin, so SavedPath
        // stays null.
        Assert.Null(r.Attachments[0].SavedPath);
        // Every finding sits on the embedded level; the passing outer mail adds none. The five
        // points total 12.
        Assert.All(r.Findings, f => Assert.Equal("Anhang 1: Konto gesperrt.eml", f.Level));
        Assert.Equal([4, 3, 3, 1, 1], r.Findings.Select(f => f.Points).OrderDescending());
        Assert.Equal(Verdict.Phishing, r.Verdict);
    }

    [Fact]
    public async Task ZipEntriesThatRunOrAreEncryptedCount()
    {
        var locked = ZipOf(("geheim.txt", "x"));
        // Finds the last central directory record. Offset 8 in it is the general purpose bit flag,
        // and setting bit 0 marks the entry encrypted; the local header is left untouched.
        var central = locked.AsSpan().LastIndexOf("PK\u0001\u0002"u8);
        locked[central + 8] |= 1;

        var r = await AnalyzeAsync(("skript.zip", ZipOf(("liesmich.txt", "Hallo"), ("start.js", "var shell = 1;")), null), ("locked.zip", locked, null), ("harmlos.zip", ZipOf(("a.txt", "Hallo")), null));

        // 5 for the archive with a .js entry (the .txt beside it adds no note), 3 for the
        // encrypted one, 0 for the harmless one.
        Assert.Equal([5, 3, 0], r.Attachments.Select(a => a.Points));
        Assert.Equal(["enthält start.js (Skript)"], r.Attachments[0].Notes);
    }

    [Fact]
    public async Task MacrosAndPasswordProtectionInOfficeFilesCount()
    {
        // An OOXML Word container that includes a VBA project.
        var docm = ZipOf(("word/document.xml", "<w:document/>"), ("word/vbaProject.bin", "vba"));
        // A legacy Word compound file with a Macros/VBA storage.
        var oldDoc = CompoundFileWriter.Build(new() { ["WordDocument"] = new byte[10], ["Macros"] = new Dictionary<string, object> { ["VBA"] = new Dictionary<string, object> { ["dir"] = new byte[4] } } });
        // A compound file holding only encryption streams, named .docx; it is expected to be
        // recognised by content rather than by extension.
        var encrypted = CompoundFileWriter.Build(new() { ["EncryptionInfo"] = new byte[8], ["EncryptedPackage"] = new byte[16] });

        var r = await AnalyzeAsync(("bericht.docm", docm, null), ("alt.doc", oldDoc, null), ("geheim.docx", encrypted, null));

        // Macros in either Word format count 4; password protection counts 3.
        Assert.Equal([("Word-Dokument (OOXML)", 4), ("Word-Dokument 97–2003", 4), ("Kennwortgeschütztes Office-Dokument", 3)], r.Attachments.Select(a => (a.Kind, a.Points)));
    }

    [Fact]
    public async Task PdfActionsInCompressedStreamsAndLinksAreFound()
    {
        var packed = new MemoryStream();
        // The /OpenAction exists only inside a zlib-compressed stream, so it is found only if
        // FlateDecode streams are inflated.
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true)) z.Write("/OpenAction << /S /JavaScript /JS (app.alert(1)) >>"u8);
        // The Latin1 round trip keeps the compressed bytes unchanged. The /URI action sits in an
        // uncompressed object.
        var pdf = Encoding.Latin1.GetBytes("%PDF-1.7\n1 0 obj << /A << /S /URI /URI (https://pdf-ziel.example/x) >> >> endobj\n2 0 obj << /Filter /FlateDecode /Length "
            + packed.Length + " >>\nstream\n" + Encoding.Latin1.GetString(packed.ToArray()) + "\nendstream\nendobj\n%%EOF");

        var r = await AnalyzeAsync(("formular.pdf", pdf, null), ("plain.pdf", "%PDF-1.7\n%%EOF"u8.ToArray(), null));

        Assert.Equal(["PDF mit automatischer Aktion (/OpenAction)"], r.Attachments[0].Notes);
        Assert.Empty(r.Attachments[1].Notes);
        // The URI action yields the single link, attributed to "Anhang 1". The bare PDF yields no
        // link and no note.
        Assert.Equal(("Anhang 1", "https://pdf-ziel.example/x"), (r.Links.Single().Source, r.Links[0].Target));
    }

    [Fact]
    public async Task ExtensionThatDoesNotFitTheContentCountsButInlineImagesAreOnlyListed()
    {
        // UTF-16 little-endian text with its BOM; it must still be detected as "Text" and have its
        // URL extracted.
        var utf16 = Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("Liebe Grüße\r\nhttps://notiz.example/a")).ToArray();
        // scan.pdf and logo.gif both carry PNG bytes under the wrong extension. Only logo.gif has
        // a Content-ID, which makes it an inline image.
        var r = await AnalyzeAsync(("scan.pdf", Png, null), ("logo.gif", Png, "logo@mail"), ("bild.png", Png, null), ("notiz.txt", utf16, null));

        Assert.Equal(["Endung .pdf passt nicht zum Inhalt (Bild (PNG))"], r.Attachments[0].Notes);
        // Only scan.pdf earns points (3 for the extension mismatch). The inline logo.gif is listed
        // with its real kind but scores 0.
        Assert.Equal([3, 0, 0, 0], r.Attachments.Select(a => a.Points));
        Assert.Equal("Bild (PNG)", r.Attachments[1].Kind);
        Assert.Equal(("Text", "https://notiz.example/a"), (r.Attachments[3].Kind, r.Links.Single().Target));
    }
}
