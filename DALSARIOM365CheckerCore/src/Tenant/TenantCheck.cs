/*
 * Signs in, has TenantChecker fill a TenantReport through a Graph client, then renders that report
 * as plain text or as a self-contained HTML page and saves the HTML. TenantCheck.RunAsync is the
 * entry point: it gets a token first, hands the token method to GraphClient, passes the client and
 * options to TenantChecker, and writes the page built by TenantReportWriter.ToHtml into the output
 * folder. The report's Worst property drives both the summary sentence and the colour of the
 * verdict box. Visible text is given in German and English to Lang.Choose.
 */
using System.Text;
using DALSARIO.M365Checker.Core.Report;

namespace DALSARIO.M365Checker.Core.Tenant;

/// <summary>Stufe einer Auffälligkeit, aufsteigend: der höchste Wert ist der schwerste.</summary>
public enum Severity { Info, Mittel, Hoch, Kritisch }

/// <summary>Anzeigetext zur Stufe einer Auffälligkeit.</summary>
public static class SeverityText
{
    /// <summary>Liefert den Text zur Stufe.</summary>
    public static string Of(Severity s) => s switch
    {
        Severity.Kritisch => Lang.Choose("kritisch", "Critical"),
        Severity.Hoch => Lang.Choose("hoch", "High"),
        Severity.Mittel => Lang.Choose("mittel", "Medium"),
        _ => "Info"
    };
}

/// <summary>Namen der Kennzahlen im Bericht.</summary>
public static class TenantFigure
{
    /// <summary>Die Kennzahl Anmeldungen.</summary>
    public static string SignIns => Lang.Choose("Anmeldungen", "Sign-ins");
    /// <summary>Die Kennzahl Benutzer.</summary>
    public static string Users => Lang.Choose("Benutzer", "Users");
}

/// <summary>Eine Auffälligkeit der Tenant-Prüfung.</summary>
/// <param name="Severity">Die Stufe.</param>
/// <param name="Area">Der Bereich.</param>
/// <param name="Title">Der Titel.</param>
/// <param name="Affected">Die betroffenen Einträge.</param>
/// <param name="Advice">Die Empfehlung.</param>
public sealed record TenantFinding(Severity Severity, string Area, string Title, List<string> Affected, string Advice);

/// <summary>Eine Tabelle im Bericht.</summary>
public sealed class TenantTable
{
    /// <summary>Der Titel.</summary>
    public string Title { get; init; } = "";
    /// <summary>Die Spaltenköpfe.</summary>
    public string[] Columns { get; init; } = Array.Empty<string>();
    /// <summary>Die Zeilen.</summary>
    public List<string[]> Rows { get; } = new();
    /// <summary>Optionaler Hinweis unter dem Titel.</summary>
    public string? Note { get; init; }
}

/// <summary>Das Ergebnis der Prüfung.</summary>
public sealed class TenantReport
{
    /// <summary>Der Name des Tenants.</summary>
    public string TenantName { get; set; } = "";
    /// <summary>Die Tenant-ID.</summary>
    public string TenantId { get; set; } = "";
    /// <summary>Das Land des Tenants.</summary>
    public string Country { get; set; } = "";
    /// <summary>Die Domains des Tenants.</summary>
    public List<string> Domains { get; set; } = new();
    /// <summary>Das angemeldete Konto.</summary>
    public string SignedInAs { get; set; } = "";
    /// <summary>Der Zeitraum in Tagen.</summary>
    public int Days { get; init; }
    /// <summary>Ob Entra ID P1 vorhanden ist. null heißt: nicht geprüft.</summary>
    public bool? HasPremium { get; set; }
    /// <summary>Zeitpunkt der Erstellung.</summary>
    public DateTime CreatedAt { get; init; } = DateTime.Now;
    /// <summary>Die erwarteten Länder.</summary>
    public List<string> HomeCountries { get; set; } = new();
    /// <summary>Die Auffälligkeiten.</summary>
    public List<TenantFinding> Findings { get; } = new();
    /// <summary>Die Tabellen im Bericht.</summary>
    public List<TenantTable> Tables { get; } = new();
    /// <summary>Was nicht geprüft wurde.</summary>
    public List<string> Skipped { get; } = new();
    /// <summary>Die Kennzahlen oben auf der Seite, nach Namen.</summary>
    public Dictionary<string, string> Figures { get; } = new();

