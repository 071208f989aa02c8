/*
 * Turns a finished MailReport into a readable report, either as plain text (ToText) or as one
 * self-contained HTML page (ToHtml). Both methods walk the same parts of the report: the verdict
 * block, the advice list from WhatToDo, the findings, the positive signs, each header section, the
 * links and the attachments. The order differs somewhat between the two formats, and both share
 * the helpers Or, Cut and IpLabel. Every visible label is passed to Lang.Choose as a
 * German/English pair, so each call follows whatever Lang holds at that moment. The HTML page
 * carries its stylesheet from Css and its logo from Logo inline, and every string taken from the
 * report goes through E before insertion.
 */
using System.Net;
using System.Reflection;
using System.Text;
using DALSARIO.M365Checker.Core.Analysis;

namespace DALSARIO.M365Checker.Core.Report;

/// <summary>Berichte in mehreren Sprachen (<see cref="Lang"/>) als Text und HTML.</summary>
public static class ReportWriter
{
    /// <summary>
    /// Stylesheet placed verbatim inside the page's style element. Its class names (urteil with
    /// phishing/verdaechtig/unauffaellig, pkt with p0/p1/p3/p5, daten, ohnekopf, erlaubt, hinweis,
    /// small, fuss) are the ones ToHtml writes, so renaming a class here needs the same change
    /// there. print-color-adjust:exact keeps the coloured verdict box and point badges when the
    /// page is printed. The print media rule removes the width limit and padding.
    /// </summary>
    internal const string Css = """
        :root { --akzent:#0055AA; --text:#1F2937; --gedimmt:#5B6673; --tuerkis:#3FD3B6; --flaeche:#F5F7FB; --karte-grund:#F1F5FB; --karte-linie:#DBE4F1; --linie:#E3E7ED;
                --rot:#B42318; --rot-grund:#FEF3F2; --orange:#B54708; --orange-grund:#FFFAEB; }
        * { box-sizing:border-box; -webkit-print-color-adjust:exact; print-color-adjust:exact; }
        body { margin:0; font-family:system-ui,-apple-system,"Segoe UI",Roboto,Arial,sans-serif; color:var(--text); background:#fff; font-size:15px; line-height:1.5; }
        .page { max-width:1100px; margin:0 auto; padding:32px 24px 48px; }
        header { display:flex; align-items:center; justify-content:space-between; gap:24px; margin-bottom:28px; border-bottom:3px solid var(--akzent); padding-bottom:14px; }
        header img.logo { height:48px; width:auto; }
        .company-info { text-align:right; font-size:.9rem; color:var(--gedimmt); }
        h1 { font-size:1.7rem; line-height:1.25; margin:4px 0 18px; overflow-wrap:anywhere; }
        h1::after { content:""; display:block; width:56px; height:5px; border-radius:999px; background:var(--tuerkis); margin-top:12px; }
        h2 { font-size:1.25rem; color:var(--akzent); margin:30px 0 8px; }
        h3 { font-size:1.02rem; margin:18px 0 6px; }
        table { width:100%; border-collapse:collapse; margin:8px 0 14px; font-size:.92rem; }
        th, td { padding:6px 8px; border-bottom:1px solid var(--linie); vertical-align:top; text-align:left; overflow-wrap:anywhere; }
        table.daten th { background:var(--karte-grund); font-weight:600; }
        table.ohnekopf td:first-child { font-weight:600; width:28%; color:var(--gedimmt); }
        code { font-family:ui-monospace,Consolas,"Cascadia Mono",monospace; font-size:.86em; background:var(--flaeche); border-radius:4px; padding:1px 4px; word-break:break-all; }
        .urteil { border-radius:10px; padding:16px 20px; margin:8px 0 18px; border:1px solid; }
        .urteil .titel { font-size:1.45rem; font-weight:700; margin-bottom:4px; }
        .phishing { background:var(--rot-grund); border-color:var(--rot); } .phishing .titel { color:var(--rot); }
        .verdaechtig { background:var(--orange-grund); border-color:var(--orange); } .verdaechtig .titel { color:var(--orange); }
        .unauffaellig { background:#E8FAF6; border-color:var(--tuerkis); } .unauffaellig .titel { color:var(--text); }
        tr.erlaubt td { color:#6B7280; }
        .pkt { display:inline-block; min-width:2.2em; text-align:center; border-radius:999px; padding:0 6px; font-weight:600; font-size:.85rem; }
        .p0 { background:var(--flaeche); color:var(--gedimmt); } .p1 { background:var(--karte-grund); } .p3 { background:var(--orange-grund); color:var(--orange); } .p5 { background:var(--rot-grund); color:var(--rot); }
        .hinweis { background:var(--karte-grund); border:1px solid var(--karte-linie); border-radius:8px; padding:10px 14px; margin:12px 0 16px; }
        .small { font-size:.85rem; color:var(--gedimmt); }
        ul { margin:6px 0 12px 22px; padding:0; } li { margin:3px 0; }
        .fuss { margin-top:36px; padding-top:8px; border-top:1px solid var(--linie); font-size:.75rem; color:var(--gedimmt); }
        @media print { body { font-size:10pt; } .page { max-width:none; padding:0; } }
        """;

