/*
 * Feeds HTML mails with crafted links through the analysis and checks which targets are collected
 * and how SafeLinks wrappers and short links are unwrapped. It also checks the points each target
 * host, form, frame, redirect and young domain earns. Two fakes replace network lookups: Resolver
 * answers short links from a dictionary, and Ages returns registration dates relative to now. Both
 * record what was asked, so tests can pin which lookups happen. HtmlMail wraps HTML and optional
 * plain text in a multipart/alternative mail from partner.de.
 */
using DALSARIO.M365Checker.Core.Analysis;
using DALSARIO.M365Checker.Core.Mail;
using DALSARIO.M365Checker.Core.Report;

namespace DALSARIO.M365Checker.Core.Tests;

/// <summary>Die Links jeder Mailebene: sammeln, SafeLinks und Kurzlinks auflösen, prüfen.</summary>
public class LinkTests
{
    /// <summary>
    /// URLs missing from the dictionary return null, which the analysis reports as "nicht
    /// aufgelöst".
    /// </summary>
    private sealed class Resolver(Dictionary<string, string?> targets) : IShortLinkResolver
    {
        public List<string> Asked { get; } = [];
        public Task<string?> ResolveAsync(string url, CancellationToken ct)
        {
            Asked.Add(url);
            return Task.FromResult(targets.GetValueOrDefault(url));
        }
    }

    private sealed class Ages(Dictionary<string, int> daysAgo) : IDomainAgeLookup
    {
        public List<string> Asked { get; } = [];
        /// <summary>
        /// A known domain gets a date that many days before now; an unknown one gets null.
        /// </summary>
        public Task<DateTimeOffset?> RegisteredAsync(string orgDomain, CancellationToken ct)
        {
            Asked.Add(orgDomain);
            return Task.FromResult(daysAgo.TryGetValue(orgDomain, out var d) ? DateTimeOffset.Now.AddDays(-d) : (DateTimeOffset?)null);
        }
    }

    /// <summary>
    /// The sender domain partner.de is itself looked up when a domain-age service is given (see
    /// YoungTargetDomainsCountAndOwnDomainsAreNotAsked).
    /// </summary>
    private static Task<MailReport> HtmlMail(string html, AnalysisOptions? options = null, string text = "") =>
        Eml.AnalyzeAsync("From: Partner <info@partner.de>\nSubject: x\nContent-Type: multipart/alternative; boundary=b",
            $"--b\nContent-Type: text/plain\n\n{text}\n--b\nContent-Type: text/html\n\n{html}\n--b--\n", options);

    [Fact]
    public async Task LinksOfAMailAreResolvedCheckedAndCountedOnce()
    {
        var data = Eml.Build("""
            From: IT-Service <it@dalsario.at>
            To: Max Berger <max@dalsario.at>
            Subject: Kennwort läuft ab
            Content-Type: text/html; charset=utf-8
            """, """
            <p><a href="https://dalsario-login.com/anmelden">www.dalsario.at/login</a></p>
            <p><a href="https://eur01.safelinks.protection.outlook.com/?url=https%3A%2F%2Fdalsario-login.com%2Freset&amp;data=05">Kennwort zurücksetzen</a></p>
            <p><a href="https://bit.ly/3xYz">Details</a></p>
            """);
        var resolver = new Resolver(new() { ["https://bit.ly/3xYz"] = "https://dalsario-login.com/x" });
        var options = new AnalysisOptions { OwnDomains = ["dalsario.at"], ResolveShortLinks = true, Resolver = resolver };

        var r = await MailAnalyzer.AnalyzeAsync(MailLoader.Load(data), "kennwort.eml", options, default);

        Assert.Equal(3, r.Links.Count);
        var (shown, safe, shortLink) = (r.Links[0], r.Links[1], r.Links[2]);
        // 9 points: the visible text names the own domain while the target is the lookalike
        // dalsario-login.com.
        Assert.Equal(("HTML", "www.dalsario.at/login", 9), (shown.Source, shown.Text, shown.Points));
        Assert.Contains("Sichtbarer Text zeigt dalsario.at, Link führt zu dalsario-login.com", shown.Notes);
        // The SafeLinks target is decoded from its url parameter without the resolver, which is
        // asked only for bit.ly.
        Assert.Equal(("https://dalsario-login.com/reset", 5), (safe.RealTarget, safe.Points));
        Assert.Equal(("https://dalsario-login.com/x", "→ https://dalsario-login.com/x", 7), (shortLink.RealTarget, shortLink.Resolution, shortLink.Points));
        Assert.Equal(["https://bit.ly/3xYz"], resolver.Asked);
        // All three links lead to dalsario-login.com, yet only one 5-point finding names it. The
        // score of 11 is well below the 21 link points.
        Assert.Equal(3, r.Findings.Count(f => f.Points > 0));
        Assert.Single(r.Findings, f => f.Points == 5 && f.Text.Contains("dalsario-login.com"));
        Assert.Equal(11, r.Score);
        Assert.Equal(Verdict.Phishing, r.Verdict);
        Assert.Contains("Kurzlink: <code>→ https://dalsario-login.com/x</code>", ReportWriter.ToHtml(r));
    }