    /// <summary>Die höchste Stufe, Info wenn es keine Auffälligkeiten gibt.</summary>
    public Severity Worst => Findings.Count == 0 ? Severity.Info : Findings.Max(f => f.Severity);
}

/// <summary>Eingabe der Prüfung.</summary>
public sealed class TenantCheckOptions
{
    /// <summary>Zeitraum in Tagen.</summary>
    public int Days { get; set; } = 14;
    /// <summary>Die erwarteten Länder.</summary>
    public List<string> HomeCountries { get; set; } = new();
    /// <summary>Die Höchstzahl der Anmeldungen.</summary>
    public int MaxSignIns { get; set; } = 50_000;
    /// <summary>Die Höchstzahl der Benutzer für die Prüfung der Methoden.</summary>
    public int MaxUsersForMethods { get; set; } = 500;
}

/// <summary>Schreibt den Bericht als Text und als HTML.</summary>
public static class TenantReportWriter
{
    /// <summary>
    /// HTML-encodes a value for the page and turns null into an empty string. Report values such as
    /// names, domains and table cells pass through here before they are inserted.
    /// </summary>
    static string E(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");

    /// <summary>Die Zusammenfassung nach der höchsten Stufe.</summary>
    public static string Summary(TenantReport r) => r.Worst switch
    {
        Severity.Kritisch or Severity.Hoch => Lang.Choose(
            "Handlungsbedarf: Es gibt Auffälligkeiten, die sofort geprüft werden sollten.",
            "Action required: there are findings that should be checked immediately."),
        Severity.Mittel => Lang.Choose(
            "Einzelne Punkte sollten geprüft oder verbessert werden.",
            "Some items should be checked or improved."),
        _ => Lang.Choose(
            "Keine Auffälligkeiten mit Handlungsbedarf.",
            "No findings that require action.")
    };

    /// <summary>Der Bericht als Text.</summary>
    public static string ToText(TenantReport r)
    {
        // The local function Line at the end of the method captures this builder. C# allows a
        // local function to be declared after the return statement and still be called above it.
        var sb = new StringBuilder();
        var domains = string.Join(", ", r.Domains);
        var homes = string.Join(", ", r.HomeCountries);
        // An empty domain list yields empty parentheses, for example "=== Tenant check: Name ()
        // ===".
        Line(Lang.Choose($"=== Tenant-Prüfung: {r.TenantName} ({domains}) ===", $"=== Tenant check: {r.TenantName} ({domains}) ==="));
        Line(Lang.Choose($"Angemeldet als {r.SignedInAs}, Zeitraum {r.Days} Tage, erwartete Länder: {homes}",
                 $"Signed in as {r.SignedInAs}, period {r.Days} days, expected countries: {homes}"));
        // Each figure is printed as an indented "name: value" line, under the header and before
        // the summary.
        foreach (var (k, v) in r.Figures) Line($"  {k}: {v}");
        Line();
        Line(Summary(r));
        // Severity values rise from Info to Kritisch, so descending order lists the most severe
        // findings first. OrderByDescending is a stable sort, so findings of equal severity keep
        // the order in which they were added.
        foreach (var f in r.Findings.OrderByDescending(f => f.Severity))
        {
            Line();
            // The affected count appears only when there is at least one entry. ToUpperInvariant
            // turns the severity text into a tag such as "[CRITICAL]".
            Line($"[{SeverityText.Of(f.Severity).ToUpperInvariant()}] {f.Area}: {f.Title}{(f.Affected.Count > 0 ? $" ({f.Affected.Count})" : "")}");
            // At most 15 affected entries are printed. With 20 entries, this prints 15 lines, and
            // the next line adds "… and 5 more".
            foreach (var a in f.Affected.Take(15)) Line("    - " + a);
            if (f.Affected.Count > 15) Line(Lang.Choose($"    … und {f.Affected.Count - 15} weitere", $"    … and {f.Affected.Count - 15} more"));
            Line("    → " + f.Advice);
        }
        // The "not checked" section is written only when something was skipped, so a complete run
        // has no empty heading.
        if (r.Skipped.Count > 0)
        {
            Line();
            Line(Lang.Choose("Nicht geprüft:", "Not checked:"));
            foreach (var s in r.Skipped) Line("  - " + s);
        }
        return sb.ToString();

        // With no argument, Line appends an empty line, which separates the blocks of the text
        // report.
        void Line(string s = "") => sb.AppendLine(s);
    }

    /// <summary>Der Bericht als HTML-Seite.</summary>
    public static string ToHtml(TenantReport r)
    {
        // Maps a severity to a pill class: Mittel gets p3, Hoch and Kritisch share p5, and Info
        // gets p0. The label text is HTML-encoded.
        static string Badge(Severity n) => $"<span class=\"pkt {(n == Severity.Mittel ? "p3" : n is Severity.Hoch or Severity.Kritisch ? "p5" : "p0")}\">{E(SeverityText.Of(n))}</span>";
        var sb = new StringBuilder();
        void A(string s) => sb.Append(s);
        var title = Lang.Choose("Tenant-Prüfung", "Tenant check");
        // The lang attribute comes from Lang.Code, so the page declares the same language that
        // Lang.Choose uses for its text.
        A("<!DOCTYPE html><html lang=\"" + Lang.Code + "\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
        // The content security policy blocks all sources except data: images and inline styles.
        // This is why the logo is set directly as the img src and the CSS is embedded in a style
        // element.
        A("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src data:; style-src 'unsafe-inline'\">");
        A($"<title>{title} – {E(r.TenantName)}</title><style>{Css}</style></head><body><div class=\"page\">");
        // CreatedAt is formatted with Lang.DateTimeFormat and the invariant culture, so separators
        // and names do not depend on the culture of the machine.
        A($"<header><img class=\"logo\" src=\"{ReportWriter.Logo()}\" alt=\"DALSARIO\"><div class=\"company-info\"><strong>{title}</strong><br>DALSARIO M365Checker {E(ReportWriter.Version)}<br>{r.CreatedAt.ToString(Lang.DateTimeFormat, System.Globalization.CultureInfo.InvariantCulture)}</div></header>");
        A($"<h1>{E(r.TenantName)}</h1><table class=\"ohnekopf\">");
        A($"<tr><td>Domains</td><td>{E(string.Join(", ", r.Domains))}</td></tr>");
        A($"<tr><td>{Lang.Choose("Tenant-ID", "Tenant ID")}</td><td><code>{E(r.TenantId)}</code></td></tr>");
        A($"<tr><td>{Lang.Choose("Geprüft von", "Checked by")}</td><td>{E(r.SignedInAs)} {Lang.Choose("(nur lesend)", "(read-only)")}</td></tr>");
        A($"<tr><td>{Lang.Choose("Zeitraum", "Period")}</td><td>{Lang.Choose($"letzte {r.Days} Tage", $"last {r.Days} days")}</td></tr>");
        A($"<tr><td>{Lang.Choose("Erwartete Länder", "Expected countries")}</td><td>{E(string.Join(", ", r.HomeCountries))}</td></tr>");
        // HasPremium is tri-state: true means available, false means not available together with
        // the sign-in-log note, and null means unknown because it was not checked. The result is
        // fixed text, so it is inserted without encoding.
        var prem = r.HasPremium is true ? Lang.Choose("vorhanden", "available") : r.HasPremium is false ? Lang.Choose("nicht vorhanden (keine Anmeldeprotokolle über Graph)", "not available (no sign-in logs via Graph)") : Lang.Choose("unbekannt", "unknown");
        A($"<tr><td>Entra ID P1</td><td>{prem}</td></tr>");
        foreach (var (k, v) in r.Figures) A($"<tr><td>{E(k)}</td><td>{E(v)}</td></tr>");
        A("</table>");
        // The verdict box class follows the worst severity. Hoch and Kritisch share the red style,
        // Mittel gets orange, and Info or no findings gets the neutral style.
        var cls = r.Worst switch { Severity.Kritisch or Severity.Hoch => "phishing", Severity.Mittel => "verdaechtig", _ => "unauffaellig" };
        // Counts findings per severity, highest first. For example, two Hoch findings and one Info
        // finding give "2× High, 1× Info". Without findings the string is empty, and the next line
        // replaces it with "no findings".
        var counts = string.Join(", ", r.Findings.GroupBy(f => f.Severity).OrderByDescending(g => g.Key).Select(g => $"{g.Count()}× {SeverityText.Of(g.Key)}"));
        A($"<div class=\"urteil {cls}\"><div class=\"titel\">{E(Summary(r))}</div><div>{E(counts.Length > 0 ? counts : Lang.Choose("keine Befunde", "no findings"))}</div></div>");
        A($"<h2>{Lang.Choose("Auffälligkeiten", "Findings")}</h2>");
        // Without findings the page shows a short "None." paragraph instead of an empty table.
        if (r.Findings.Count == 0) A($"<p>{Lang.Choose("Keine.", "None.")}</p>");
        else
        {
            A($"<table class=\"daten\"><thead><tr><th style=\"width:6em\">{Lang.Choose("Stufe", "Severity")}</th><th>{Lang.Choose("Befund und Empfehlung", "Finding and recommendation")}</th><th style=\"width:40%\">{Lang.Choose("Betroffen", "Affected")}</th></tr></thead><tbody>");
            foreach (var f in r.Findings.OrderByDescending(f => f.Severity))
            {
                // Lists at most 40 affected entries, each encoded. With 45 entries, 40 items are
                // listed and a last item reads "… and 5 more". An empty list leaves the cell
                // blank.
                var list = f.Affected.Count == 0 ? "" : "<ul>" + string.Concat(f.Affected.Take(40).Select(a => "<li>" + E(a) + "</li>")) + (f.Affected.Count > 40 ? "<li>" + Lang.Choose($"… und {f.Affected.Count - 40} weitere", $"… and {f.Affected.Count - 40} more") + "</li>" : "") + "</ul>";
                // Severity badge, title, area and advice go into one row. The affected list built
                // above fills the third column.
                A($"<tr><td>{Badge(f.Severity)}</td><td><strong>{E(f.Title)}</strong><br><span class=\"small\">{E(f.Area)}</span><br>{E(f.Advice)}</td><td>{list}</td></tr>");
            }
            A("</tbody></table>");
        }
        // As in the text report, the "not checked" box appears only when Skipped has entries.
        if (r.Skipped.Count > 0)
        {
            A("<div class=\"hinweis\"><strong>" + Lang.Choose("Nicht geprüft", "Not checked") + "</strong><ul>");
            foreach (var s in r.Skipped) A("<li>" + E(s) + "</li>");
            A("</ul></div>");
        }
        // Each additional table gets a heading with its row count, an optional note and a header
        // row. Each row's cells are then written as td elements in order, with every header and
        // cell value encoded.
        foreach (var t in r.Tables)
        {
            A($"<h2>{E(t.Title)} ({t.Rows.Count})</h2>");
            if (t.Note != null) A("<p class=\"small\">" + E(t.Note) + "</p>");
            A("<table class=\"daten\"><thead><tr>" + string.Concat(t.Columns.Select(c => "<th>" + E(c) + "</th>")) + "</tr></thead><tbody>");
            foreach (var row in t.Rows) A("<tr>" + string.Concat(row.Select(c => "<td>" + E(c) + "</td>")) + "</tr>");
            A("</tbody></table>");
        }
        // A closing notice that the check only reads data and that the report holds personal data.
        // It is encoded like the other text.
        A("<div class=\"hinweis small\">" + E(Lang.Choose("Die Prüfung liest nur. Im Tenant wurde nichts verändert. Der Bericht enthält personenbezogene Daten – nur verschlüsselt weitergeben.", "The check is read-only. Nothing was changed in the tenant. The report contains personal data – share only encrypted.")) + "</div>");
        // The footer repeats the encoded tool version also shown in the header.
        A($"<div class=\"fuss\">Muster IT · www.muster-it.example · {Lang.Choose("Erstellt mit", "Created with")} DALSARIO M365Checker {E(ReportWriter.Version)}</div>");
        A("</div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// An embedded stylesheet that defines the classes ToHtml uses: ohnekopf and daten for tables,
    /// urteil with phishing, verdaechtig and unauffaellig for the verdict box, pkt with p0, p3 and
    /// p5 for badges, and hinweis, small and fuss. The CRLF breaks only make the page source
    /// readable.
    /// </summary>
    const string Css = "" +
        ":root { --akzent:#0055AA; --text:#1F2937; --gedimmt:#5B6673; --tuerkis:#3FD3B6; --flaeche:#F5F7FB; --karte-grund:#F1F5FB; --karte-linie:#DBE4F1; --linie:#E3E7ED;\r\n" +
        "        --rot:#B42318; --rot-grund:#FEF3F2; --orange:#B54708; --orange-grund:#FFFAEB; }\r\n" +
        "* { box-sizing:border-box; -webkit-print-color-adjust:exact; print-color-adjust:exact; }\r\n" +
        "body { margin:0; font-family:system-ui,-apple-system,\"Segoe UI\",Roboto,Arial,sans-serif; color:var(--text); background:#fff; font-size:15px; line-height:1.5; }\r\n" +
        ".page { max-width:1100px; margin:0 auto; padding:32px 24px 48px; }\r\n" +
        "header { display:flex; align-items:center; justify-content:space-between; gap:24px; margin-bottom:28px; border-bottom:3px solid var(--akzent); padding-bottom:14px; }\r\n" +
        "header img.logo { height:48px; width:auto; }\r\n" +
        ".company-info { text-align:right; font-size:.9rem; color:var(--gedimmt); }\r\n" +
        "h1 { font-size:1.7rem; line-height:1.25; margin:4px 0 18px; overflow-wrap:anywhere; }\r\n" +
        "h1::after { content:\"\"; display:block; width:56px; height:5px; border-radius:999px; background:var(--tuerkis); margin-top:12px; }\r\n" +
        "h2 { font-size:1.25rem; color:var(--akzent); margin:30px 0 8px; }\r\n" +
        "h3 { font-size:1.02rem; margin:18px 0 6px; }\r\n" +
        "table { width:100%; border-collapse:collapse; margin:8px 0 14px; font-size:.92rem; }\r\n" +
        "th, td { padding:6px 8px; border-bottom:1px solid var(--linie); vertical-align:top; text-align:left; overflow-wrap:anywhere; }\r\n" +
        "table.daten th { background:var(--karte-grund); font-weight:600; }\r\n" +
        "table.ohnekopf td:first-child { font-weight:600; width:28%; color:var(--gedimmt); }\r\n" +
        "code { font-family:ui-monospace,Consolas,\"Cascadia Mono\",monospace; font-size:.86em; background:var(--flaeche); border-radius:4px; padding:1px 4px; word-break:break-all; }\r\n" +
        ".urteil { border-radius:10px; padding:16px 20px; margin:8px 0 18px; border:1px solid; }\r\n" +
        ".urteil .titel { font-size:1.45rem; font-weight:700; margin-bottom:4px; }\r\n" +
        ".phishing { background:var(--rot-grund); border-color:var(--rot); } .phishing .titel { color:var(--rot); }\r\n" +
        ".verdaechtig { background:var(--orange-grund); border-color:var(--orange); } .verdaechtig .titel { color:var(--orange); }\r\n" +
        ".unauffaellig { background:#E8FAF6; border-color:var(--tuerkis); } .unauffaellig .titel { color:var(--text); }\r\n" +
        "tr.erlaubt td { color:#6B7280; }\r\n" +
        ".pkt { display:inline-block; min-width:2.2em; text-align:center; border-radius:999px; padding:0 6px; font-weight:600; font-size:.85rem; }\r\n" +
        ".p0 { background:var(--flaeche); color:var(--gedimmt); } .p1 { background:var(--karte-grund); } .p3 { background:var(--orange-grund); color:var(--orange); } .p5 { background:var(--rot-grund); color:var(--rot); }\r\n" +
        ".hinweis { background:var(--karte-grund); border:1px solid var(--karte-linie); border-radius:8px; padding:10px 14px; margin:12px 0 16px; }\r\n" +
        ".small { font-size:.85rem; color:var(--gedimmt); }\r\n" +
        "ul { margin:6px 0 12px 22px; padding:0; } li { margin:3px 0; }\r\n" +
        ".fuss { margin-top:36px; padding-top:8px; border-top:1px solid var(--linie); font-size:.75rem; color:var(--gedimmt); }\r\n" +
        "@media print { body { font-size:10pt; } .page { max-width:none; padding:0; } }";
}

/// <summary>Führt die Prüfung des Tenants aus.</summary>
public static class TenantCheck
{
    /// <summary>Meldet an, prüft den Tenant und speichert den HTML-Bericht im Ordner.</summary>
    public static async Task<(TenantReport Report, string HtmlPath)> RunAsync(TenantAuth auth, TenantCheckOptions opt, string outputFolder,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Progress reporting is optional, and a null reporter simply skips the messages.
        progress?.Report(Lang.Choose("Anmeldung an Microsoft 365 …", "Signing in to Microsoft 365 …"));
        // The first token is fetched before the client is built. Sign-in therefore happens, and
        // can fail, before any Graph request or file work.
        await auth.GetTokenAsync(ct);
        // The client receives the method auth.GetTokenAsync as a delegate rather than the token
        // fetched above, so it can ask for tokens itself.
        var client = new GraphClient(auth.GetTokenAsync);
        // A missing sign-in name becomes an empty string, which the report shows as an empty
        // "signed in as" value.
        var report = await TenantChecker.RunAsync(client, opt, auth.SignedInAs ?? "", progress, ct);

        // CreateDirectory also succeeds when the folder already exists, so repeated runs can reuse
        // the same output folder.
        Directory.CreateDirectory(outputFolder);
        // The file-name part comes from the first domain, or from the tenant name when the report
        // has no domains. It is passed through MailCheck.SafeName with 40.
        var domain = MailCheck.SafeName(report.Domains.FirstOrDefault() ?? report.TenantName, 40);
        // The local timestamp includes seconds, so runs in different seconds get separate files
        // instead of overwriting each other.
        var path = Path.Combine(outputFolder, $"{DateTime.Now:yyyy-MM-dd_HHmmss}_Tenant-Pruefung_{domain}.html");
        // UTF8Encoding(true) writes a byte-order mark, matching the page's utf-8 meta charset. The
        // token ct also cancels the write.
        await File.WriteAllTextAsync(path, TenantReportWriter.ToHtml(report), new UTF8Encoding(true), ct);
        // The report is returned along with the path, so the caller can show it, for example
        // through ToText, without reading the file back.
        return (report, path);
    }
}
