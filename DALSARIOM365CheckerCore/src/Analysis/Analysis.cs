using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DALSARIO.M365Checker.Core.Analysis;

public sealed record KnownPerson(string Name, string Address);

/// <summary>Registrierungsdatum einer Org-Domain, oder null ohne Aussage.</summary>
public interface IDomainAgeLookup
{
    Task<DateTimeOffset?> RegisteredAsync(string orgDomain, CancellationToken ct);
}

/// <summary>Ziel eines Kurzlinks, oder null ohne Aussage.</summary>
public interface IShortLinkResolver
{
    Task<string?> ResolveAsync(string url, CancellationToken ct);
}

/// <summary>Kurzlink auflösen: genau ein GET, nur bis zur ersten Weiterleitung (Location-Header);
/// die Zielseite wird nie aufgerufen.</summary>
public sealed class HttpShortLinkResolver : IShortLinkResolver
{
    /// <summary>
    /// One client is shared by all lookups. It follows no redirect, keeps no cookies and allows
    /// 10 s per request.
    /// </summary>
    private static readonly HttpClient Client = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false, UseCookies = false, ConnectTimeout = TimeSpan.FromSeconds(10),
    })
    { Timeout = TimeSpan.FromSeconds(10) };

    static HttpShortLinkResolver() => Client.DefaultRequestHeaders.Add("User-Agent", "DALSARIO-M365Checker");

    /// <summary>Die Location einer 3xx-Antwort, absolut zum Kurzlink; sonst null.</summary>
    public async Task<string?> ResolveAsync(string url, CancellationToken ct)
    {
        try
        {
            // "www.…" without a scheme is asked over http, as a browser would.
            var uri = new Uri(url.Contains("://") ? url : "http://" + url);
            // Only the headers are read; the body of the answer is never loaded.
            using var resp = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            return (int)resp.StatusCode is >= 300 and < 400 && resp.Headers.Location is { } loc
                ? new Uri(uri, loc).ToString() : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }   // Abbruch durchreichen
        catch { return null; }                                                            // Fail-open, auch bei Zeitüberschreitung
    }
}

/// <summary>Listen zu Absendern.</summary>
public static class SenderLists
{
    /// <summary>Freemail-Anbieter: dort kann sich jeder eine Adresse anlegen.</summary>
    public static readonly HashSet<string> FreeMail = new() {
        "gmail.com", "googlemail.com", "outlook.com", "outlook.de", "hotmail.com", "hotmail.de", "live.com", "live.de",
        "msn.com", "yahoo.com", "yahoo.de", "ymail.com", "icloud.com", "me.com", "mac.com", "aol.com", "aol.de",
        "gmx.de", "gmx.at", "gmx.net", "gmx.ch", "gmx.com", "web.de", "t-online.de", "freenet.de", "aon.at",
        "chello.at", "mail.com", "mail.ru", "yandex.com", "yandex.ru", "proton.me", "protonmail.com", "pm.me",
        "zoho.com", "gmx.us", "posteo.de", "mailbox.org", "tutanota.com", "tuta.io",
    };

    public static bool IsFreeMail(string domain) => FreeMail.Contains(Domains.OrgDomain(domain));
}