    [Fact]
    public async Task UnresolvedShortLinkSaysSo()
    {
        var r = await HtmlMail("<a href='https://tinyurl.com/abc'>hier</a>", new AnalysisOptions { ResolveShortLinks = true, Resolver = new Resolver([]) });
        // An unresolved short link keeps RealTarget null and still counts 2 points.
        Assert.Equal(("nicht aufgelöst", null, 2), (r.Links[0].Resolution, r.Links[0].RealTarget, r.Links[0].Points));
    }

    [Fact]
    public async Task OnlyWebTargetsAreListedAndTextLinksAreNotRepeated()
    {
        var r = await HtmlMail("""
            <a href="https://partner.de/a">Seite</a> <a href="mailto:x@partner.de">Mail</a> <a href="#oben">oben</a>
            <a href="/relativ">rel</a> <a href="tel:+431234">Tel</a> <img src="cid:bild1"> <a href="https://partner.de/b"><img src="cid:bild1" alt="Logo"></a>
            <form action="https://partner.de/senden"></form> <iframe src="cid:x"></iframe>
            """, text: "Siehe https://partner.de/a und www.partner.de/neu.");

        Assert.Equal([("HTML", "Seite", "https://partner.de/a"), ("HTML", "[Bild: Logo]", "https://partner.de/b"), ("[form]", "", "https://partner.de/senden"), ("Text", "", "www.partner.de/neu")],
            r.Links.Select(l => (l.Source, l.Text, l.Target)));
    }

    [Fact]
    public async Task HostOfTheTargetIsChecked()
    {
        var r = await HtmlMail("""
            <a href="http://203.0.113.7/login">a</a> <a href="https://rechnung-123.web.app/">b</a> <a href="https://partner-download.top/">c</a>
            <a href="https://paypal.com/de">PayPal-Konto</a> <a href="https://konto-check.example/">PayPal-Konto prüfen</a>
            <a href="https://partner.de/x">www.partner.de</a> <a href="https://sharepoint.com/y">Rechnung.pdf</a>
            """);

        Assert.Equal([3, 3, 1, 0, 3, 0, 0], r.Links.Select(l => l.Points));
        Assert.Contains("Linktext nennt „paypal“, Link führt aber zu konto-check.example", r.Links[4].Notes);
    }

    [Fact]
    public async Task FormsFramesAndRedirectsCount()
    {
        var r = await HtmlMail("""
            <meta http-equiv="refresh" content="0; url=https://partner.de/weiter">
            <form action="https://partner.de/login"></form><iframe src="https://partner.de/frame"></iframe>
            """);

        // The expected order is form, iframe, meta refresh, although the meta tag comes first in
        // the HTML.
        Assert.Equal([("[form]", 3), ("[iframe]", 2), ("[meta refresh]", 2)], r.Links.Select(l => (l.Source, l.Points)));
        Assert.Contains(r.Findings, f => f.Text == "Formular sendet Eingaben an partner.de");
    }

    [Fact]
    public async Task YoungTargetDomainsCountAndOwnDomainsAreNotAsked()
    {
        var ages = new Ages(new() { ["neu-shop.de"] = 10, ["halbjahr.de"] = 100, ["alt.de"] = 4000 });
        var r = await HtmlMail("""
            <a href="https://neu-shop.de/a">1</a> <a href="https://www.neu-shop.de/b">2</a> <a href="https://halbjahr.de/">3</a>
            <a href="https://alt.de/">4</a> <a href="https://intranet.dalsario.at/">5</a> <a href="https://login.microsoft.com/">6</a>
            """, new AnalysisOptions { OwnDomains = ["dalsario.at"], DomainAge = ages });

        Assert.Equal([4, 4, 2, 0, 0, 0], r.Links.Select(l => l.Points));
        // The sender's partner.de is asked first and neu-shop.de only once. The own subdomain and
        // login.microsoft.com are never asked.
        Assert.Equal(["partner.de", "neu-shop.de", "halbjahr.de", "alt.de"], ages.Asked);
        Assert.True(r.DomainAgeChecked);
    }
}
