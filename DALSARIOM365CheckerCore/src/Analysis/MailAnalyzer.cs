using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DALSARIO.M365Checker.Core.Checks.SharedKits;
using DALSARIO.M365Checker.Core.Mail;

namespace DALSARIO.M365Checker.Core.Analysis;

/// <summary>
/// Prüft eine zerlegte Mail: je Mailebene Kopfdaten, Authentifizierung, Absender und Inhalt;
/// jeder Befund bringt Punkte, ihre Summe das Urteil.
/// </summary>
public sealed class MailAnalyzer
{
    private readonly MailReport _r;
    private readonly AnalysisOptions _o;
    private readonly CancellationToken _ct;
    /// <summary>Org-Domains der eigenen Domains.</summary>
    private readonly List<string> _own;
    /// <summary>Registrierungsdatum je Org-Domain: eine Abfrage je Domain und Prüfung.</summary>
    private readonly Dictionary<string, DateTimeOffset?> _ages = new(StringComparer.OrdinalIgnoreCase);

    private MailAnalyzer(MailReport r, AnalysisOptions o, CancellationToken ct)
    {
        _r = r;
        _o = o;
        _ct = ct;
        // Own domains are reduced to org domains, with empty results and duplicates removed, so
        // own-domain tests compare org domain against org domain.
        _own = o.OwnDomains.Select(Domains.OrgDomain).Where(d => d.Length > 0).Distinct().ToList();
    }

    public static async Task<MailReport> AnalyzeAsync(ParsedMail mail, string sourceName, AnalysisOptions options, CancellationToken ct)
    {
        var r = new MailReport
        {
            SourceName = sourceName,
            Subject = mail.Subject ?? "",
            OwnDomains = options.OwnDomains,
            AllowedDomains = options.AllowedDomains,
            ShortLinksResolved = options.ResolveShortLinks && options.Resolver != null,
            DomainAgeChecked = options.DomainAge != null,
            AttachmentFolder = options.AttachmentFolder,
            CreatedAt = DateTime.Now,
        };
        var a = new MailAnalyzer(r, options, ct);
        // The outer mail is the level "Mail"; ReportWriter compares against exactly that name.
        await a.LevelAsync(mail, "Mail");

        // The score sums Counted, not Points, so findings that Allow has tied to an allowed domain
        // contribute only what Counted gives them.
        r.Score = r.Findings.Sum(f => f.Counted);
        // A score of 10 or more is Phishing, 4 to 9 is Suspicious, and below 4 is unremarkable.
        // For example, DMARC fail 4 plus compauth fail 3 plus SPF fail 2 gives 9, which is
        // Suspicious. One more point from a free-mail sender makes 10, which is Phishing.
        r.Verdict = r.Score >= 10 ? Verdict.Phishing : r.Score >= 4 ? Verdict.Verdaechtig : Verdict.Unauffaellig;
        (r.Summary, r.Recommendation) = r.Verdict switch
        {
            Verdict.Phishing => (
                Lang.Choose("Die Mail trägt deutliche Merkmale eines Phishing- oder Betrugsversuchs.", "The message shows clear signs of a phishing or fraud attempt."),
                Lang.Choose("Nicht antworten, keine Links und keine Anhänge öffnen; die Mail als Phishing melden und löschen.", "Do not reply, open no links and no attachments; report the message as phishing and delete it.")),
            Verdict.Verdaechtig => (
                Lang.Choose("Die Mail zeigt Warnzeichen, die zusammen Vorsicht verlangen.", "The message shows warning signs that together call for caution."),
                Lang.Choose("Erst den Absender über einen bekannten Weg (Telefon) bestätigen lassen, dann Links oder Anhänge öffnen.", "Have the sender confirm through a known channel (phone) before opening links or attachments.")),
            _ => (
                Lang.Choose("Die technischen Merkmale zeigen keine nennenswerten Warnzeichen.", "The technical characteristics show no notable warning signs."),
                Lang.Choose("Mit üblicher Vorsicht behandeln; bei ungewöhnlichen Bitten (Zahlung, Kennwort) trotzdem nachfragen.", "Handle with the usual care; still ask back on unusual requests (payment, password).")),
        };
        // At most five reasons, taken only from counted findings. OrderByDescending is stable, so
        // equal points keep the order in which findings were added.
        r.Reasons.AddRange(r.Findings.Where(f => f.Counted > 0).OrderByDescending(f => f.Points).Take(5).Select(f => f.Text));

        // Named people of the own domains, one entry per address, for the address book.
        foreach (var p in new[] { mail.From }.Concat(mail.To).Concat(mail.Cc))
        {
            // From may be null. Nameless people and addresses outside the own domains are skipped.
            if (p is null || p.Name.Trim().Length == 0 || !a._own.Contains(Domains.OrgDomain(Domains.DomainOf(p.Address)))) continue;
            var address = p.Address.ToLowerInvariant();
            // Addresses are lowercased, so case variants collapse, and the first name seen wins.
            if (!r.InternalPeople.Any(k => k.Address == address)) r.InternalPeople.Add(new KnownPerson(p.Name.Trim(), address));
        }
        return r;
    }

