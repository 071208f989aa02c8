/*
 * Holds the result of parsing a message: address records, the parsed mail with its header list and
 * text and HTML bodies, and attachments that may carry an embedded parsed mail.
 * CompleteFromHeaders fills the typed properties from Headers, so Headers must be populated before
 * it runs. Header returns the first field with a name and HeaderValues returns every match in
 * order, both comparing names case-insensitively.
 */
namespace DALSARIO.M365Checker.Core.Mail;

public sealed record EmailAddress(string Name, string Address)
{
    public string Domain => Address.Contains('@') ? Address[(Address.LastIndexOf('@') + 1)..] : "";

    /// <summary>
    /// A blank name prints only the address; otherwise the mailbox form "Name &lt;address&gt;" is
    /// used.
    /// </summary>
    public override string ToString() => string.IsNullOrWhiteSpace(Name) ? Address : $"{Name} <{Address}>";
}

/// <summary>
/// Ergebnis der Zerlegung einer Nachricht – Header und Body, ohne jede Analyse.
/// </summary>
public sealed class ParsedMail
{
    public string? RawHeaders { get; set; }

    public string Format { get; set; } = "";

    public string? Subject { get; set; }
    public EmailAddress? From { get; set; }
    public string? ReturnPath { get; set; }
    public string? Date { get; set; }
    public string? MessageId { get; set; }
    public List<HeaderField> Headers { get; set; } = new();

    public List<EmailAddress> ReplyTo { get; set; } = new();
    public List<EmailAddress> To { get; set; } = new();
    public List<EmailAddress> Cc { get; set; } = new();
    public List<EmailAddress> Bcc { get; set; } = new();

    public string? Text { get; set; }
    public string? Html { get; set; }

    public List<MailAttachment> Attachments { get; } = new();

    public string? Header(string name)
        => Headers.FirstOrDefault(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;

    public IEnumerable<string> HeaderValues(string name)
        => Headers.Where(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value);

    /// <summary>Reinen Text des Bodys. HTML wird zu Text gewandelt, wenn kein text/plain da ist.</summary>
    public string BodyText => string.IsNullOrWhiteSpace(Text) ? HtmlText.ToText(Html) : Text!;

    /// <summary>Füllt Betreff, Absender, Empfänger, Return-Path, Datum und Message-ID aus den Headern.</summary>
    internal void CompleteFromHeaders()
    {
        // Subject is filled only if unset and Bcc only while empty; From keeps its earlier value
        // when the header yields no address, while Reply-To, To and Cc are replaced whenever their
        // header exists.
        if (Subject == null && Header("Subject") is { } subject) Subject = EncodedWords.Decode(subject);
        if (Header("From") is { } from && AddressParser.ParseList(from).FirstOrDefault() is { } sender) From = sender;
        if (Header("Reply-To") is { } replyTo) ReplyTo = AddressParser.ParseList(replyTo);
        if (Header("To") is { } to) To = AddressParser.ParseList(to);
        if (Header("Cc") is { } cc) Cc = AddressParser.ParseList(cc);
        if (Header("Bcc") is { } bcc && Bcc.Count == 0) Bcc = AddressParser.ParseList(bcc);
        if (Header("Return-Path") is { } returnPath)
            ReturnPath = returnPath.Trim().Trim('<', '>').Trim().ToLowerInvariant();
        // Date and Message-ID are copied raw, without decoding, and keep any earlier value when
        // the header is missing.
        Date = Header("Date") ?? Date;
        MessageId = Header("Message-ID") ?? MessageId;
    }
}

public sealed class MailAttachment
{
    /// <summary>Der im MIME-Part deklarierte Content-Type.</summary>
    public string? MimeType { get; set; }

    /// <summary>Dekodierter Inhalt.</summary>
    public byte[]? Data { get; set; }

    public ParsedMail? Embedded { get; set; }

    public string? ContentId { get; set; }
    public bool Hidden { get; set; }
    public string Name { get; set; } = "";
}
