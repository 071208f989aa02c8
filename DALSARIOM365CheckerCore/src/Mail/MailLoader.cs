namespace DALSARIO.M365Checker.Core.Mail;

/// <summary>Erkennt Format anhand der Signatur: OLE-CFB = .msg, sonst MIME/.eml.</summary>
public static class MailLoader
{
    /// <summary>
    /// Anything else, including empty input, goes to the MIME reader.
    /// </summary>
    public static ParsedMail Load(byte[] data) =>
        CompoundFile.IsCompoundFile(data) ? MsgReader.Read(data) : MimeReader.Read(data);
}