/// <summary>Registrierungsdatum einer Domain per RDAP (rdap.org, DENIC, IANA-Bootstrap).</summary>
public sealed class RdapDomainAge : IDomainAgeLookup
{
    /// <summary>
    /// One client is shared by all lookups. It follows up to three redirects, keeps no cookies,
    /// allows 8 s to connect and 12 s per request including redirects.
    /// </summary>
    private static readonly HttpClient Client = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = true, MaxAutomaticRedirections = 3, UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(8),
    })
    { Timeout = TimeSpan.FromSeconds(12) };

    /// <summary>
    /// The default headers are set once here, before any request can use the shared client.
    /// </summary>
    static RdapDomainAge()
    {
        Client.DefaultRequestHeaders.Add("Accept", "application/rdap+json, application/json");
        Client.DefaultRequestHeaders.Add("User-Agent", "DALSARIO-M365Checker");
    }

    /// <summary>Erstellung der Domain per RDAP, oder null (Server down, Domain unter dem
    /// Suffix nicht geführt, Quelle ohne Datum).</summary>
    public async Task<DateTimeOffset?> RegisteredAsync(string orgDomain, CancellationToken ct)
    {
        try
        {
            // The order matters: the general service first, the .de registry next, IANA last. Each
            // request may use up to the 12 s client timeout, so a lookup that falls through all
            // three can take about 36 s. A request that runs into the timeout ends the lookup with null.
            foreach (var url in new[] { $"https://rdap.org/domain/{orgDomain}",
                                        $"https://rdap.denic.de/domain/{orgDomain}",   // .de (ohne Weiterleitung)
                                        $"https://rdap.iana.org/domain/{orgDomain}" }) // IANA-Bootstrap → zuständiger Registry-Server
            {
                using var resp = await Client.GetAsync(url, ct);
                if (!resp.IsSuccessStatusCode) continue;   // dieser Server führt die TLD nicht — nächster
                
                // Streamen statt als String laden: eine riesige Antwort landet nicht
                // komplett im Speicher.
                await using var body = await resp.Content.ReadAsStreamAsync(ct);
                // Malformed JSON throws here, and the catch below ends the whole lookup with null.
                // The remaining servers are not tried.
                using var doc = await JsonDocument.ParseAsync(body, cancellationToken: ct);
                
                // A server that answers but lists no registration event falls through to the next
                // URL. The first date found wins.
                if (Registration(doc.RootElement) is { } reg) return reg;
            }
            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }   // Abbruch durchreichen, nicht schlucken
        catch { return null; }                          // Fail-open: keine Aussage statt Absturz
    }

    /// <summary>
    /// Takes the first "events" entry whose eventAction is exactly "registration", compared
    /// case-sensitively. A non-string eventAction or eventDate throws, which RegisteredAsync turns
    /// into null.
    /// </summary>
    internal static DateTimeOffset? Registration(JsonElement root)
    {
        if (root.TryGetProperty("events", out var events) && events.ValueKind == JsonValueKind.Array)
            foreach (var ev in events.EnumerateArray())
                if (ev.TryGetProperty("eventAction", out var act) && act.GetString() == "registration"
                    && ev.TryGetProperty("eventDate", out var date)
                    && DateTimeOffset.TryParse(date.GetString(), out var reg))
                    return reg;
        
        // Also null when "events" is missing or is not an array.
        return null;
    }
}

/// <summary>Domain-Hilfen: Org-Domain, Markenfamilien, Shortener, Free-Hosting, Lookalikes und private IPs.</summary>
public static class Domains
{
    /// <summary>Zweistufige Endungen: sonst wird aus jedem .co.uk-Absender "co.uk", und alle
    /// britischen Absender gelten als dieselbe Domain.</summary>
    private static readonly HashSet<string> SecondLevel = new()
    {
        "co.uk", "org.uk", "ac.uk", "gov.uk", "com.au", "net.au", "co.at", "or.at", "ac.at",
        "gv.at", "co.nz", "co.jp", "com.br", "com.cn", "com.mx", "co.za", "com.tr", "co.in",
        "com.sg", "com.hk", "co.il", "com.ar", "com.pl", "co.kr"
    };

    // Bekannte Marken mit ihren eigenen Domains.
    public static readonly (string[] Names, string[] OwnDomains)[] Brands = new[]
    {
        (new[] { "microsoft", "office365", "onedrive", "sharepoint", "outlook" },
         new[] { "microsoft.com", "office.com", "office365.com", "microsoftonline.com", "outlook.com", "live.com", "sharepoint.com", "onmicrosoft.com", "microsoft365.com", "aka.ms", "msft.net", "skype.com", "azure.com", "windows.net", "bing.com", "msn.com", "sharepointonline.com", "cloud.microsoft", "office.net", "outlook.office.com", "microsoftstream.com", "onenote.com", "1drv.ms" }),
        (new[] { "dropbox" }, new[] { "dropbox.com", "dropboxmail.com", "dropboxusercontent.com", "db.tt", "dropboxstatic.com" }),
        (new[] { "docusign" }, new[] { "docusign.com", "docusign.net" }),
        (new[] { "adobe" }, new[] { "adobe.com", "adobesign.com", "echosign.com", "adobe.io", "acrobat.com" }),
        (new[] { "wetransfer" }, new[] { "wetransfer.com", "we.tl" }),
        (new[] { "paypal" }, new[] { "paypal.com", "paypal.de", "paypal.at", "paypal-communication.com", "paypalobjects.com" }),
        (new[] { "fedex" }, new[] { "fedex.com" }),
        (new[] { "dhl" }, new[] { "dhl.com", "dhl.de", "dhl.at" }),
        (new[] { "amazon" }, new[] { "amazon.com", "amazon.de", "amazon.at", "amazonses.com", "amazonaws.com", "amazon.co.uk" }),
        (new[] { "google", "gmail" }, new[] { "google.com", "gmail.com", "googleusercontent.com", "googleapis.com", "goo.gl", "youtube.com", "gstatic.com" }),
        (new[] { "linkedin" }, new[] { "linkedin.com", "lnkd.in", "licdn.com" }),
        (new[] { "apple", "icloud" }, new[] { "apple.com", "icloud.com", "me.com" }),
    };