    /// <summary>Eine Mailebene: die äußere Mail oder eine eingebettete.</summary>
    private async Task LevelAsync(ParsedMail m, string level)
    {
        var s = new MailSection { Level = level };
        _r.Sections.Add(s);
        AddField(s, "Format", "Format", m.Format);
        AddField(s, "Von", "From", m.From?.ToString());
        AddField(s, "Antwort an", "Reply-To", string.Join(", ", m.ReplyTo));
        AddField(s, "An", "To", string.Join(", ", m.To));
        AddField(s, "Cc", "Cc", string.Join(", ", m.Cc));
        AddField(s, "Betreff", "Subject", m.Subject);
        AddField(s, "Datum", "Date", m.Date);
        AddField(s, "Return-Path", "Return-Path", m.ReturnPath);
        AddField(s, "Message-ID", "Message-ID", m.MessageId);
        s.Hops.AddRange(Hops(m));
        // The first Authentication-Results header is the one the receiving tenant wrote on top.
        s.Auth = m.Header("Authentication-Results") is { } ar ? ParseAuth(ar) : null;
        s.Originals.AddRange(Originals(m.BodyText));

        Authentication(s.Auth, level);
        await SenderAsync(m.From, m, level);
        // Quoted originals pass null as mail, so no Reply-To or Return-Path checks run for them. A
        // From that cannot be parsed is skipped inside SenderAsync.
        foreach (var o in s.Originals) await SenderAsync(AddressParser.Parse(o.From), null, level);
        Content(m, level);
        await LinksAsync(m, level);
        await AttachmentsAsync(m, level);
        // Allow must run last, because it marks every finding this level has collected so far,
        // including link and attachment findings. Embedded levels carry their own level name and
        // are left untouched.
        Allow(s.Auth, level);
    }

