/*
 * Runs MailCheck.RunAsync end to end on two built mails and checks the written report file,
 * verdict, score, findings and own-domain handling. One mail stacks a lookalike sender, failed
 * authentication and payment wording. The other is a colleague's mail that passes every check,
 * with own domains passed as null so they must be guessed.
 */
using DALSARIO.M365Checker.Core.Analysis;

namespace DALSARIO.M365Checker.Core.Tests;

/// <summary>Die Aufgabe „Mail prüfen“: MailCheck.RunAsync wie die App sie aufruft.</summary>
public class MailCheckTests
{
    [Fact]
    public async Task LookalikeSenderWithFailedDmarcAndPaymentWordingIsPhishing()
    {
        // dalsarlo.at differs from the own dalsario.at by one letter, and every authentication
        // result fails.
        var data = Eml.Build("""
            Received: from mail.dalsarlo.at (mail.dalsarlo.at [198.51.100.7]) by mx.dalsario.at with ESMTPS id 1; Mon, 7 Dec 2026 09:00:00 +0100
            Authentication-Results: spf=fail (sender IP is 198.51.100.7) smtp.mailfrom=dalsarlo.at; dkim=none (message not signed) header.d=none;dmarc=fail action=quarantine header.from=dalsarlo.at;compauth=fail reason=000
            From: "Maria Muster" <maria@dalsarlo.at>
            To: Max Berger <max@dalsario.at>
            Subject: Rechnung
            Message-ID: <1@dalsarlo.at>
            Content-Type: text/plain; charset=utf-8
            """, "Hallo Max,\nbitte die dringende Überweisung heute noch freigeben.\nMaria");
        var folder = Eml.TempFolder();

        var result = await MailCheck.RunAsync(data, "rechnung.eml", folder, "Rechnung", ["dalsario.at"], resolveShortLinks: false);

        // RunAsync writes a report file whose text names the verdict.
        Assert.True(File.Exists(result.ReportPath));
        Assert.Contains("Phishing", File.ReadAllText(result.ReportPath));
        var r = result.Report;
        Assert.Equal(Verdict.Phishing, r.Verdict);
        // 17 = 5 lookalike sender + 4 DMARC + 3 compauth + 2 SPF + 3 payment wording. Reasons has
        // five entries, matching the five findings pinned below.
        Assert.Equal(17, r.Score);
        Assert.Contains(r.Findings, f => f.Points == 5 && f.Text.Contains("dalsarlo.at") && f.Level == "Mail");
        Assert.Contains(r.Findings, f => f.Points == 4 && f.Text.StartsWith("DMARC"));
        Assert.Contains(r.Findings, f => f.Points == 3 && f.Text.Contains("compauth"));
        Assert.Contains(r.Findings, f => f.Points == 2 && f.Text.StartsWith("SPF"));
        Assert.Contains(r.Findings, f => f.Points == 3 && f.Text.Contains("dringende Überweisung"));
        Assert.Equal(5, r.Reasons.Count);
        Assert.False(r.OwnDomainsGuessed);
    }

    [Fact]
    public async Task PlainMailFromColleagueWithPassingAuthenticationIsUnremarkable()
    {
        var data = Eml.Build("""
            Authentication-Results: spf=pass (sender IP is 10.0.0.1) smtp.mailfrom=dalsario.at; dkim=pass (signature was verified) header.d=dalsario.at;dmarc=pass action=none header.from=dalsario.at;compauth=pass reason=100
            From: Anna Kern <anna@dalsario.at>
            To: Max Berger <max@dalsario.at>
            Subject: Besprechung morgen
            """, "Hallo Max, passt dir 10 Uhr?\nAnna");

        // Own domains are null here, so they are guessed from the mail and OwnDomainsGuessed is
        // set.
        var result = await MailCheck.RunAsync(data, "besprechung.eml", Eml.TempFolder(), "Besprechung", null, resolveShortLinks: false);

        var r = result.Report;
        Assert.Equal(Verdict.Unauffaellig, r.Verdict);
        Assert.Equal(0, r.Score);
        Assert.Equal(["dalsario.at"], r.OwnDomains);
        Assert.True(r.OwnDomainsGuessed);
        Assert.Equal(["SPF bestanden (dalsario.at)", "DKIM bestanden (dalsario.at)", "DMARC bestanden (dalsario.at)"], r.Positives);
        // Sender and recipient are both on the guessed own domain and appear in From, then To
        // order.
        Assert.Equal(["anna@dalsario.at", "max@dalsario.at"], r.InternalPeople.Select(p => p.Address));
    }
}