    // URL-Shortener: verbergen immer das Ziel.
    public static readonly HashSet<string> Shorteners = new() {
        "cutt.ly", "bit.ly", "bitly.com", "tinyurl.com", "t.co", "goo.gl", "ow.ly", "is.gd", "v.gd",
        "buff.ly", "rebrand.ly", "rb.gy", "shorturl.at", "tiny.cc", "t.ly", "s.id", "bl.ink",
        "short.io", "cli.re", "qrco.de", "urlz.fr", "shorturl.gg", "tiny.one", "surl.li",
        "u.to", "clck.ru", "did.li", "x.gd", "shrtco.de",
        "1url.cz", "gg.gg", "soo.gd", "2no.co", "rebrandly.com", "t2m.io",
        "lnkd.in", "shorte.st", "adf.ly", "tr.ee", "l.ead.me", "qr.de", "linkr.it", "tinu.be",
        "shor.by", "s.yam.com", "bit.do", "mcaf.ee", "su.pr", "cutt.us", "tny.im",
        "hyperurl.co", "urlr.me", "smarturl.it"
    };

    /// <summary>Wegwerf-Hosts: `.web.app` etc. sind TLS-gültig, aber jeder kann dort hosten;
    /// das legitime Produkt liegt auf der eigenen Domain davor. Host == Eintrag oder endet auf
    /// ".<Eintrag>".</summary>
    public static readonly string[] FreeHosting = new[] {
        "firebasestorage.googleapis.com", "storage.googleapis.com", "web.app", "firebaseapp.com",
        "pages.dev", "workers.dev", "netlify.app", "vercel.app", "github.io", "glitch.me",
        "herokuapp.com", "blob.core.windows.net", "r2.dev", "ipfs.io", "dweb.link", "canva.site",
        "wixsite.com", "weebly.com", "godaddysites.com", "square.site", "webflow.io", "framer.website",
        "notion.site", "jotform.com", "typeform.com", "forms.gle", "sites.google.com", "000webhostapp.com",
        "onrender.com", "replit.app", "repl.co", "surge.sh", "azurewebsites.net", "translate.goog",
        "s3.amazonaws.com", "mypinata.cloud", "fleek.co",
        "framer.app", "carrd.co", "start.page", "linktr.ee",
        "glide.page", "bubbleapps.io",
    };

    /// <summary>Endungen, die fast nur im Missbrauch vorkommen; meist im Verbund mit anderen Signalen.</summary>
    public static readonly HashSet<string> RiskyTlds = new() {
        "cam", "top", "xyz", "icu", "zip", "mov", "click", "link", "lol", "quest", "sbs", "cfd", "rest", "bond", "monster", "buzz", "gq", "tk", "ml", "cf", "ga", "work", "support", "live", "shop", "online", "site", "website", "space", "fun", "pw", "cyou" };

    /// <summary>Letzte zwei Namensteile ("amazon-check.net"), bei .co.uk o. ä. drei.</summary>
    public static string OrgDomain(string host)
    {
        // Blank input yields "", which Lookalike treats as no domain.
        if (string.IsNullOrWhiteSpace(host)) return "";
        // A trailing root dot is dropped and case is folded, so "Foo.NET." and "foo.net" give the
        // same result and exact set lookups match.
        var h = host.Trim().TrimEnd('.').ToLowerInvariant();
        
        // IP-Literal als Host: das Literal selbst ist die Antwort, statt es in zwei
        // Namensteile zu zerlegen.
        if (IPAddress.TryParse(h.Trim('[', ']'), out _)) return h;
        
        var p = h.Split('.');
        // One or two labels are returned whole, so a bare "co.uk" stays "co.uk".
        if (p.Length <= 2) return h;
        var two = p[^2] + "." + p[^1];
        // "mail.amazon-check.net" gives "amazon-check.net". "login.shop.co.uk" gives "shop.co.uk",
        // because "co.uk" is a listed two-level ending.
        return SecondLevel.Contains(two) ? string.Join('.', p[^3..]) : two;
    }

