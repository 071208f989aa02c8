using System.Text.Json;
using DALSARIO.M365Checker.Core.Analysis;
using DALSARIO.M365Checker.Core.Mail;

namespace DALSARIO.M365Checker.Core;

/// <summary>
/// Der Lernspeicher der Kollegenliste: aus jeder Prüfung mit erkannter Organisation kommen
/// die internen Absender hinzu. <c>%AppData%\DALSARIO\M365Checker\adressbuch.json</c> — der
/// "anreichernde" Teil der Namensliste, der mit der Arbeit wächst.
/// </summary>
public static class AddressBook
{
    /// <summary>
    /// Upper limit on stored entries; Learn keeps only the newest this many.
    /// </summary>
    const int Max = 5000;

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    static string FilePath => Path.Combine(CheckerSettings.Folder, "adressbuch.json");

    public static List<KnownPerson> Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<KnownPerson>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // A missing, locked or malformed file reads as an empty book, and the next Learn then
            // writes a new file holding only the new entries.
            return new();
        }
    }

    /// <summary>
    /// Reads and parses the whole file on every access.
    /// </summary>
    public static int Count => Load().Count;

    /// <summary>Nimmt neue Personen auf; bei Doppelten gewinnt der vorhandene Eintrag.</summary>
    public static void Learn(IEnumerable<KnownPerson> people)
    {
        var book = Load();
        // Addresses compare case-insensitively, so "A@x" and "a@x" are one entry.
        var known = book.Select(p => p.Address).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added = false;
        // known.Add returns false for an address already seen, which also drops duplicates within
        // people itself.
        foreach (var p in people.Where(p => known.Add(p.Address)))
        {
            book.Add(p);
            added = true;
        }
        // Nothing new means no write, so an unchanged book never touches the disk.
        if (!added) return;
        // New entries are appended at the end, so with 5003 entries the first three are dropped.
        if (book.Count > Max) book = book[^Max..]; // die ältesten fallen heraus.
        try
        {
            Directory.CreateDirectory(CheckerSettings.Folder);
            // UTF-8 ohne BOM.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(book, Json), new System.Text.UTF8Encoding(false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Gepflegte Kollegenliste: je Zeile ein Name, optional mit Adresse —
    /// <c>Maria Muster &lt;m.muster@firma.example&gt;</c> für echte Internas, <c>Reinigungsdienst</c>
    /// für Dienstleister, die in kaufmännischen Mails als Unternehmen auftreten. Ohne Adresse
    /// bekommt der Name <c>intern@eingestellt</c> — Absendername und Domain müssen dann beide
    /// stimmen. Leere Zeilen und nicht lesbare Adressen entstehen nicht.
    /// </summary>
    public static IEnumerable<KnownPerson> ParseManual(IEnumerable<string>? lines)
    {
        foreach (var line in lines ?? [])
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var parsed = AddressParser.ParseList(line).FirstOrDefault();
            // Only a line with both a name and an address becomes a full entry; the address is
            // lowercased.
            if (parsed != null && parsed.Address is { Length: > 0 } && parsed.Name.Length > 0)
            {
                yield return new KnownPerson(parsed.Name, parsed.Address.ToLowerInvariant());
                continue;
            }
            // A line that contains '@' but gave no name and address is dropped rather than stored
            // as a bare name.
            if (!line.Contains('@')) yield return new KnownPerson(line.Trim(), "intern@eingestellt");
        }
    }
}
