using System.Text;

namespace DALSARIO.M365Checker.Core.Mail;

/// <summary>
/// Ohne den CodePages-Provider kennt .NET nur wenige Codepages, und GetEncoding(…) scheitert an
/// Namen wie <c>windows-874</c> oder <c>euc-kr</c>.
/// </summary>
public static class Charsets
{
    /// <summary>
    /// The static constructor runs before any member is used, so every lookup already sees the
    /// extra code pages.
    /// </summary>
    static Charsets() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static Encoding Get(string? name, Encoding? fallback = null)
    {
        if (!string.IsNullOrWhiteSpace(name))
        {
            // Surrounding quotes are trimmed, e.g. "\"iso-8859-2\"". An unknown name returns the
            // fallback instead of throwing.
            try { return Encoding.GetEncoding(name.Trim().Trim('"')); } catch (ArgumentException) { }
        }
        return fallback ?? Encoding.UTF8;
    }

    /// <summary>
    /// An unknown or unsupported number also returns the fallback, or UTF-8 without one.
    /// </summary>
    public static Encoding Get(int codePage, Encoding? fallback = null)
    {
        try { return Encoding.GetEncoding(codePage); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return fallback ?? Encoding.UTF8; }
    }

    /// <summary>Windows-1252, ersatzweise Latin1.</summary>
    public static Encoding Windows1252 => Get(1252, Encoding.Latin1);
}
