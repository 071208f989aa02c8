/*
 * Identifies what a byte array really contains by checking magic bytes and content patterns in a
 * fixed order, ignoring any file name. Detect tries the binary signatures first, then hands ZIP
 * containers to DetectZip and compound files to DetectOle, which refine the result from the names
 * of the entries inside. If no signature matches, it decodes the start of the data as text and
 * looks for markup, mail headers, script openings and, last of all, mostly printable characters.
 * Every result is a FileKind built from a localized display name, a category key and the
 * extensions that fit that content.
 */
using System.Buffers.Binary;

namespace DALSARIO.M365Checker.Core.Analysis;

/// <summary>Erkennt einen Dateityp an seinen Signaturen — unabhängig von der Endung.</summary>
/// <remarks>Eine Datei kann <c>Rechnung.pdf</c> heißen und trotzdem ein Windows-Programm sein; der Name ist dann
/// Absicht oder Zufall, der Inhalt ist die Wahrheit.</remarks>
public static class FileKinds
{
    /// <summary>
    /// Returns false instead of throwing when the data is shorter than off plus the pattern length,
    /// so every signature check is safe on short input.
    /// </summary>
    private static bool At(byte[] d, int off, params byte[] p) => d.Length >= off + p.Length && d.AsSpan(off, p.Length).SequenceEqual(p);

