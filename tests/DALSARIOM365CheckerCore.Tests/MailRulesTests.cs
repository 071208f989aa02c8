/*
 * Builds small mails from header and body text, runs them through the mail analysis via the Eml
 * helper, and checks the parsed sections, findings, points, score and positive notes. The default
 * options make dalsario.at the own domain, so addresses there count as internal unless a test
 * passes other options. The last test uses a local HTTP server to check that the short-link
 * resolver reports a redirect target without going on to it.
 */
using System.Net;
using DALSARIO.M365Checker.Core.Analysis;

namespace DALSARIO.M365Checker.Core.Tests;

/// <summary>Die Regeln der Mailprüfung: Kopfdaten, Absender, erlaubte Domains, zitierte Originale.</summary>
public class MailRulesTests
{
    [Fact]
    public async Task ReceivedChainIsOldestFirstAndAuthenticationResultsAreRead()
    {
        // The Received headers come newest first. The test expects the lower, older one to be hop
        // 1, and only the first Authentication-Results header to be read.
        var r = await Eml.AnalyzeAsync("""
            Received: from mx.dalsario.at (10.1.2.3) by mbx.dalsario.at with SMTP; Mon, 7 Dec 2026 09:00:02 +0100
            Received: from out.partner.de (out.partner.de [IPv6:2001:db8::5]) by mx.dalsario.at (10.1.2.3) with ESMTPS id 42; Mon, 7 Dec 2026 09:00:01 +0100
            Authentication-Results: spf=softfail (sender IP is 2001:db8::5) smtp.mailfrom=bounce@partner.de; dkim=fail (body hash did not verify) header.d=partner.de header.d=mailer.net;dmarc=pass action=none header.from=partner.de;compauth=softpass reason=201
            Authentication-Results: spf=pass smtp.mailfrom=other.example
            From: Partner <info@partner.de>
            Subject: Hallo
            """, "Text");

        var s = r.Sections.Single();
        Assert.Equal("Mail", s.Level);
        Assert.Equal([1, 2], s.Hops.Select(h => h.No));
        // Hop 1 is the out.partner.de line. From keeps the whole from clause, and Ips takes the
        // bracketed address without its IPv6: prefix.
        Assert.Equal("out.partner.de (out.partner.de [IPv6:2001:db8::5])", s.Hops[0].From);
        Assert.Equal(["2001:db8::5"], s.Hops[0].Ips);
        Assert.Equal(("mx.dalsario.at", "ESMTPS", "Mon, 7 Dec 2026 09:00:01 +0100"), (s.Hops[0].By, s.Hops[0].With, s.Hops[0].Time));
        // The inner hop gives its address only in parentheses, and that address is expected too.
        Assert.Equal(["10.1.2.3"], s.Hops[1].Ips);
        var a = s.Auth!;
        // Spf stays softfail from the first header, although the second says pass. Both header.d
        // values are joined with a comma.
        Assert.Equal(("softfail", "bounce@partner.de", "fail", "partner.de,mailer.net"), (a.Spf, a.MailFrom, a.Dkim, a.DkimDomains));
        Assert.Equal(("pass", "partner.de", "softpass", "201"), (a.Dmarc, a.HeaderFrom, a.CompAuth, a.Reason));
        // The expected weights are 1 point for an SPF softfail and 2 for a DKIM fail, while a
        // DMARC pass shows up only as a positive.
        Assert.Contains(r.Findings, f => f.Points == 1 && f.Text.Contains("softfail"));
        Assert.Contains(r.Findings, f => f.Points == 2 && f.Text.Contains("partner.de,mailer.net"));
        Assert.Equal(["DMARC bestanden (partner.de)"], r.Positives);
    }

    [Fact]
    public async Task MailWithoutAuthenticationResultsGetsANote()
    {
        var r = await Eml.AnalyzeAsync("From: a@partner.de\nSubject: x", "Text");
        Assert.Null(r.Sections[0].Auth);
        // A mail with no Authentication-Results gets exactly one finding, with 0 points: a note,
        // not a penalty.
        Assert.Equal(0, Assert.Single(r.Findings).Points);
    }

    [Fact]
    public async Task ConfirmedOriginFromAllowedDomainMarksFindingsAsNotCounted()
    {
        // Only mailer.net is allowed, and the DKIM domain news.mailer.net lies below it.
        var options = new AnalysisOptions { OwnDomains = ["dalsario.at"], AllowedDomains = ["mailer.net"] };
        var r = await Eml.AnalyzeAsync("""
            Authentication-Results: spf=none smtp.mailfrom=news.mailer.net; dkim=pass header.d=news.mailer.net;dmarc=none header.from=shop.example
            From: Shop <news@shop.xyz>
            Subject: Gutscheinkarten im Angebot
            """, "Jetzt Gutscheinkarten kaufen", options);

        // Every finding carries the confirmed domain, even the 4-point one from the gift-card
        // text. The score is still 0, so marked findings are not counted.
        Assert.All(r.Findings, f => Assert.Equal("news.mailer.net", f.AllowedDomain));
        Assert.Contains(r.Findings, f => f.Points == 4);
        Assert.Equal(0, r.Score);
        Assert.Equal(Verdict.Unauffaellig, r.Verdict);
        Assert.Contains(r.Positives, p => p.Contains("news.mailer.net") && p.Contains("erlaubter"));
    }

