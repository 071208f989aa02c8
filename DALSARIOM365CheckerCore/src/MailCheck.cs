/*
 * RunAsync runs a single mail check. It loads the raw bytes, normalizes or guesses the own
 * domains, builds the analysis options, awaits the analyzer and can feed the address book. It then
 * writes an optional verbatim copy of the input and an HTML report. Every output name shares one
 * sanitized base name and one second-resolution local timestamp, so a report, its copy and its
 * attachment folder can be matched up.
 */
using System.Text;
using System.Text.RegularExpressions;
using DALSARIO.M365Checker.Core.Analysis;
using DALSARIO.M365Checker.Core.Mail;
using DALSARIO.M365Checker.Core.Report;

namespace DALSARIO.M365Checker.Core;

/// <summary>
/// MailCopyPath is null when no copy was requested; ReportPath is always set.
/// </summary>
public sealed record MailCheckResult(MailReport Report, string ReportPath, string? MailCopyPath);

/// <summary>
/// Die vollständige Mailprüfung als Bibliothek — Laden, Analysieren, Dateinamen, Bericht.
/// </summary>
public static class MailCheck
{
    /// <summary>
    /// Collects the domains of all To and Cc recipients, reduced through Domains.OrgDomain. It
    /// drops empty results and free-mail domains and removes duplicates.
    /// </summary>
    public static List<string> GuessOwnDomains(ParsedMail m) =>
        [.. m.To.Concat(m.Cc).Select(a => Domains.OrgDomain(a.Domain)).Where(d => d.Length > 0 && !SenderLists.IsFreeMail(d)).Distinct()];

    /// <summary>Basis-Dateiname aus Absender/Thema — unzulässige Zeichen raus, gekappt.</summary>
    public static string SafeName(string s, int max = 40)
    {
        // Replaces characters that Windows forbids in file names, plus control characters, with an
        // underscore, then trims trailing dots. Example: "Re: Rechnung?" becomes "Re_ Rechnung_".
        var n = Regex.Replace(s, @"[\\/:*?""<>|\x00-\x1f]", "_").Trim().TrimEnd('.');
        // Tabs and newlines are already underscores at this point, so this mainly folds runs of
        // spaces into one.
        n = Regex.Replace(n, @"\s+", " ");
        // Trims again after cutting so the name does not end in a space.
        if (n.Length > max) n = n[..max].Trim();
        return n.Length == 0 ? "Mail" : n;
    }

    /// <param name="data">Dateiinhalt (.eml/.html/.txt)</param>
    /// <param name="sourceName">dargestellter Quelldateiname</param>
    /// <param name="outputFolder">Ausgabeordner</param>
    /// <param name="baseName">Basis-Dateiname</param>
    /// <param name="ownDomains">eigene Domains — leer = aus den Empfängern geraten</param>
    /// <param name="resolveShortLinks">Kurzlinks auflösen und Domainalter abfragen</param>
    /// <param name="keepCopyAs">Erweiterung der Mailkopie (".eml"/".html"), null = keine</param>
    /// <param name="allowedDomains">Domains, die als erlaubt gelten</param>
    /// <param name="internalPeople">Kolleginnen und Kollegen; je Eintrag <c>Name &lt;Adresse&gt;</c></param>
    /// <param name="learnPeople">Adressbuch einbeziehen und erkannte Mitarbeitende ans Adressbuch geben</param>
    public static async Task<MailCheckResult> RunAsync(
        byte[] data, string sourceName, string outputFolder, string baseName,
        IEnumerable<string>? ownDomains, bool resolveShortLinks, string? keepCopyAs = null,
        CancellationToken ct = default, IEnumerable<string>? allowedDomains = null,
        IEnumerable<string>? internalPeople = null, bool learnPeople = false)
    {
        var mail = MailLoader.Load(data);
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // The fallback "Mail" from SafeName means a blank base name still yields valid file names.
        var name = SafeName(baseName);
        Directory.CreateDirectory(outputFolder);

        // Blank entries are dropped, and the rest are trimmed and lower-cased; a null sequence
        // becomes an empty list.
        var own = ownDomains?.Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => d.Trim().ToLowerInvariant()).ToList() ?? [];
        // Without explicit own domains the recipients' domains stand in, and the report records
        // that they were guessed.
        var guessed = own.Count == 0;
        if (guessed) own = GuessOwnDomains(mail);

        // The resolver and the domain-age lookup exist only when short-link resolution is on.
        // Manual colleagues come before learned address-book entries in KnownPeople.
        var options = new AnalysisOptions
        {
            OwnDomains = own,
            AllowedDomains = allowedDomains?.Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => d.Trim().ToLowerInvariant()).ToList() ?? [],
            ResolveShortLinks = resolveShortLinks,
            Resolver = resolveShortLinks ? new HttpShortLinkResolver() : null,
            DomainAge = resolveShortLinks ? new RdapDomainAge() : null,
            AttachmentFolder = Path.Combine(outputFolder, name + "_Anhaenge_" + stamp),
            KnownPeople = [.. AddressBook.ParseManual(internalPeople), .. learnPeople ? AddressBook.Load() : []]
        };

        var report = await MailAnalyzer.AnalyzeAsync(mail, sourceName, options, ct);
        // People are only learned when the own domains were configured, not guessed, so a guess
        // never grows the address book.
        if (learnPeople && !guessed) AddressBook.Learn(report.InternalPeople);
        // These report fields are set after analysis and overwrite whatever the analyzer put
        // there.
        report.OwnDomains = own;
        report.OwnDomainsGuessed = guessed;

        string? copy = null;
        if (keepCopyAs != null)
        {
            // keepCopyAs is appended verbatim as the extension, so ".eml" gives
            // name_yyyyMMdd-HHmmss.eml. The original bytes are written unchanged.
            copy = Path.Combine(outputFolder, name + "_" + stamp + keepCopyAs);
            await File.WriteAllBytesAsync(copy, data, ct);
        }
        var path = Path.Combine(outputFolder, name + "_Pruefung_" + stamp + ".html");
        // The report is written as UTF-8 with a BOM, unlike the settings and address-book JSON.
        await File.WriteAllTextAsync(path, ReportWriter.ToHtml(report), new UTF8Encoding(true), ct);
        return new MailCheckResult(report, path, copy);
    }
}