    private static void AddField(MailSection s, string de, string en, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) s.Fields.Add(new Field(Lang.Choose(de, en), value));
    }

    /// <summary>Ein Befund je Text und Ebene: zehn Links auf dieselbe Domain zählen einmal.</summary>
    private void Add(int points, string text, string level)
    {
        // A repeated text on the same level keeps the points of the first finding only. Note still
        // adds points to the link or attachment every time.
        if (!_r.Findings.Any(f => f.Text == text && f.Level == level)) _r.Findings.Add(new Finding(points, text, level));
    }

    /// <summary>Die Received-Kette, älteste Station zuerst.</summary>
    private static List<ReceivedHop> Hops(ParsedMail m)
    {
        var hops = new List<ReceivedHop>();
        // Each server puts its Received line on top, so the header order is reversed.
        foreach (var v in m.HeaderValues("Received").Reverse())
        {
            // The from clause ends before "by", "with", "id", "for" or "via", at a semicolon, or
            // at the end.
            var from = Regex.Match(v, @"(?is)^\s*from\s+(.+?)(?=\s+(?:by|with|id|for|via)\s|;|$)");
            // By and With are searched only after the from clause, so words inside the from text
            // cannot match them.
            var rest = from.Success ? v[(from.Index + from.Length)..] : v;
            hops.Add(new ReceivedHop
            {
                No = hops.Count + 1,
                From = from.Success ? from.Groups[1].Value.Trim() : "",
                By = Regex.Match(rest, @"(?i)\bby\s+([^\s;()]+)").Groups[1].Value,
                With = Regex.Match(rest, @"(?i)\bwith\s+([^\s;()]+)").Groups[1].Value,
                Time = v.Contains(';') ? v[(v.LastIndexOf(';') + 1)..].Trim() : "",
                Ips = from.Success ? Ips(from.Groups[1].Value) : [],
            });
        }
        return hops;
    }

    /// <summary>IPv4- und IPv6-Adressen eines Textes, ohne Doppelte; "[IPv6:…]" wie bei Postfix.</summary>
    private static List<string> Ips(string text) =>
        Regex.Split(text, @"[\s\[\]()<>,;=]+")
            .Select(t => Regex.Replace(t, "(?i)^ipv6:", ""))
            // A bare number would parse as an IPv4 address, so IPv4 needs four dotted parts.
            .Where(t => (Regex.IsMatch(t, @"^\d{1,3}(\.\d{1,3}){3}$") || t.Contains(':')) && IPAddress.TryParse(t, out _))
            .Distinct().ToList();

    private static AuthResult ParseAuth(string v)
    {
        // The look-behind keeps "spf" from matching inside another key such as "smtp.spf".
        string Get(string key) => Regex.Match(v, @"(?i)(?<![\w.])" + Regex.Escape(key) + @"\s*=\s*([^\s;()]+)").Groups[1].Value;
        return new AuthResult
        {
            Spf = Get("spf").ToLowerInvariant(),
            MailFrom = Get("smtp.mailfrom"),
            Dkim = Get("dkim").ToLowerInvariant(),
            DkimDomains = string.Join(",", Regex.Matches(v, @"(?i)(?<![\w.])header\.d\s*=\s*([^\s;()]+)").Select(x => x.Groups[1].Value).Distinct()),
            Dmarc = Get("dmarc").ToLowerInvariant(),
            HeaderFrom = Get("header.from"),
            CompAuth = Get("compauth").ToLowerInvariant(),
            Reason = Get("reason"),
            Raw = v,
        };
    }

    /// <summary>Im Text zitierte Originale: ein Block Kopfzeilen ab "Von:"/"From:" mit "Betreff:"/"Subject:".</summary>
    private static List<OriginalMail> Originals(string body)
    {
        var found = new List<OriginalMail>();
        var lines = body.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            if (QuotedHeader(lines[i]) is not ("from", var from)) continue;
            var f = new Dictionary<string, string>();
            var j = i + 1;
            // The block ends at the first line that is not one of its header lines.
            for (; j < lines.Length && QuotedHeader(lines[j]) is (var key, var value) && key != "from"; j++) f.TryAdd(key, value);
            // A block without a subject line is not treated as a quoted original.
            if (!f.TryGetValue("subject", out var subject)) continue;
            found.Add(new OriginalMail(from, f.GetValueOrDefault("date"), f.GetValueOrDefault("to"), f.GetValueOrDefault("cc"), subject));
            // Setting i to j - 1 lets the loop continue at line j, which may be the next "from"
            // line starting another block.
            i = j - 1;
        }
        return found;
    }

    /// <summary>Eine zitierte Kopfzeile (auch mit "&gt;" oder "*" davor) als Schlüssel und Wert.</summary>
    private static (string Key, string Value)? QuotedHeader(string line)
    {
        // Leading whitespace, ">" and "*" allow for quoting and bold markers, as in "**Von:** x".
        // The trailing \s* also removes the "\r" left by splitting on '\n'.
        var m = Regex.Match(line, @"(?i)^[\s>*]*(von|from|gesendet|sent|datum|date|an|to|cc|betreff|subject)\s*:\**\s*(.*?)\s*$");
        if (!m.Success) return null;
        // The default branch can only be betreff or subject, since the pattern admits no other
        // word.
        var key = m.Groups[1].Value.ToLowerInvariant() switch
        {
            "von" or "from" => "from",
            "gesendet" or "sent" or "datum" or "date" => "date",
            "an" or "to" => "to",
            "cc" => "cc",
            _ => "subject",
        };
        return (key, m.Groups[2].Value);
    }

    private void Authentication(AuthResult? a, string level)
    {
        if (a is null)
        {
            // Scored with 0 points, and only for the outer mail.
            if (level == "Mail") Add(0, Lang.Choose("Keine Authentication-Results: die Herkunft der Mail lässt sich nicht prüfen.", "No Authentication-Results: the origin of the message cannot be checked."), level);
            return;
        }
        if (a.Dmarc == "fail") Add(4, Lang.Choose($"DMARC fehlgeschlagen: {a.HeaderFrom} bestätigt diese Mail nicht", $"DMARC failed: {a.HeaderFrom} does not confirm this message"), level);
        if (a.CompAuth == "fail") Add(3, Lang.Choose($"Microsoft-Absenderprüfung (compauth) fehlgeschlagen, Grund {a.Reason}", $"Microsoft sender check (compauth) failed, reason {a.Reason}"), level);
        if (a.Spf == "fail") Add(2, Lang.Choose($"SPF fehlgeschlagen: der Server darf nicht für {a.MailFrom} senden", $"SPF failed: the server may not send for {a.MailFrom}"), level);
        if (a.Spf == "softfail") Add(1, Lang.Choose($"SPF nur schwach bestanden (softfail) für {a.MailFrom}", $"SPF softfail for {a.MailFrom}"), level);
        if (a.Dkim == "fail") Add(2, Lang.Choose($"DKIM-Signatur ungültig ({a.DkimDomains})", $"DKIM signature invalid ({a.DkimDomains})"), level);
        if (a.Spf == "pass") _r.Positives.Add(Lang.Choose($"SPF bestanden ({a.MailFrom})", $"SPF passed ({a.MailFrom})"));
        if (a.Dkim == "pass") _r.Positives.Add(Lang.Choose($"DKIM bestanden ({a.DkimDomains})", $"DKIM passed ({a.DkimDomains})"));
        if (a.Dmarc == "pass") _r.Positives.Add(Lang.Choose($"DMARC bestanden ({a.HeaderFrom})", $"DMARC passed ({a.HeaderFrom})"));
    }

    /// <summary>Absender einer Ebene (mit Reply-To und Return-Path) oder eines zitierten Originals (mail = null).</summary>
    private async Task SenderAsync(EmailAddress? from, ParsedMail? mail, string level)
    {
        var domain = Domains.DomainOf(from?.Address);
        // Nothing is checked for a sender without a domain.
        if (from is null || domain.Length == 0) return;
        var org = Domains.OrgDomain(domain);
        var own = _own.Contains(org);
        var name = from.Name.Trim();

        if (Domains.Lookalike(domain, _own) is { } look)
            Add(5, Lang.Choose($"Absenderdomain {domain}: {look}", $"Sender domain {domain}: {look}"), level);
        var sameName = _o.KnownPeople.Where(p => name.Length > 0 && p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        // Only applies to foreign domains. The name match ignores case, and an empty name never
        // matches. If any known person with this name uses the address, there is no finding.
        if (!own && sameName.Count > 0 && !sameName.Any(p => p.Address.Equals(from.Address, StringComparison.OrdinalIgnoreCase)))
            Add(5, Lang.Choose($"Absender gibt sich als „{name}“ aus, schreibt aber von {from.Address}", $"Sender poses as “{name}” but writes from {from.Address}"), level);
        foreach (var brand in ForeignBrands(name, org))
            Add(3, Lang.Choose($"Absendername nennt „{brand}“, die Adresse gehört aber zu {org}", $"Sender name mentions “{brand}”, but the address belongs to {org}"), level);
        foreach (var reply in mail?.ReplyTo ?? [])
        {
            var replyOrg = Domains.OrgDomain(Domains.DomainOf(reply.Address));
            // Reply-To addresses without a domain, or belonging to the same party, are skipped. A
            // free-mail reply address scores 4 instead of 3.
            if (replyOrg.Length == 0 || Domains.SameParty(org, replyOrg)) continue;
            var free = SenderLists.IsFreeMail(replyOrg);
            Add(free ? 4 : 3, Lang.Choose($"Antworten gehen an {reply.Address}{(free ? " (Freemail)" : "")}, nicht an {org}", $"Replies go to {reply.Address}{(free ? " (free mail)" : "")}, not to {org}"), level);
        }
        if (SenderLists.IsFreeMail(org)) Add(1, Lang.Choose($"Absender schreibt von einem Freemail-Konto ({domain})", $"Sender writes from a free-mail account ({domain})"), level);
        // When org is empty, Split yields one empty part, so [^1] does not throw.
        if (Domains.RiskyTlds.Contains(org.Split('.')[^1])) Add(1, Lang.Choose($"Absenderdomain {domain} hat eine oft missbrauchte Endung", $"Sender domain {domain} has a frequently abused ending"), level);
        if (mail?.ReturnPath is { Length: > 0 } rp && Domains.OrgDomain(Domains.DomainOf(rp)) is { Length: > 0 } rpOrg && !Domains.SameParty(org, rpOrg))
            Add(0, Lang.Choose($"Return-Path {rp} gehört zu einer anderen Partei als {org} (bei Versanddiensten üblich)", $"Return-Path {rp} belongs to another party than {org} (usual for mailing services)"), level);
        if (await YoungDomainAsync(org, Lang.Choose("Absenderdomain", "Sender domain")) is { } young) Add(young.Points, young.Text, level);
    }

    /// <summary>Marken, die der Text nennt, obwohl org nicht zu ihren Domains gehört.</summary>
    private static IEnumerable<string> ForeignBrands(string text, string org) =>
        Domains.Brands.Where(b => !b.OwnDomains.Contains(org))
            .Select(b => b.Names.FirstOrDefault(n => text.Contains(n, StringComparison.OrdinalIgnoreCase))).OfType<string>();

    /// <summary>Junge Domain: unter 30 Tagen +4, unter 180 Tagen +2. Eigene und Markendomains werden nie abgefragt.</summary>
    private async Task<(int Points, string Text)?> YoungDomainAsync(string org, string what)
    {
        // Skipped without a lookup service, without a domain, and for own or brand domains.
        if (_o.DomainAge is null || org.Length == 0 || _own.Contains(org) || Domains.Brands.Any(b => b.OwnDomains.Contains(org))) return null;
        // Lookup results are cached, including null, so each org domain is queried at most once
        // per check.
        if (!_ages.TryGetValue(org, out var registered))
            _ages[org] = registered = await _o.DomainAge.RegisteredAsync(org, _ct);
        if (registered is not { } reg) return null;
        // Days are truncated: 29.9 days gives 29 and 4 points, 179 gives 2 points, and 180 or more
        // gives none.
        var days = (int)(DateTimeOffset.Now - reg).TotalDays;
        return days < 180
            ? (days < 30 ? 4 : 2, Lang.Choose($"{what} {org} wurde erst vor {days} Tagen registriert", $"{what} {org} was registered only {days} days ago"))
            : null;
    }

    private void Content(ParsedMail m, string level)
    {
        // Subject and body are searched as one text.
        var text = (m.Subject ?? "") + "\n" + m.BodyText;
        if (BECPhishingPatterns.PaymentUrgencyRegex().Match(text) is { Success: true } pay)
            Add(3, Lang.Choose($"Drängt zu einer Zahlung oder neuen Bankdaten: „{pay.Value}“", $"Pushes for a payment or new bank details: “{pay.Value}”"), level);
        if (GiftCardPatterns.GiftCardRegex().Match(text) is { Success: true } gift)
            Add(4, Lang.Choose($"Verlangt Gutscheinkarten: „{gift.Value}“", $"Asks for gift cards: “{gift.Value}”"), level);
    }

    /// <summary>Die Rollen der Nicht-Anker-Tags, wie LinkExtractor sie als Label setzt.</summary>
    private static readonly HashSet<string> TagLabels = ["[area]", "[form]", "[iframe]", "[frame]", "[embed]", "[object]", "[meta refresh]"];

    /// <summary>Links einer Ebene: zuerst aus dem HTML, dann nackte URLs des Textes, die dort nicht schon stehen.</summary>
    private async Task LinksAsync(ParsedMail m, string level)
    {
        var listed = await HtmlLinksAsync(m.Html ?? "", "HTML", level);
        // Comparison with the HTML links is exact, so a URL differing in case or a trailing slash
        // is listed again.
        foreach (var url in LinkExtractor.FromText(m.Text ?? "").Where(u => IsWeb(u) && !listed.Contains(u)))
            await LinkAsync("Text", "", url, level);
    }

    /// <summary>Anker mit ihrem Text unter source; die übrigen Tags mit ihrer Rolle ("[form]", in einem Anhang dahinter).</summary>
    private async Task<List<string>> HtmlLinksAsync(string html, string source, string level)
    {
        var listed = new List<string>();
        foreach (var (label, url) in LinkExtractor.FromHtml(html))
        {
            if (!IsWeb(url)) continue;
            var tag = TagLabels.Contains(label);
            // An anchor keeps the source and uses its label as link text. A tag gets its label as
            // the source, e.g. "[form]" or "Anhang 2 [form]". CheckTargetAsync reads the role back
            // from the end of Source, so the label must stay last.
            await LinkAsync(!tag ? source : source == "HTML" ? label : source + " " + label, tag ? "" : label, url, level);
            listed.Add(url);
        }
        return listed;
    }

    /// <summary>Nur Webziele werden geprüft: mailto:, tel:, cid:, Anker und relative Ziele nicht.</summary>
    private static bool IsWeb(string url) => Regex.IsMatch(url, @"(?i)^(https?://|www\.)");

    private static string Host(string url) =>
        Uri.TryCreate(url.Contains("://") ? url : "http://" + url, UriKind.Absolute, out var u) ? u.Host.Trim('[', ']').TrimEnd('.').ToLowerInvariant() : "";

    /// <summary>Einen Link aufnehmen und prüfen; Source ist "HTML", "Text", die Tag-Rolle oder ein Anhang.</summary>
    private async Task LinkAsync(string source, string text, string target, string level)
    {
        var link = new LinkInfo { Source = source, Text = text, Target = target };
        _r.Links.Add(link);
        var check = target;
        // Microsoft SafeLinks wraps the real address into its "url" parameter.
        if (Host(target).EndsWith("safelinks.protection.outlook.com") && Uri.TryCreate(target, UriKind.Absolute, out var safe)
            && System.Web.HttpUtility.ParseQueryString(safe.Query)["url"] is { Length: > 0 } real)
            link.RealTarget = check = real;
        var targets = new List<string> { check };
        if (Domains.IsShortener(Host(check)))
        {
            Note(link, 2, Lang.Choose($"Kurzlink verbirgt das Ziel ({Host(check)})", $"Short link hides the target ({Host(check)})"), level);
            if (_r.ShortLinksResolved)
            {
                // Resolver is non-null here, because ShortLinksResolved is only true when a
                // resolver was given.
                var location = await _o.Resolver!.ResolveAsync(check, _ct);
                link.Resolution = location is null ? Lang.Choose("nicht aufgelöst", "not resolved") : "→ " + location;
                if (location != null) targets.Add(link.RealTarget = location);
            }
        }
        // Both the shortener and its resolved target are checked. The level counts a repeated
        // finding once, but link.Points receives both.
        foreach (var t in targets) await CheckTargetAsync(link, t, level);
    }

    private async Task CheckTargetAsync(LinkInfo link, string url, string level)
    {
        var host = Host(url);
        // Targets without a readable host are recorded but not checked.
        if (host.Length == 0) return;
        var org = Domains.OrgDomain(host);
        if (IPAddress.TryParse(host, out _))
            Note(link, 3, Lang.Choose($"Link führt direkt auf die IP-Adresse {host}", $"Link points directly at the IP address {host}"), level);
        if (Domains.Lookalike(host, _own) is { } look)
            Note(link, 5, Lang.Choose($"Link-Ziel {host}: {look}", $"Link target {host}: {look}"), level);
        if (Domains.FreeHostingMatch(host) is { } free)
            Note(link, 3, Lang.Choose($"Link-Ziel {host} liegt auf Gratis-Hosting ({free}), wo jeder Seiten anlegen kann", $"Link target {host} is on free hosting ({free}) where anyone can publish pages"), level);
        if (Domains.RiskyTlds.Contains(org.Split('.')[^1]))
            Note(link, 1, Lang.Choose($"Link-Ziel {host} hat eine oft missbrauchte Endung", $"Link target {host} has a frequently abused ending"), level);
        // Visible text that is itself an address: with a scheme or "www.", or a bare domain as the
        // whole text; a file name such as "Rechnung.pdf" is no domain.
        var shown = Regex.Match(link.Text, @"(?i)(?:https?://|\bwww\.)[^\s/?#]+|^[a-z0-9.-]+\.[a-z]{2,}(?=[/?#]|$)");
        // A shown value that looks like a file name is not treated as a domain. The finding needs
        // the shown org and the target org to belong to different parties.
        if (shown.Success && !Regex.IsMatch(shown.Value, @"(?i)^[^/]*\.(pdf|docx?|xlsx?|pptx?|txt|html?|jpe?g|png|gif|zip|rar|exe|msg|eml|ics)$") && Domains.OrgDomain(Host(shown.Value)) is { Length: > 0 } shownOrg && !Domains.SameParty(shownOrg, org))
            Note(link, 4, Lang.Choose($"Sichtbarer Text zeigt {shownOrg}, Link führt zu {host}", $"Visible text shows {shownOrg}, link leads to {host}"), level);
        foreach (var brand in ForeignBrands(link.Text, org))
            Note(link, 3, Lang.Choose($"Linktext nennt „{brand}“, Link führt aber zu {host}", $"Link text mentions “{brand}”, but the link leads to {host}"), level);
        // The match is empty when Source ends in no tag role, so no case applies.
        switch (Regex.Match(link.Source, @"\[[a-z ]+\]$").Value)
        {
            case "[form]":
                Note(link, 3, Lang.Choose($"Formular sendet Eingaben an {host}", $"Form sends input to {host}"), level);
                break;
            case "[iframe]" or "[frame]" or "[embed]" or "[object]":
                Note(link, 2, Lang.Choose($"Eingebetteter Inhalt {link.Source} von {host}", $"Embedded content {link.Source} from {host}"), level);
                break;
            case "[meta refresh]":
                Note(link, 2, Lang.Choose($"Automatische Weiterleitung (meta refresh) zu {host}", $"Automatic redirect (meta refresh) to {host}"), level);
                break;
        }
        if (await YoungDomainAsync(org, Lang.Choose("Link-Ziel", "Link target")) is { } young) Note(link, young.Points, young.Text, level);
    }

    /// <summary>Ein Befund am Link und an der Ebene.</summary>
    private void Note(LinkInfo link, int points, string text, string level)
    {
        link.Notes.Add(text);
        link.Points += points;
        Add(points, text, level);
    }

    /// <summary>
    /// Anhänge einer Ebene, über den ganzen Bericht durchnummeriert (Tiefe zuerst): eingebettete Mails
    /// als eigene Ebene, alles andere als .bin gespeichert und nach seinem Inhalt geprüft.
    /// </summary>
    private async Task AttachmentsAsync(ParsedMail m, string level)
    {
        foreach (var att in m.Attachments)
        {
            // Missing data is treated as zero bytes and is still hashed and saved.
            var data = att.Data ?? [];
            var kind = FileKinds.Detect(data);
            // The number is 1-based across the whole report. LevelAsync of an embedded mail
            // finishes before the next attachment, so numbering is depth-first. Example: 1 is an
            // embedded mail, its attachments become 2 and 3, and the next outer attachment is 4.
            var a = new AttachmentInfo { No = _r.Attachments.Count + 1, Name = att.Name, MimeType = att.MimeType, Size = data.Length, Level = level };
            _r.Attachments.Add(a);
            // If loading yields null, the attachment is handled as an ordinary file.
            if ((att.Embedded ?? (kind.Class is "msg" or "eml" ? MailLoader.Load(data) : null)) is { } embedded)
            {
                a.Kind = Lang.Choose("E-Mail (eingebettet)", "Email (embedded)");
                // The attachment number keeps level names unique, even for attachments with the
                // same name.
                await LevelAsync(embedded, Lang.Choose($"Anhang {a.No}: {a.Name}", $"Attachment {a.No}: {a.Name}"));
                continue;
            }
            a.Kind = kind.Description;
            a.Sha256 = Convert.ToHexStringLower(SHA256.HashData(data));
            if (_o.AttachmentFolder != null)
            {
                // The folder is created only when there is something to save.
                Directory.CreateDirectory(_o.AttachmentFolder);
                // The number prefix keeps attachments with the same name from overwriting each
                // other.
                a.SavedPath = Path.Combine(_o.AttachmentFolder, $"{a.No}_{MailCheck.SafeName(a.Name)}.bin");
                await File.WriteAllBytesAsync(a.SavedPath, data, _ct);
            }
            if (att.ContentId != null && kind.Class == "bild") continue;   // Bild im Text: nur gelistet
            await CheckAttachmentAsync(a, data, kind, level);
        }
    }

    private async Task CheckAttachmentAsync(AttachmentInfo a, byte[] data, FileKind kind, string level)
    {
        var source = Lang.Choose($"Anhang {a.No}", $"Attachment {a.No}");
        switch (kind.Class)
        {
            case "programm" or "skript":
                Note(a, 5, Lang.Choose($"ausführbarer Inhalt ({kind.Description})", $"executable content ({kind.Description})"), level);
                break;
            case "html":
                Note(a, 4, Lang.Choose("Webseite als Anhang – öffnet lokal im Browser, oft mit Anmeldeformular", "Web page as attachment – opens locally in the browser, often with a sign-in form"), level);
                await HtmlLinksAsync(HtmlText.DetectEncoding(data, Encoding.UTF8).GetString(data), source, level);
                break;
            case "onenote":
                Note(a, 4, Lang.Choose("OneNote-Datei – häufiger Träger von Schadcode", "OneNote file – a frequent carrier of malware"), level);
                break;
            case "abbild":
                Note(a, 4, Lang.Choose("Datenträger-Abbild – umgeht den Schutz heruntergeladener Dateien", "Disk image – bypasses the protection of downloaded files"), level);
                break;
            case "archiv":
                Note(a, 2, Lang.Choose("Archiv – Inhalt nicht prüfbar", "Archive – content cannot be checked"), level);
                break;
            case "zip":
                var entries = Zip.Entries(data);
                // Encrypted entries and entries that cannot be read are skipped. Only the first
                // encrypted entry is named.
                foreach (var e in entries.Where(e => !e.Encrypted))
                    if (Zip.Read(data, e) is { } inner && FileKinds.Detect(inner) is { Class: "programm" or "skript" or "html" or "onenote" or "abbild" } k)
                        Note(a, 5, Lang.Choose($"enthält {e.Name} ({k.Description})", $"contains {e.Name} ({k.Description})"), level);
                if (entries.FirstOrDefault(e => e.Encrypted) is { } locked)
                    Note(a, 3, Lang.Choose($"verschlüsselte Einträge ({locked.Name}) – Inhalt nicht prüfbar", $"encrypted entries ({locked.Name}) – content cannot be checked"), level);
                break;
            // OOXML without a vbaProject.bin entry adds no content finding.
            case "ooxml" when Zip.Entries(data).Any(e => e.Name.EndsWith("vbaProject.bin", StringComparison.OrdinalIgnoreCase)):
                Note(a, 4, Lang.Choose("enthält Makros", "contains macros"), level);
                break;
            case "ole":
                var names = OleNames(data);
                if (names.Overlaps(["Macros", "VBA", "_VBA_PROJECT_CUR"])) Note(a, 4, Lang.Choose("enthält Makros", "contains macros"), level);
                if (names.Contains("EncryptedPackage")) Note(a, 3, Lang.Choose("kennwortgeschützt – Inhalt nicht prüfbar", "password-protected – content cannot be checked"), level);
                break;
            case "pdf":
                // The file itself and its FlateDecode streams, where actions and links usually sit.
                var raw = Encoding.Latin1.GetString(data);
                // Latin1 maps every byte to one char and back, so stream bytes survive the round
                // trip. Each stream inflates to at most 5 * 1024 * 1024 = 5,242,880 bytes.
                // /FlateDecode must appear within 300 chars before "stream".
                var text = raw + string.Concat(Regex.Matches(raw, @"(?s)/FlateDecode.{0,300}?stream\r?\n(.*?)endstream")
                    .Select(x => Encoding.Latin1.GetString(Inflate.Zlib(Encoding.Latin1.GetBytes(x.Groups[1].Value), 5 * 1024 * 1024))));
                // Only the first action found is reported.
                if (Regex.Match(text, @"/(JavaScript|JS|Launch|OpenAction)\b") is { Success: true } action)
                    Note(a, 3, Lang.Choose($"PDF mit automatischer Aktion ({action.Value})", $"PDF with automatic action ({action.Value})"), level);
                // Web URIs are deduplicated within one PDF.
                foreach (var uri in Regex.Matches(text, @"/URI\s*\(([^)]*)\)").Select(x => x.Groups[1].Value).Where(IsWeb).Distinct())
                    await LinkAsync(source, "", uri, level);
                break;
            case "text":
                foreach (var url in LinkExtractor.FromText(new StreamReader(new MemoryStream(data), Encoding.UTF8).ReadToEnd()))   // BOM wählt UTF-16
                    await LinkAsync(source, "", url, level);
                break;
        }
        var ext = Path.GetExtension(a.Name).TrimStart('.').ToLowerInvariant();
        // No finding when the name has no extension or the detected kind lists no extensions.
        if (ext.Length > 0 && kind.Extensions.Length > 0 && !kind.Extensions.Contains(ext))
            Note(a, 3, Lang.Choose($"Endung .{ext} passt nicht zum Inhalt ({kind.Description})", $"Extension .{ext} does not match the content ({kind.Description})"), level);
    }

    /// <summary>Namen aller Einträge einer OLE-Datei; eine beschädigte Datei hat keine.</summary>
    private static HashSet<string> OleNames(byte[] data)
    {
        // Only InvalidDataException is caught; any other exception reaches the caller.
        try { return new CompoundFile(data).Entries.Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase); }
        catch (InvalidDataException) { return []; }
    }

    /// <summary>Ein Befund am Anhang und, mit seinem Namen, an der Ebene.</summary>
    private void Note(AttachmentInfo a, int points, string text, string level)
    {
        a.Notes.Add(text);
        a.Points += points;
        // The level text includes the attachment name, so the same note on two differently named
        // attachments counts twice.
        Add(points, Lang.Choose($"Anhang {a.Name}: {text}", $"Attachment {a.Name}: {text}"), level);
    }

    /// <summary>
    /// Bestätigte Herkunft aus der Liste erlaubter Domains (DKIM d= oder SPF-Domain, je bestanden):
    /// die Befunde der Ebene bleiben sichtbar, zählen aber nicht.
    /// </summary>
    private void Allow(AuthResult? a, string level)
    {
        if (a is null) return;
        // DKIM domains count only when DKIM passed, and the SPF domain only when SPF passed. The
        // local part of smtp.mailfrom is dropped.
        var origins = (a.Dkim == "pass" ? a.DkimDomains.Split(',', StringSplitOptions.RemoveEmptyEntries) : [])
            .Concat(a.Spf == "pass" ? [a.MailFrom.Contains('@') ? Domains.DomainOf(a.MailFrom) : a.MailFrom] : []);
        var allowed = origins.Select(d => d.ToLowerInvariant())
            .FirstOrDefault(d => _o.AllowedDomains.Contains(d) || _o.AllowedDomains.Contains(Domains.OrgDomain(d)));
        if (allowed is null) return;
        for (var i = 0; i < _r.Findings.Count; i++)
            if (_r.Findings[i].Level == level) _r.Findings[i] = _r.Findings[i] with { AllowedDomain = allowed };
        _r.Positives.Add(Lang.Choose($"Bestätigte Herkunft {allowed} steht in der Liste erlaubter Domains", $"Confirmed origin {allowed} is on the list of allowed domains"));
    }
}