    [Fact]
    public async Task DisplayNameOfKnownPersonFromForeignAddressIsImpersonation()
    {
        // The lower-case display name in the fake mail still has to match this entry, so names are
        // compared without regard to case.
        var options = new AnalysisOptions { OwnDomains = ["dalsario.at"], KnownPeople = [new("Maria Muster", "maria@dalsario.at")] };

        var fake = await Eml.AnalyzeAsync("From: maria muster <maria.muster@gmail.com>\nSubject: x", "", options);
        var colleague = await Eml.AnalyzeAsync("From: Maria Muster <m.muster@dalsario.at>\nSubject: x", "", options);

        Assert.Contains(fake.Findings, f => f.Points == 5 && f.Text.Contains("maria.muster@gmail.com"));
        Assert.Contains(fake.Findings, f => f.Points == 1 && f.Text.Contains("Freemail"));
        // A colleague at the own domain, with an address other than the book entry, gets no
        // points.
        Assert.DoesNotContain(colleague.Findings, f => f.Points > 0);
    }

    [Fact]
    public async Task BrandInDisplayNameFromForeignDomainCounts()
    {
        var r = await Eml.AnalyzeAsync("From: Microsoft 365 Team <no-reply@account-notice.top>\nSubject: x", "");
        // The brand is expected in lower case, and the .top ending adds its own point.
        Assert.Contains(r.Findings, f => f.Points == 3 && f.Text.Contains("microsoft") && f.Text.Contains("account-notice.top"));
        Assert.Contains(r.Findings, f => f.Points == 1 && f.Text.Contains("Endung"));
    }

    [Theory]
    [InlineData("zahlung@gmail.com", 4)]
    [InlineData("buchhaltung@andere-firma.de", 3)]
    [InlineData("office@lieferant.de", 0)]
    public async Task ReplyToOfAnotherPartyCounts(string replyTo, int points)
    {
        var r = await Eml.AnalyzeAsync($"From: Lieferant <info@lieferant.de>\nReply-To: {replyTo}\nSubject: x", "");
        // Only findings whose text starts with "Antworten" are summed. A freemail Reply-To is
        // worth 4, another company's domain 3, and the sender's own domain 0.
        Assert.Equal(points, r.Findings.Where(f => f.Text.StartsWith("Antworten")).Sum(f => f.Points));
    }

    [Fact]
    public async Task ForwardedOriginalsAreListedAndTheirSenderChecked()
    {
        // The body holds an Outlook-style header block, a quoted block with "> " prefixes, and a
        // last Von: block without Betreff, which must not count as an original.
        var r = await Eml.AnalyzeAsync("From: Max Berger <max@dalsario.at>\nSubject: WG: Rechnung", """
            Bitte prüfen.

            -----Ursprüngliche Nachricht-----
            Von: Maria Muster <maria@dalsarlo.at>
            Gesendet: Montag, 7. Dezember 2026 09:00
            An: Max Berger <max@dalsario.at>
            Betreff: Rechnung

            > From: Buchhaltung <bh@partner.de>
            > Subject: Alte Rechnung

            Von: Jemand ohne Betreff
            An: niemand
            """);

        var o = r.Sections[0].Originals;
        Assert.Equal(2, o.Count);
        // The fields are filled from the Von, Gesendet, An and Betreff lines, and the fourth field
        // is expected null for this block.
        Assert.Equal(new OriginalMail("Maria Muster <maria@dalsarlo.at>", "Montag, 7. Dezember 2026 09:00", "Max Berger <max@dalsario.at>", null, "Rechnung"), o[0]);
        Assert.Equal(("Buchhaltung <bh@partner.de>", "Alte Rechnung"), (o[1].From, o[1].Subject));
        // The quoted sender domain dalsarlo.at differs from the own domain dalsario.at by one
        // letter, and the expected finding is worth 5 points.
        Assert.Contains(r.Findings, f => f.Points == 5 && f.Text.Contains("dalsarlo.at"));
    }

    [Fact]
    public async Task ShortLinkResolverGivesTheFirstLocationOnly()
    {
        using var server = new LocalServer((req, res) =>
        {
            // Only /kurz answers 301, with a relative Location. Every other path answers 200.
            if (req.Url!.AbsolutePath == "/kurz") res.RedirectLocation = "/ziel?x=1";
            LocalServer.Write(res, req.Url.AbsolutePath == "/kurz" ? 301 : 200, "Seite");
        });
        var resolver = new HttpShortLinkResolver();

        // The relative Location comes back as an absolute URL on the same server, and a plain 200
        // answer gives null.
        Assert.Equal(server.Url + "ziel?x=1", await resolver.ResolveAsync(server.Url + "kurz", default));
        Assert.Null(await resolver.ResolveAsync(server.Url + "ziel", default));
        // Each path is requested exactly once, so the resolver reads the first Location and does
        // not request /ziel itself.
        Assert.Equal(["/kurz", "/ziel"], server.Requests);
    }
}
