using System.Globalization;

namespace DALSARIO.M365Checker.Core;

/// <summary>
/// Die wählbare Sprache der Oberfläche.
/// </summary>
public enum Language { De, En }

/// <summary>
/// Statische Sprachhilfe — bewusst ohne Übersetzungsdienst: das Projekt übersetzt sich am
/// Quell-Schlüssel selbst (<c>Lang.Choose("§ 1 Mail öffnen", "§ 1 Open the Mail")</c>).
/// </summary>
public static class Lang
{
    /// <summary>Aktuelle Sprache.</summary>
    public static Language Current { get; set; } = Language.De;

    public static bool En => Current == Language.En;

    /// <summary>Liefert den deutschen oder englischen Wortlaut je nach gewählter Sprache.</summary>
    public static string Choose(string de, string en) => Current == Language.En ? en : de;

    /// <summary>ISO-Sprachkennung (de/en) für Berichte und HTML-Attribute.</summary>
    public static string Code => Current == Language.En ? "en" : "de";

    /// <summary>Datums-/Zeitformat je Sprache.</summary>
    public static string DateTimeFormat => Current == Language.En ? "yyyy-MM-dd HH:mm" : "dd.MM.yyyy HH:mm";

    /// <summary>Kultur für Format-Strings (Datum, Zahlen).</summary>
    public static CultureInfo Culture =>
        CultureInfo.GetCultureInfo(Current == Language.En ? "en-GB" : "de-AT");

    /// <summary>Parst eine gespeicherte Sprachwahl; leer = Sprache der Systemoberfläche.
    /// Alles, was nicht mit "de" beginnt, gilt als Englisch.</summary>
    public static Language Parse(string? code)
    {
        // A blank value falls back to the UI language.
        if (string.IsNullOrWhiteSpace(code))
            code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // "de-CH" gives German; "fr" or "es" gives English.
        return !code.Trim().StartsWith("de", StringComparison.OrdinalIgnoreCase) ? Language.En : Language.De;
    }
}