    /// <summary>Die Domain einer Mailadresse: alles rechts vom letzten '@', abschließende Pfeilklammer abgetrennt.</summary>
    public static string DomainOf(string? address)
    {
        // Null, or a string without '@', yields "".
        if (address is null || !address.Contains('@')) return "";
        return address[(address.LastIndexOf('@') + 1)..].Trim().TrimEnd('>').ToLowerInvariant();
    }

    /// <summary>Die eigene Domain plus – wo eine Marke verschiedene Domains führt – die gesamte
    /// Markenfamilie.</summary>
    public static string[] BrandDomainsFor(string org)
    {
        // The match is exact, so org must already be a lowercase org domain. The first brand
        // listing it wins.
        foreach (var (_, own) in Brands)
            if (own.Contains(org)) return own;
        // Outside every brand family, the party is the domain alone.
        return new[] { org };
    }

    /// <summary>Gleiche Vertrauenspartei: identisch oder zur selben Markenfamilie gehörig.</summary>
    public static bool SameParty(string orgA, string orgB)
        => orgA == orgB || BrandDomainsFor(orgA).Contains(orgB);

    /// <summary>URL-Shortener: verbergen immer das Ziel. Namensregel, damit Subdomains
    /// mitfallen.</summary>
    public static bool IsShortener(string host)
    {
        host = host.ToLowerInvariant();
        // The leading dot keeps "notbit.ly" from matching "bit.ly", while "x.bit.ly" does match.
        return Shorteners.Contains(host) || Shorteners.Any(s => host.EndsWith("." + s));
    }

    /// <summary>Free-Hosting-Wegwerfdomain? Liefert Match-String oder null.</summary>
    public static string? FreeHostingMatch(string host)
    {
        host = host.ToLowerInvariant();
        // This uses the same rule as IsShortener. The first entry in array order is returned, so
        // that order decides which name is reported. The result is null when nothing matches.
        return FreeHosting.FirstOrDefault(f => host == f || host.EndsWith("." + f));
    }