    public static FileKind Detect(byte[] d)
    {
        // Empty input gets its own kind with no extensions, before any indexing into the array.
        if (d.Length == 0) return new(Lang.Choose("leer", "empty"), "leer", []);
        // Latin1 maps each byte to exactly one char, so a position in head is also the byte offset
        // in d; at most the first 2048 bytes are examined as text.
        string head = System.Text.Encoding.Latin1.GetString(d, 0, Math.Min(d.Length, 2048));

        // PDF lässt bis zu 1024 Bytes Vorspann zu.
        int p = head.IndexOf("%PDF-", StringComparison.Ordinal);
        // The marker counts only when it starts before offset 1024; one found at, say, offset 1500
        // inside head is ignored.
        if (p >= 0 && p < 1024) return new(Lang.Choose("PDF-Dokument", "PDF document"), "pdf", ["pdf"]);

        // Both byte patterns lead to the ZIP path, which then decides between Office,
        // OpenDocument, app packages and a plain archive.
        if (At(d, 0, 0x50, 0x4B, 3, 4) || At(d, 0, 0x50, 0x4B, 5, 6)) return DetectZip(d);
        // Compound files are delegated so that MSG, legacy Office, MSI and password-protected
        // OOXML can be told apart by their storage names.
        if (Mail.CompoundFile.IsCompoundFile(d)) return DetectOle(d);

        if (At(d, 0, 0x52, 0x61, 0x72, 0x21)) return new(Lang.Choose("RAR-Archiv", "RAR archive"), "archiv", ["rar"]);
        if (At(d, 0, 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C)) return new(Lang.Choose("7-Zip-Archiv", "7-Zip archive"), "archiv", ["7z"]);
        if (At(d, 0, 0x1F, 0x8B)) return new(Lang.Choose("GZip-Archiv", "GZip archive"), "archiv", ["gz", "tgz"]);
        if (At(d, 0, 0x4D, 0x53, 0x43, 0x46)) return new(Lang.Choose("CAB-Archiv", "CAB archive"), "archiv", ["cab"]);
        // A leading MZ marks every PE file the same way, so the extension list covers all the
        // usual executable extensions.
        if (At(d, 0, 0x4D, 0x5A)) return new(Lang.Choose("Windows-Programm (EXE/DLL)", "Windows program (EXE/DLL)"), "programm", ["exe", "dll", "scr", "com", "cpl", "sys", "ocx"]);
        if (At(d, 0, 0x7F, 0x45, 0x4C, 0x46)) return new(Lang.Choose("Linux-Programm (ELF)", "Linux program (ELF)"), "programm", []);
        if (At(d, 0, 0x4C, 0, 0, 0, 0x01, 0x14, 0x02, 0)) return new(Lang.Choose("Windows-Verknüpfung (LNK)", "Windows shortcut (LNK)"), "programm", ["lnk"]);

        // ISO: "CD001" bei 0x8001. VHD: beginnt mit "conectix".
        if (d.Length > 0x8001 + 5 && System.Text.Encoding.ASCII.GetString(d, 0x8001, 5) == "CD001") return new(Lang.Choose("Datenträger-Abbild (ISO)", "Disk image (ISO)"), "abbild", ["iso", "img"]);
        // The ISO check just above reads five bytes at 0x8001, so it needs more than 0x8006
        // (32774) bytes; shorter data skips it.
        if (At(d, 0, 0x63, 0x6F, 0x6E, 0x65, 0x63, 0x74, 0x69, 0x78)) return new(Lang.Choose("Datenträger-Abbild (VHD)", "Disk image (VHD)"), "abbild", ["vhd", "vhdx"]);

        // OneNote ist kein OLE — es hat einen eigenen GUID-Kopf.
        if (At(d, 0, 0xE4, 0x52, 0x5C, 0x7B, 0x8C, 0xD8, 0xA7, 0x4D)) return new(Lang.Choose("OneNote-Datei", "OneNote file"), "onenote", ["one"]);

        if (At(d, 0, 0x89, 0x50, 0x4E, 0x47)) return new(Lang.Choose("Bild (PNG)", "Image (PNG)"), "bild", ["png"]);
        if (At(d, 0, 0xFF, 0xD8, 0xFF)) return new(Lang.Choose("Bild (JPEG)", "Image (JPEG)"), "bild", ["jpg", "jpeg", "jfif", "jpe"]);
        if (At(d, 0, 0x47, 0x49, 0x46, 0x38)) return new(Lang.Choose("Bild (GIF)", "Image (GIF)"), "bild", ["gif"]);
        // RIFF alone is shared by other formats, so the four bytes at offset 8 must also read
        // WEBP.
        if (At(d, 0, 0x52, 0x49, 0x46, 0x46) && d.Length > 12 && System.Text.Encoding.ASCII.GetString(d, 8, 4) == "WEBP") return new(Lang.Choose("Bild (WebP)", "Image (WebP)"), "bild", ["webp"]);
        if (At(d, 0, 0x49, 0x49, 0x2A, 0x00) || At(d, 0, 0x4D, 0x4D, 0x00, 0x2A)) return new(Lang.Choose("Bild (TIFF)", "Image (TIFF)"), "bild", ["tif", "tiff"]);
        // The length guard keeps a short text beginning with the letters BM from being reported as
        // a bitmap.
        if (At(d, 0, 0x42, 0x4D) && d.Length > 26) return new(Lang.Choose("Bild (BMP)", "Image (BMP)"), "bild", ["bmp"]);

        // RTF is also listed under doc, since the signature decides the kind, not the extension.
        if (At(d, 0, 0x7B, 0x5C, 0x72, 0x74)) return new(Lang.Choose("RTF-Dokument", "RTF document"), "rtf", ["rtf", "doc"]);
        if (At(d, 0, 0x49, 0x54, 0x53, 0x46)) return new(Lang.Choose("Windows-Hilfe (CHM)", "Windows help (CHM)"), "programm", ["chm"]);

        // Textdateien haben keine Signatur — ab hier zählt der Inhalt. BOMs zuerst abziehen.
        string text = head.StartsWith("\u00EF\u00BB\u00BF") ? head[3..] : head;
        // For UTF-16 with a BOM, up to 4096 bytes after the BOM are decoded. "& ~1" keeps an even
        // byte count so no half character is decoded.
        if (At(d, 0, 0xFF, 0xFE) || At(d, 0, 0xFE, 0xFF))
            text = (At(d, 0, 0xFF, 0xFE) ? System.Text.Encoding.Unicode : System.Text.Encoding.BigEndianUnicode).GetString(d, 2, Math.Min(d.Length - 2, 4096) & ~1);
        // Leading whitespace is trimmed and everything is lowercased, so the checks below use
        // lowercase literals and match regardless of case.
        string t = text.TrimStart().ToLowerInvariant();

        // An XML prolog counts as SVG only when an svg tag follows somewhere in the decoded head.
        if (t.StartsWith("<svg") || (t.StartsWith("<?xml") && t.Contains("<svg")))
            return new(Lang.Choose("SVG-Grafik (kann Skripte enthalten)", "SVG image (can contain scripts)"), "html", ["svg"]);
        // The first pattern must open the text; the second finds html or script tags anywhere in
        // the first 1024 characters, catching pages with leading junk.
        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"^(<!doctype html|<html|<head|<body|<script|<meta|<iframe|<form|<!--)")
            || System.Text.RegularExpressions.Regex.IsMatch(t.Length > 1024 ? t[..1024] : t, @"<html|<script"))
            return new(Lang.Choose("HTML-Seite", "HTML page"), "html", ["htm", "html", "shtml", "xhtml", "mht", "mhtml"]);
        // Plain XML is tested only after SVG and HTML, because both of those can also begin with
        // an XML prolog.
        if (t.StartsWith("<?xml")) return new(Lang.Choose("XML-Datei", "XML file"), "text", ["xml"]);
        if (t.StartsWith("begin:vcalendar")) return new(Lang.Choose("Kalendereintrag (ICS)", "Calendar entry (ICS)"), "text", ["ics", "vcs"]);
        if (t.StartsWith("begin:vcard")) return new(Lang.Choose("Kontakt (VCF)", "Contact (VCF)"), "text", ["vcf"]);
        // A recognised header name directly at the start followed by a colon marks raw mail,
        // including any x- header.
        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"^(received|return-path|from|mime-version|message-id|delivered-to|x-[\w-]+):"))
            return new(Lang.Choose("E-Mail (EML)", "Email (EML)"), "eml", ["eml"]);
        // Skripte — hier verrät der Inhalt die Ausführbarkeit, die Endung tut es nicht.
        if (System.Text.RegularExpressions.Regex.IsMatch(t, @"^(@echo|powershell|\$[a-z]+\s*=|wscript\.|createobject\(|function\s|var\s|const\s|let\s|sub\s|dim\s|#!/)"))
            return new(Lang.Choose("Skript", "Script"), "skript", ["js", "jse", "vbs", "vbe", "ps1", "bat", "cmd", "wsf", "hta", "sh"]);
        // Reiner Text zuletzt, sonst schluckt er alles Binäre.
        if (text.Count(c => c == '\t' || c == '\n' || c == '\r' || (c >= ' ' && c < 127) || c >= 160) > text.Length * 0.95)
            return new("Text", "text", ["txt", "csv", "log", "md", "json", "xml"]);
        // Reached when fewer than 95% of the decoded characters are printable or whitespace; for
        // 100 characters, 96 printable ones still count as text, 95 do not.
        return new(Lang.Choose("Unbekannt (Binärdaten)", "Unknown (binary data)"), "unbekannt", []);
    }

    // ---- ZIP-Familie: Container mit Namenskonvention ----

    private static FileKind DetectZip(byte[] d)
    {
        // An archive without a readable central directory yields no names, so it falls through to
        // the generic ZIP result.
        var names = Zip.Entries(d).Select(e => e.Name).ToList();
        // Prefix match ignoring case, so folder names and single file names are both found.
        bool Has(string prefix) => names.Any(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

        // Checks run in this order, so the first Office folder found decides the kind.
        if (Has("word/")) return new(Lang.Choose("Word-Dokument (OOXML)", "Word document (OOXML)"), "ooxml", ["docx", "docm", "dotx", "dotm"]);
        if (Has("xl/")) return new(Lang.Choose("Excel-Mappe (OOXML)", "Excel workbook (OOXML)"), "ooxml", ["xlsx", "xlsm", "xltx", "xltm", "xlsb", "xlam"]);
        if (Has("ppt/")) return new("PowerPoint (OOXML)", "ooxml", ["pptx", "pptm", "ppsx", "ppsm", "potx"]);
        if (Has("visio/")) return new("Visio (OOXML)", "ooxml", ["vsdx", "vsdm"]);
        // mimetype must match exactly and with the same case; the manifest goes through the
        // case-insensitive prefix test.
        if (names.Contains("mimetype") && Has("META-INF/manifest.xml")) return new("OpenDocument", "zip", ["odt", "ods", "odp", "odg"]);
        if (Has("AndroidManifest.xml")) return new(Lang.Choose("Android-App (APK)", "Android app (APK)"), "programm", ["apk"]);
        if (Has("META-INF/MANIFEST.MF")) return new(Lang.Choose("Java-Archiv (JAR)", "Java archive (JAR)"), "programm", ["jar"]);
        // Both names are compared exactly and case-sensitively against the list.
        if (names.Contains("AppxManifest.xml") || names.Contains("AppxBlockMap.xml")) return new(Lang.Choose("Windows-App-Paket (MSIX/APPX)", "Windows app package (MSIX/APPX)"), "programm", ["msix", "appx"]);
        return new(Lang.Choose("ZIP-Archiv", "ZIP archive"), "zip", ["zip"]);
    }

    private static FileKind DetectOle(byte[] d)
    {
        try
        {
            // The constructor throws InvalidDataException for a malformed structure, which the
            // catch below reports as a damaged OLE file.
            var c = new Mail.CompoundFile(d);
            // The set ignores case, so the Contains checks below do too.
            var names = c.Entries.Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (names.Contains("__properties_version1.0") || names.Any(n => n.StartsWith("__substg1.0_"))) return new(Lang.Choose("Outlook-Mail (MSG)", "Outlook message (MSG)"), "msg", ["msg"]);
            // This test comes before WordDocument and Workbook, so an encrypted OOXML package is
            // not reported as a legacy format.
            if (names.Contains("EncryptedPackage")) return new(Lang.Choose("Kennwortgeschütztes Office-Dokument", "Password-protected Office document"), "ole", ["docx", "xlsx", "pptx", "docm", "xlsm"]); // OOXML kapselt sich so, wenn es ein Kennwort bekommt
            if (names.Contains("WordDocument")) return new(Lang.Choose("Word-Dokument 97–2003", "Word document 97–2003"), "ole", ["doc", "dot"]);
            if (names.Contains("Workbook") || names.Contains("Book")) return new(Lang.Choose("Excel-Mappe 97–2003", "Excel workbook 97–2003"), "ole", ["xls", "xlt", "xla"]);
            if (names.Contains("PowerPoint Document")) return new("PowerPoint 97–2003", "ole", ["ppt", "pps", "pot"]);
            if (names.Contains("VisioDocument")) return new("Visio 2003", "ole", ["vsd"]);
            if (names.Any(n => n.Contains("MsiDigitalSignature") || n.StartsWith("\u4840"))) return new(Lang.Choose("Windows-Installer (MSI)", "Windows Installer (MSI)"), "programm", ["msi", "msp"]);
            return new(Lang.Choose("OLE-Datei", "OLE file"), "ole", []);
        }
        catch (InvalidDataException) { return new(Lang.Choose("OLE-Datei (beschädigt)", "OLE file (damaged)"), "ole", []); }
    }
}