    /// <summary>Version aus der Assembly, ohne Build-Metadaten.</summary>
    public static string Version => typeof(ReportWriter).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "";

    /// <summary>
    /// Builds the plain-text report line by line in one StringBuilder. It writes the title, subject
    /// and verdict first, then the header sections, findings, positive signs, links and
    /// attachments, and ends with a blank line. Optional values that are null (original date,
    /// recipients, real link target, MIME type) are skipped instead of being printed empty.
    /// </summary>
    public static string ToText(MailReport r)
    {
        var sb = new StringBuilder();
        // L appends one line, or an empty line when called without an argument.
        void L(string s = "") => sb.AppendLine(s);
        // Kopf opens a section with a blank line and a dashed rule padded to about 70 characters,
        // with at least 3 trailing dashes. A 9-character title such as "Links (3)" gets 61 dashes,
        // and a 75-character title still gets 3.
        void Kopf(string s) { L(); L("--- " + s + " " + new string('-', Math.Max(3, 70 - s.Length))); }

        L(Lang.Choose("=== Mail-Prüfung: " + r.SourceName + " ===", "=== Mail check: " + r.SourceName + " ==="));
        L(Lang.Choose("Betreff: " + r.Subject, "Subject: " + r.Subject));
        // The own-domain line appears only when domains are known, and it is marked when
        // OwnDomainsGuessed is set.
        if (r.OwnDomains.Count > 0) L(Lang.Choose("Eigene Domains: ", "Own domains: ") + string.Join(", ", r.OwnDomains) + (r.OwnDomainsGuessed ? Lang.Choose(" (aus den Empfängern abgeleitet)", " (derived from the recipients)") : ""));
        L();
        // ToUpperInvariant makes the capitalised verdict independent of the current culture's
        // casing rules.
        L(Lang.Choose($"BEWERTUNG: {VerdictText.Of(r.Verdict).ToUpperInvariant()} (Punkte {r.Score})", $"VERDICT: {VerdictText.Of(r.Verdict).ToUpperInvariant()} (points {r.Score})"));
        L(r.Summary);
        foreach (var reason in r.Reasons) L("  - " + reason);
        // Positive signs are repeated under the reasons only for an unremarkable verdict. The
        // separate section further down lists them for every verdict whenever there are any.
        if (r.Verdict == Verdict.Unauffaellig) foreach (var p in r.Positives) L("  + " + p);
        L(Lang.Choose("Empfehlung: ", "Recommendation: ") + r.Recommendation);
        L(Lang.Choose("Trotzdem komisch? Was tun:", "Still feels odd? What to do:"));
        foreach (var t in WhatToDo()) L("  * " + t);

        foreach (var s in r.Sections)
        {
            Kopf(Lang.Choose("Kopfdaten: " + s.Level, "Header data: " + s.Level));
            // The colons line up on the longest field name. With the names "From" and "Subject"
            // the width is 7, so "From" gets three padding spaces. The fallback of 10 only applies
            // to an empty list, where the loop prints nothing.
            int w = s.Fields.Count == 0 ? 10 : s.Fields.Max(f => f.Name.Length);
            foreach (var f in s.Fields) L("  " + f.Name.PadRight(w) + " : " + f.Value);
            if (s.Hops.Count > 0)
            {
                L();
                L(Lang.Choose("  Übermittlung (älteste zuerst):", "  Transmission (oldest first):"));
                // Hop numbers are right-aligned in two characters. The bracketed IP list is left
                // out entirely for a hop without IPs, and each IP passes through IpLabel so
                // private addresses are marked.
                foreach (var h in s.Hops) L($"   {h.No,2}. {h.From}{(h.Ips.Count > 0 ? "  [" + string.Join(", ", h.Ips.Select(IpLabel)) + "]" : "")}  →  {h.By}  {h.Time}");
            }
            if (s.Auth is { } a)
            {
                L();
                // Or turns an empty SPF, DKIM, DMARC or compauth result into a dash, so the line
                // keeps its shape when a check is absent.
                L(Lang.Choose("  Authentifizierung: ", "  Authentication: ") + $"SPF {Or(a.Spf)} ({a.MailFrom}) · DKIM {Or(a.Dkim)} ({a.DkimDomains}) · DMARC {Or(a.Dmarc)} ({a.HeaderFrom}) · compauth {Or(a.CompAuth)} {a.Reason}");
            }
            foreach (var o in s.Originals)
            {
                L();
                L(Lang.Choose("  Weitergeleitete Original-Mail (aus dem Text):", "  Forwarded original message (from the body):"));
                L(Lang.Choose("    Von:     " + o.From, "    From:    " + o.From));
                if (o.Date != null) L(Lang.Choose("    Datum:   " + o.Date, "    Date:    " + o.Date));
                if (o.To != null) L(Lang.Choose("    An:      " + o.To, "    To:      " + o.To));
                if (o.Cc != null) L("    CC:      " + o.Cc);
                if (o.Subject != null) L(Lang.Choose("    Betreff: " + o.Subject, "    Subject: " + o.Subject));
            }
        }

        // The heading counts only findings with Counted above zero, but the list below prints
        // every finding. It sorts by Counted and then by Points, both descending, so counted
        // findings come before uncounted ones.
        Kopf(Lang.Choose($"Warnzeichen ({r.Findings.Count(f => f.Counted > 0)})", $"Warning signs ({r.Findings.Count(f => f.Counted > 0)})"));
        foreach (var f in r.Findings.OrderByDescending(f => f.Counted).ThenByDescending(f => f.Points))
            L(f.Allowed ? Lang.Choose($"  [erlaubt, +{f.Points} nicht gewertet] {f.Text}", $"  [allowed, +{f.Points} not counted] {f.Text}") : f.Points > 0 ? $"  [+{f.Points}] {f.Text}" : Lang.Choose("  [Hinweis] " + f.Text, "  [Info] " + f.Text));
        if (r.Positives.Count > 0)
        {
            Kopf(Lang.Choose("Spricht für Echtheit", "Indicates authenticity"));
            foreach (var p in r.Positives) L("  + " + p);
        }

        Kopf($"Links ({r.Links.Count})");
        foreach (var k in r.Links)
        {
            // The quote marks follow the language pair, the link text is shortened to 80
            // characters by Cut, and an empty text gets a placeholder instead of empty quotes.
            L("  [" + k.Source + "] " + (k.Text.Length > 0 ? Lang.Choose("„", "“") + Cut(k.Text, 80) + Lang.Choose("“", "”") : Lang.Choose("(ohne Text)", "(no text)")));
            L(Lang.Choose("     Ziel: " + k.Target, "     Target: " + k.Target));
            if (k.RealTarget != null) L(Lang.Choose("     Echtes Ziel: " + k.RealTarget, "     Real target: " + k.RealTarget));
            if (k.Resolution != null) L(Lang.Choose("     Kurzlink: " + k.Resolution, "     Short link: " + k.Resolution));
            foreach (var n in k.Notes) L("     ! " + n);
        }

        Kopf(Lang.Choose($"Anhänge ({r.Attachments.Count})", $"Attachments ({r.Attachments.Count})"));
        // The save folder is named only if at least one attachment has a saved path, so a folder
        // that was set but never used is not printed.
        if (r.AttachmentFolder != null && r.Attachments.Any(a => a.SavedPath != null)) L(Lang.Choose("  Gespeichert in: " + r.AttachmentFolder, "  Saved in: " + r.AttachmentFolder));
        foreach (var a in r.Attachments)
        {
            // N0 formats the size with the current culture's digit grouping and no decimals, for
            // example 1234567 as "1,234,567" in English cultures. The declared MIME type is added
            // only when present.
            L($"  {a.No}. {a.Name}  ({a.Size:N0} {Lang.Choose("Byte", "bytes")}, {a.Kind}{(a.MimeType == null ? "" : Lang.Choose(", gemeldet: ", ", declared: ") + a.MimeType)})");
            if (a.Sha256.Length > 0) L("     SHA256: " + a.Sha256);
            foreach (var n in a.Notes) L("     - " + n);
        }

        L();
        return sb.ToString();
    }

