/*
 * Holds the user's settings as a mutable object that is stored as indented JSON in a file in the
 * per-user application-data folder, the same folder the address book writes to. Load falls back to
 * a fresh default instance when the file is absent, cannot be read, is malformed, or deserializes
 * to null. Save creates the folder and overwrites the whole file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DALSARIO.M365Checker.Core.Analysis;

namespace DALSARIO.M365Checker.Core;

/// <summary>
/// Einstellungen des M365-Checkers — Ausgabeordner, eigene Domains, eigene App-Registrierung,
/// Sprache und Design. Liegt in <c>%AppData%\DALSARIO\M365Checker\</c> neben dem Adressbuch.
/// </summary>
public sealed class CheckerSettings
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string? OutputFolder { get; set; }
    public List<string> OwnDomains { get; set; } = [];
    public string? ClientId { get; set; }
    public string? Tenant { get; set; }
    public string? Language { get; set; }
    public string? Theme { get; set; }
    /// <summary>
    /// Defaults here also apply when a saved file lacks the key, because the deserializer only sets
    /// properties that are present in the JSON.
    /// </summary>
    public bool ResolveShortLinks { get; set; } = true;
    public List<string> AllowedDomains { get; set; } = [];
    public List<string> InternalPeople { get; set; } = [];

    /// <summary>Erkannte Kolleginnen und Kollegen ins Adressbuch übernehmen.</summary>
    public bool LearnPeople { get; set; } = true;
    /// <summary>Nachsehen, ob eine neue Version erschienen ist.</summary>
    public bool CheckForUpdates { get; set; } = true;

    public int TenantDays { get; set; } = 14;
    public List<string> HomeCountries { get; set; } = [];

    /// <summary>
    /// Static, so it is not serialized; AddressBook builds its own file path from this same folder.
    /// </summary>
    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DALSARIO", "M365Checker");

    static string FilePath => Path.Combine(Folder, "einstellungen.json");

    /// <summary>Ausgabeordner; Standard ist <c>Dokumente\DALSARIO M365Checker</c>.</summary>
    [JsonIgnore]
    public string EffectiveOutputFolder =>
        !string.IsNullOrWhiteSpace(OutputFolder) ? OutputFolder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DALSARIO M365Checker");

    public static CheckerSettings Load()
    {
        try
        {
            // A file containing only the JSON literal null deserializes to null and is replaced by
            // defaults.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<CheckerSettings>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    /// <summary>
    /// Unlike Load, nothing is caught here, so IO or permission errors reach the caller.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Folder);
        // UTF-8 ohne BOM.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json), new System.Text.UTF8Encoding(false));
    }
}