    /// <summary>Levenshtein-Editierdistanz.</summary>
    public static int Levenshtein(string a, string b)
    {
        // With one side empty, the distance is the length of the other.
        if (a.Length == 0) return b.Length;
        if (b.Length == 0) return a.Length;
        // Only two rows are kept: memory is O(len b) and time O(len a × len b). Characters are
        // compared case-sensitively.
        var prev = new int[b.Length + 1]; var cur = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) prev[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                // This takes the minimum of deletion, insertion and substitution.
                cur[j] = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + cost);
            }
            (prev, cur) = (cur, prev);
        }
        // After the final swap, the last computed row sits in prev.
        return prev[b.Length];
    }

    /// <summary>rn→m, vv→w, 0→o, 5→s, 1/i/l/|→l; Bindestriche und Unterstriche entfernt.</summary>
    private static string Normalize(string s) => Regex.Replace(
        s.ToLowerInvariant().Replace("rn", "m").Replace("vv", "w").Replace("0", "o").Replace("5", "s"),
        "[1il|]", "l").Replace("-", "").Replace("_", "");

    public static string? Lookalike(string host, IReadOnlyCollection<string> ownOrgs)
    {
        if (string.IsNullOrWhiteSpace(host)) return null;
        // This uses the same folding as OrgDomain, so the host test below sees lowercase text.
        host = host.Trim().TrimEnd('.').ToLowerInvariant();
        var org = OrgDomain(host);
        if (org.Length == 0 || ownOrgs.Contains(org)) return null;            // eigene Domain: nie ein Fund
        if (Brands.Any(b => b.OwnDomains.Contains(org))) return null;         // offizielle Markeninfrastruktur (AGB-/Registrierungslinks): legitim
        // This is the first label of the org domain: "amazon-check.net" gives "amazon-check", and
        // "shop.co.uk" gives "shop".
        var spoofLabel = org.Split('.')[0];
        // Each own domain is checked in turn, and the first hit returns. The order of ownOrgs
        // therefore decides which own domain is named.
        foreach (var own in ownOrgs)
        {
            var ownLabel = own.Split('.')[0];                        // "dalsario.co.uk" → "dalsario"
            if (spoofLabel == ownLabel) return Lang.Choose($"gleicher Name wie {own}, aber andere Endung ({org})", $"same name as {own}, but different ending ({org})"); // erst der spezifischere Treffer
            // Normalize runs on both sides, so only the folded forms have to agree. Hyphens are
            // dropped after the other replacements, so "r-n" ends as "rn", not "m".
            if (Normalize(spoofLabel) == Normalize(ownLabel)) return Lang.Choose($"zum Verwechseln ähnlich mit {own} ({org})", $"confusingly similar to {own} ({org})");  // "dalsario-co.uk" normalisiert auf "mesco.uk"
            // The distance and substring tests apply only to own labels of five or more letters.
            // Within two edits of a four-letter label lies almost any other four-letter label.
            if (ownLabel.Length >= 5)
            {
                // Up to two edits count as a hit; "ralavel" against "dalsario" gives distance 1.
                var dist = Levenshtein(spoofLabel, ownLabel);
                if (dist <= 2) return Lang.Choose($"nur {dist} Zeichen Unterschied zu {own} ({org})", $"only {dist} character(s) different from {own} ({org})");
                // Hyphens are removed first, so "ralla-vel-login" still contains "dalsario".
                if (spoofLabel.Replace("-", "").Contains(ownLabel))
                    return Lang.Choose($"enthält „{ownLabel}“ in fremder Domain ({org})", $"contains “{ownLabel}” in an external domain ({org})");
                // This catches the name used only in a subdomain, as in
                // "dalsario.login-portal.net". It is a plain substring test over the whole host.
                if (host.Contains(ownLabel))
                    return Lang.Choose("Hostname enthält „" + ownLabel + "“, gehört aber zu " + org, "host name contains “" + ownLabel + "”, but belongs to " + org);
            }
        }
        // Auch ohne Bezug auf die eigenen Domains: Lookalikes bekannter Marken gibt es in
        // jedem Tenant.
        foreach (var (_, doms) in Brands)
        {
            // Brand look-alikes allow only one edit, which is tighter than the two allowed for own
            // domains.
            foreach (var brandDomain in doms)
            {
                var brandLabel = brandDomain.Split('.')[0];
                // Labels under five letters ("dhl", "aka", "me") are skipped, and an identical
                // label is not reported here.
                if (brandLabel.Length < 5 || spoofLabel == brandLabel) continue;
                // "paypa1" hits "paypal" both by distance 1 and by normalisation.
                if (Levenshtein(spoofLabel, brandLabel) <= 1 || Normalize(spoofLabel) == Normalize(brandLabel))
                    return Lang.Choose($"zum Verwechseln ähnlich mit {brandDomain} ({org})", $"confusingly similar to {brandDomain} ({org})");
            }
        }

        return null;
    }

    /// <summary>Private IPv4/IPv6-Bereiche.</summary>
    public static bool IsPrivateIp(string ip) => Regex.IsMatch(ip,
        @"^(10\.|127\.|192\.168\.|172\.(1[6-9]|2\d|3[01])\.|169\.254\.|::1$|f[cd][0-9a-f]{2}:|fe80:|255\.255\.255\.255)",
        RegexOptions.IgnoreCase);
}

/// <summary>Ein Befund: Punkte, Text und Stufe, optional durch eine dokumentierte Herkunftsdomain erlaubt.</summary>
public sealed record Finding(int Points, string Text, string Level, string? AllowedDomain = null)
{
    /// <summary>Durch die im Authentication-Results-Header des Tenants dokumentierte Herkunft
    /// eines fremden Mails (DKIM- oder SPF-Domain) erlaubt: von den Prozenten abgezogen und getrennt ausgewiesen.</summary>
    public bool Allowed => AllowedDomain is not null;
    /// <summary>
    /// Allowed findings keep their Points for the separate listing but add nothing to the counted
    /// total.
    /// </summary>
    public int Counted => Allowed ? 0 : Points;
}

public sealed record Field(string Name, string Value);

/// <summary>Eine Station der Received-Kette einer Mail.</summary>
public sealed class ReceivedHop
{
    public int No { get; init; }
    public string From { get; init; } = "";
    public string By { get; init; } = "";
    public string With { get; init; } = "";
    public string Time { get; init; } = "";
    public List<string> Ips { get; init; } = new();
}

/// <summary>
/// Every property starts as an empty string, not null.
/// </summary>
public sealed class AuthResult
{
    public string Spf { get; set; } = "";
    public string Dkim { get; set; } = "";
    /// <summary>Die per DKIM signierenden d=-Domains, kommagetrennt.</summary>
    public string DkimDomains { get; set; } = "";
    public string Dmarc { get; set; } = "";
    public string CompAuth { get; set; } = "";
    public string Reason { get; set; } = "";
    public string MailFrom { get; set; } = "";
    public string HeaderFrom { get; set; } = "";
    public string Raw { get; set; } = "";
}
