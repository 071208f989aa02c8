namespace DALSARIO.M365Checker.Core.Analysis;

/// <summary>Gesamturteil einer Mail, aufsteigend nach Schwere.</summary>
public enum Verdict { Unauffaellig, Verdaechtig, Phishing }

/// <summary>Was die Analyse wissen und nachschlagen darf.</summary>
public sealed class AnalysisOptions
{
    public List<string> OwnDomains { get; set; } = [];
    public List<string> AllowedDomains { get; set; } = [];
    public bool ResolveShortLinks { get; set; }
    public IShortLinkResolver? Resolver { get; set; }
    public IDomainAgeLookup? DomainAge { get; set; }
    /// <summary>Ordner für die Anhänge als .bin; null = nichts speichern.</summary>
    public string? AttachmentFolder { get; set; }
    public List<KnownPerson> KnownPeople { get; set; } = [];
}

/// <summary>Ergebnis einer Mailprüfung: Urteil, Befunde und je Mailebene die Kopfdaten.</summary>
public sealed class MailReport
{
    public string SourceName { get; set; } = "";
    public string Subject { get; set; } = "";
    public List<string> OwnDomains { get; set; } = [];
    public bool OwnDomainsGuessed { get; set; }
    public List<string> AllowedDomains { get; set; } = [];
    public Verdict Verdict { get; set; }
    public int Score { get; set; }
    public string Summary { get; set; } = "";
    public List<string> Reasons { get; } = [];
    public List<string> Positives { get; } = [];
    public string Recommendation { get; set; } = "";
    public List<MailSection> Sections { get; } = [];
    public List<Finding> Findings { get; } = [];
    public List<LinkInfo> Links { get; } = [];
    public List<AttachmentInfo> Attachments { get; } = [];
    public string? AttachmentFolder { get; set; }
    public bool ShortLinksResolved { get; set; }
    public bool DomainAgeChecked { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>Benannte Personen der eigenen Domains aus From, To und Cc der äußeren Mail.</summary>
    public List<KnownPerson> InternalPeople { get; } = [];
}

/// <summary>Die Kopfdaten einer Mailebene: "Mail" oder ein eingebettetes Mail.</summary>
public sealed class MailSection
{
    public string Level { get; init; } = "";
    public List<Field> Fields { get; } = [];
    public List<ReceivedHop> Hops { get; } = [];
    public AuthResult? Auth { get; set; }
    public List<OriginalMail> Originals { get; } = [];
}

/// <summary>Eine im Text zitierte, weitergeleitete Original-Mail.</summary>
public sealed record OriginalMail(string From, string? Date, string? To, string? Cc, string? Subject);

public sealed class LinkInfo
{
    public string Source { get; init; } = "";
    public string Text { get; init; } = "";
    public string Target { get; init; } = "";
    public string? RealTarget { get; set; }
    public string? Resolution { get; set; }
    public List<string> Notes { get; } = [];
    public int Points { get; set; }
}

public sealed class AttachmentInfo
{
    public int No { get; init; }
    public string Name { get; init; } = "";
    public long Size { get; init; }
    public string Kind { get; set; } = "";
    public string? MimeType { get; init; }
    public string Sha256 { get; set; } = "";
    public List<string> Notes { get; } = [];
    public string? SavedPath { get; set; }
    public string Level { get; init; } = "";
    public int Points { get; set; }
}