    /// <summary>
    /// Returns an en dash for an empty string so that an empty result still shows a placeholder.
    /// Any other string passes unchanged.
    /// </summary>
    private static string Or(string s) => s.Length == 0 ? "–" : s;

    /// <summary>
    /// Keeps the first n characters and appends an ellipsis, so a cut result is n+1 characters
    /// long. A 100-character text with n = 80 becomes 81 characters, and texts of n characters or
    /// fewer stay as they are.
    /// </summary>
    private static string Cut(string s, int n) => s.Length > n ? s[..n] + "…" : s;

    /// <summary>
    /// Appends an "internal" marker when Domains.IsPrivateIp returns true. Both formats use it for
    /// hop addresses.
    /// </summary>
    private static string IpLabel(string ip) => Domains.IsPrivateIp(ip) ? ip + Lang.Choose(" (intern)", " (internal)") : ip;

    /// <summary>
    /// HTML-encodes a value for element content or a double-quoted attribute. Null becomes an empty
    /// string, so optional fields need no separate check before being passed in.
    /// </summary>
    private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>Logo des Unternehmens, nur bei der Erstellung eingebettet (keine externe Ressource, Bericht bleibt vollständig offline).</summary>
    internal static string Logo()
    {
        // Reads the embedded SVG resource on every call and returns it as a base64 data URI. If
        // the resource is missing, the result is an empty string and the img element gets an empty
        // src. The data: form is what the page's Content-Security-Policy allows for images.
        using var s = typeof(ReportWriter).Assembly.GetManifestResourceStream("dalsario-logo.svg");
        if (s == null) return "";
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return "data:image/svg+xml;base64," + Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Builds the whole HTML page in one StringBuilder. The order is: head with policy and
    /// stylesheet, header with logo, subject heading, settings table, verdict box, advice list,
    /// findings table, positive signs, header sections, links, attachments, closing note and
    /// footer.
    /// </summary>
    public static string ToHtml(MailReport r)
    {
        // Maps points to a badge class and label. At 5 or more it gives p5, from 3 it gives p3,
        // from 1 it gives p1, and anything else gives p0. So 4 yields class p3 with "+4", while 0
        // or a negative value yields p0 with "i".
        string Pkt(int p) => $"<span class=\"pkt {(p >= 5 ? "p5" : p >= 3 ? "p3" : p >= 1 ? "p1" : "p0")}\">{(p > 0 ? "+" + p : "i")}</span>";
        var sb = new StringBuilder();
        void A(string s) => sb.Append(s);

        // The lang attribute comes from Lang.Code and is not passed through E.
        A("<!DOCTYPE html><html lang=\"" + Lang.Code + "\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
        // The policy allows nothing by default except data: images (the inlined logo) and inline
        // styles (the style element and style attributes). An external image, script or stylesheet
        // added to this page would be blocked, so new assets must be inlined in the same way.
        A("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src data:; style-src 'unsafe-inline'\">");
        var titel = Lang.Choose("Mail-Prüfung", "Mail check");
        A($"<title>{titel} – {E(r.Subject)}</title><style>{Css}</style></head><body><div class=\"page\">");
        // The creation time is formatted with Lang.DateTimeFormat, so the date layout follows the
        // same language setting as the labels.
        A($"<header><img class=\"logo\" src=\"{Logo()}\" alt=\"DALSARIO\"><div class=\"company-info\"><strong>{titel}</strong><br>DALSARIO M365Checker {E(Version)}<br>{r.CreatedAt.ToString(Lang.DateTimeFormat)}</div></header>");
        // An empty subject gets a placeholder in the heading, while the title element above uses
        // the subject as it is.
        A("<h1>" + E(r.Subject.Length > 0 ? r.Subject : Lang.Choose("(ohne Betreff)", "(no subject)")) + "</h1>");
        A("<table class=\"ohnekopf\">");
        A($"<tr><td>{Lang.Choose("Datei", "File")}</td><td>{E(r.SourceName)}</td></tr>");
        if (r.AllowedDomains.Count > 0) A($"<tr><td>{Lang.Choose("Erlaubte Domains", "Allowed domains")}</td><td>{E(string.Join(", ", r.AllowedDomains))}</td></tr>");
        if (r.OwnDomains.Count > 0) A($"<tr><td>{Lang.Choose("Eigene Domains", "Own domains")}</td><td>{E(string.Join(", ", r.OwnDomains))}{(r.OwnDomainsGuessed ? Lang.Choose(" <span class=\"small\">(aus den Empfängern abgeleitet)</span>", " <span class=\"small\">(derived from the recipients)</span>") : "")}</td></tr>");
        // Unlike the domain rows, the short-link and domain-age rows are always written and answer
        // yes or no.
        A($"<tr><td>{Lang.Choose("Kurzlinks aufgelöst", "Short links resolved")}</td><td>{(r.ShortLinksResolved ? Lang.Choose("ja, nur bis zur ersten Weiterleitung (Location-Header)", "yes, only up to the first redirect (Location header)") : Lang.Choose("nein", "no"))}</td></tr>");
        A($"<tr><td>{Lang.Choose("Domainalter abgefragt", "Domain age queried")}</td><td>{(r.DomainAgeChecked ? Lang.Choose("ja, Registrierungsdatum über RDAP (nur der Domainname wird übertragen)", "yes, registration date via RDAP (only the domain name is sent)") : Lang.Choose("nein", "no"))}</td></tr>");
        if (r.AttachmentFolder != null && r.Attachments.Any(a => a.SavedPath != null)) A($"<tr><td>{Lang.Choose("Anhänge gespeichert in", "Attachments saved in")}</td><td><code>{E(r.AttachmentFolder)}</code></td></tr>");
        A("</table>");

        // Maps the verdict to one of the CSS box classes. Any value other than Phishing or
        // Verdaechtig falls back to the unremarkable style.
        var cls = r.Verdict switch { Verdict.Phishing => "phishing", Verdict.Verdaechtig => "verdaechtig", _ => "unauffaellig" };
        A($"<div class=\"urteil {cls}\"><div class=\"titel\">{Lang.Choose("Bewertung", "Verdict")}: {E(VerdictText.Of(r.Verdict))}</div><div>{E(r.Summary)} <span class=\"small\">({Lang.Choose("Punkte", "points")}: {r.Score})</span></div>");
        if (r.Reasons.Count > 0) A("<ul>" + string.Concat(r.Reasons.Select(x => "<li>" + E(x) + "</li>")) + "</ul>");
        // Same rule as the text report: positive signs appear inside the verdict box only for an
        // unremarkable verdict.
        if (r.Verdict == Verdict.Unauffaellig && r.Positives.Count > 0) A("<ul>" + string.Concat(r.Positives.Select(x => "<li>" + E(x) + "</li>")) + "</ul>");
        A($"<div><strong>{Lang.Choose("Empfehlung", "Recommendation")}:</strong> {E(r.Recommendation)}</div></div>");

        A(Lang.Choose("<h3>Trotzdem komisch? Was tun</h3><ul>", "<h3>Still feels odd? What to do</h3><ul>"));
        foreach (var t in WhatToDo()) A("<li>" + E(t) + "</li>");
        A("</ul>");

        A(Lang.Choose("<h2>Warnzeichen und Hinweise</h2>", "<h2>Warning signs and notes</h2>"));
        // An empty findings list gives a short "None" paragraph instead of a table without rows.
        if (r.Findings.Count == 0) A(Lang.Choose("<p>Keine.</p>", "<p>None.</p>"));
        else
        {
            A($"<table class=\"daten\"><thead><tr><th style=\"width:5em\">{Lang.Choose("Punkte", "Points")}</th><th>{Lang.Choose("Befund", "Finding")}</th><th style=\"width:22%\">{Lang.Choose("Wo", "Where")}</th></tr></thead><tbody>");
            // Uses the same sort as the text report. An allowed finding is struck through, shown
            // with a grey p0 badge whatever its points, and explained with the allowed domain that
            // matched.
            foreach (var f in r.Findings.OrderByDescending(f => f.Counted).ThenByDescending(f => f.Points))
                A(f.Allowed
                    ? $"<tr class=\"erlaubt\"><td><span class=\"pkt p0\"><s>+{f.Points}</s></span></td><td><s>{E(f.Text)}</s><br><span class=\"small\">{Lang.Choose("Erlaubt (" + E(f.AllowedDomain) + " steht in der Liste erlaubter Domains) – nicht gewertet", "Allowed (" + E(f.AllowedDomain) + " is on the list of allowed domains) – not counted")}</span></td><td class=\"small\">{E(f.Level)}</td></tr>"
                    : $"<tr><td>{Pkt(f.Points)}</td><td>{E(f.Text)}</td><td class=\"small\">{E(f.Level)}</td></tr>");
            A("</tbody></table>");
        }
        if (r.Positives.Count > 0)
        {
            A(Lang.Choose("<h3>Spricht für Echtheit</h3><ul>", "<h3>Indicates authenticity</h3><ul>"));
            foreach (var p in r.Positives) A("<li>" + E(p) + "</li>");
            A("</ul>");
        }

        foreach (var s in r.Sections)
        {
            A($"<h2>{Lang.Choose("Kopfdaten", "Header data")}: {E(s.Level)}</h2><table class=\"ohnekopf\">");
            foreach (var f in s.Fields) A($"<tr><td>{E(f.Name)}</td><td>{E(f.Value)}</td></tr>");
            A("</table>");
            // The HTML report shows the authentication table before the hop table, which is the
            // reverse of the text report.
            if (s.Auth is { } a)
            {
                A(Lang.Choose("<h3>Authentifizierung</h3><table class=\"daten\"><thead><tr><th>Prüfung</th><th>Ergebnis</th><th>Domain</th></tr></thead><tbody>", "<h3>Authentication</h3><table class=\"daten\"><thead><tr><th>Check</th><th>Result</th><th>Domain</th></tr></thead><tbody>"));
                A($"<tr><td>SPF</td><td>{E(Or(a.Spf))}</td><td>{E(a.MailFrom)}</td></tr>");
                A($"<tr><td>DKIM</td><td>{E(Or(a.Dkim))}</td><td>{E(a.DkimDomains)}</td></tr>");
                A($"<tr><td>DMARC</td><td>{E(Or(a.Dmarc))}</td><td>{E(a.HeaderFrom)}</td></tr>");
                // The reason column stays empty when the compauth reason is empty.
                A($"<tr><td>compauth (Microsoft)</td><td>{E(Or(a.CompAuth))}</td><td>{(a.Reason.Length > 0 ? Lang.Choose("Grund ", "Reason ") + E(a.Reason) : "")}</td></tr>");
                A("</tbody></table>");
            }
            if (s.Hops.Count > 0)
            {
                A(Lang.Choose("<h3>Übermittlung (Received, älteste zuerst)</h3><table class=\"daten\"><thead><tr><th>#</th><th>Von</th><th>IP</th><th>An</th><th>Zeit</th></tr></thead><tbody>", "<h3>Transmission (Received, oldest first)</h3><table class=\"daten\"><thead><tr><th>#</th><th>From</th><th>IP</th><th>To</th><th>Time</th></tr></thead><tbody>"));
                // The labelled IPs are joined first and then encoded as one string, so the
                // "internal" markers are encoded too.
                foreach (var h in s.Hops) A($"<tr><td>{h.No}</td><td>{E(h.From)}</td><td>{E(string.Join(", ", h.Ips.Select(IpLabel)))}</td><td>{E(h.By)}</td><td class=\"small\">{E(h.Time)}</td></tr>");
                A("</tbody></table>");
            }
            foreach (var o in s.Originals)
            {
                A(Lang.Choose("<h3>Weitergeleitete Original-Mail (aus dem Text)</h3><table class=\"ohnekopf\">", "<h3>Forwarded original message (from the body)</h3><table class=\"ohnekopf\">"));
                A($"<tr><td>{Lang.Choose("Von", "From")}</td><td>{E(o.From)}</td></tr>");
                if (o.Date != null) A($"<tr><td>{Lang.Choose("Datum", "Date")}</td><td>{E(o.Date)}</td></tr>");
                if (o.To != null) A($"<tr><td>{Lang.Choose("An", "To")}</td><td>{E(o.To)}</td></tr>");
                if (o.Cc != null) A("<tr><td>CC</td><td>" + E(o.Cc) + "</td></tr>");
                if (o.Subject != null) A($"<tr><td>{Lang.Choose("Betreff", "Subject")}</td><td>{E(o.Subject)}</td></tr>");
                A("</table>");
            }
        }

        A($"<h2>Links ({r.Links.Count})</h2>");
        // Link targets are placed in code elements and never in anchors, which matches the note
        // printed here.
        A(Lang.Choose("<p class=\"small\">Links sind absichtlich nicht anklickbar. Kurzlinks wurden höchstens bis zur ersten Weiterleitung aufgelöst; Zielseiten wurden nie aufgerufen.</p>", "<p class=\"small\">Links are intentionally not clickable. Short links were resolved at most up to the first redirect; target pages were never opened.</p>"));
        if (r.Links.Count > 0)
        {
            A($"<table class=\"daten\"><thead><tr><th style=\"width:4.5em\">{Lang.Choose("Punkte", "Points")}</th><th style=\"width:24%\">{Lang.Choose("Sichtbarer Text / Quelle", "Visible text / source")}</th><th>{Lang.Choose("Ziel", "Target")}</th></tr></thead><tbody>");
            foreach (var k in r.Links)
            {
                // The visible text is shortened to 120 characters here, against 80 in the text
                // report. The link source goes underneath in small print.
                A($"<tr><td>{Pkt(k.Points)}</td><td>{E(k.Text.Length > 0 ? Cut(k.Text, 120) : Lang.Choose("(ohne Text)", "(no text)"))}<br><span class=\"small\">{E(k.Source)}</span></td><td><code>{E(k.Target)}</code>");
                if (k.RealTarget != null) A($"<br>{Lang.Choose("Echtes Ziel", "Real target")}: <code>{E(k.RealTarget)}</code>");
                if (k.Resolution != null) A($"<br>{Lang.Choose("Kurzlink", "Short link")}: <code>{E(k.Resolution)}</code>");
                // All notes for a link are joined with a middle dot into one small line.
                if (k.Notes.Count > 0) A("<br><span class=\"small\">" + E(string.Join(" · ", k.Notes)) + "</span>");
                A("</td></tr>");
            }
            A("</tbody></table>");
        }

        A(Lang.Choose($"<h2>Anhänge ({r.Attachments.Count})</h2>", $"<h2>Attachments ({r.Attachments.Count})</h2>"));
        A(Lang.Choose("<p class=\"small\">Anhänge wurden nur gelesen, nie geöffnet oder ausgeführt. Gespeichert als .bin, damit sie nicht versehentlich per Doppelklick starten.</p>", "<p class=\"small\">Attachments were only read, never opened or executed. Saved as .bin so they cannot start by an accidental double-click.</p>"));
        foreach (var a in r.Attachments)
        {
            A($"<h3>{a.No}. {E(a.Name)}</h3><table class=\"ohnekopf\">");
            A($"<tr><td>{Lang.Choose("Typ (aus dem Inhalt)", "Type (from the content)")}</td><td>{E(a.Kind)}</td></tr>");
            if (a.MimeType != null) A($"<tr><td>{Lang.Choose("Typ laut Mail", "Type according to the message")}</td><td>{E(a.MimeType)}</td></tr>");
            A($"<tr><td>{Lang.Choose("Größe", "Size")}</td><td>{a.Size:N0} {Lang.Choose("Byte", "bytes")}</td></tr>");
            if (a.Sha256.Length > 0) A("<tr><td>SHA256</td><td><code>" + E(a.Sha256) + "</code></td></tr>");
            if (a.SavedPath != null) A($"<tr><td>{Lang.Choose("Gespeichert als", "Saved as")}</td><td><code>{E(a.SavedPath)}</code></td></tr>");
            // Attachments whose Level is "Mail" get no "belongs to" row. Any other level is named.
            if (a.Level != "Mail") A($"<tr><td>{Lang.Choose("Gehört zu", "Belongs to")}</td><td>{E(a.Level)}</td></tr>");
            if (a.Notes.Count > 0) A($"<tr><td>{Lang.Choose("Befunde", "Findings")}</td><td><ul>{string.Concat(a.Notes.Select(n => "<li>" + E(n) + "</li>"))}</ul></td></tr>");
            A("</table>");
        }

        // A fixed closing note about how the verdict was reached, chosen through Lang.Choose like
        // every other label.
        A(Lang.Choose("<div class=\"hinweis small\">Die Bewertung beruht auf technischen Merkmalen und ist eine Entscheidungshilfe, kein Urteil über den Inhalt. Die Mail wurde dafür nicht geöffnet und nicht dargestellt.</div>", "<div class=\"hinweis small\">The verdict is based on technical characteristics and is a decision aid, not a judgement of the content. The message was not opened or rendered for this.</div>"));
        // The footer repeats the encoded assembly version that is also shown in the header.
        A($"<div class=\"fuss\">Northwind Consulting · www.northwind.example · {Lang.Choose("Erstellt mit", "Created with")} DALSARIO M365Checker {E(Version)}</div>");
        A("</div></body></html>");
        return sb.ToString();
    }

    /// <summary>Zeilen „Trotzdem komisch? Was tun“.</summary>
    public static IReadOnlyList<string> WhatToDo() =>
    [
        Lang.Choose("Nicht auf diese Adresse antworten – auch nicht, um nachzufragen.", "Do not reply to this address – not even to ask."),
        Lang.Choose("Die Person über eine bekannte Nummer anrufen, nicht über eine Nummer aus der Mail.", "Call the person on a known number, not on a number from the mail."),
        Lang.Choose("Bank- oder Lohnänderungen nur nach Rückruf bzw. persönlich und schriftlich durchführen.", "Make bank or payroll changes only after a call-back or in person and in writing."),
        Lang.Choose("Mail nicht weiterleiten, sondern als Phishing melden (Outlook: „Phishing melden“, Thunderbird: „Junk“).", "Do not forward the mail; report it as phishing (Outlook: “Report phishing”, Thunderbird: “Junk”)."),
        Lang.Choose("Bei Unsicherheit DALSARIO kontaktieren: support@northwind.example.", "If unsure, contact DALSARIO: support@northwind.example."),
    ];
}
