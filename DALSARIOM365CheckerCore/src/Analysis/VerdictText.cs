/*
 * Maps a verdict to its display label, choosing between German and English text through
 * Lang.Choose.
 */
namespace DALSARIO.M365Checker.Core.Analysis;

/// <summary>Anzeigetext je Urteil.</summary>
public static class VerdictText
{
    /// <summary>
    /// The discard arm catches every verdict other than these two, so any such verdict reads as
    /// harmless.
    /// </summary>
    public static string Of(Verdict v) => v switch
    {
        Verdict.Verdaechtig => Lang.Choose("verdächtig", "Suspicious"),
        Verdict.Phishing => Lang.Choose("Phishing", "Phishing"),
        _ => Lang.Choose("unauffällig", "No warning signs"),
    };
}
