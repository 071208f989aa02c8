/*
 * CheckAsync sends one GET for a small JSON version document and turns it into an UpdateInfo. It
 * returns null on a non-success status, a blank version, or a handled network, timeout or JSON
 * error. Page only accepts a relative path from the server and otherwise falls back to the
 * downloads page. Newer compares the numeric version cores and treats a pre-release as older than
 * the same final release.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace DALSARIO.M365Checker.Core;

/// <summary>Ergebnis einer Updateprüfung.</summary>
public sealed record UpdateInfo(string Version, string Page, string Published, bool IsNewer);

/// <summary>
/// Die Updateprüfung — ein anonymer Abruf der Versionsangabe von der Downloadseite;
/// der HttpClient kann übergeben werden.
/// </summary>
public static class UpdateCheck
{
    public const string Slug = "m365checker";
    public const string BaseUrl = "https://updates.example";

    public static async Task<UpdateInfo?> CheckAsync(
        string currentVersion, HttpClient? client = null, CancellationToken ct = default)
    {
        // Only a client created here is disposed in finally; a caller's client stays open for
        // reuse.
        var own = client == null;
        client ??= new() { Timeout = TimeSpan.FromSeconds(10) };
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/downloads/" + Slug + "/version");
            // Build metadata after "+" is removed from the version sent in the User-Agent.
            req.Headers.UserAgent.ParseAdd("DALSARIO-M365Checker/" + Clean(currentVersion));
            using var res = await client.SendAsync(req, ct);
            if (!res.IsSuccessStatusCode) return null;
            var dto = await res.Content.ReadFromJsonAsync<VersionDto>(ct);
            // Covers both an unparsable body that yields a null DTO and a missing or blank version
            // field.
            if (string.IsNullOrWhiteSpace(dto?.Version)) return null;
            return new(dto.Version.Trim(), Page(dto.Page), dto.Published, Newer(currentVersion, dto.Version));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                      or System.Text.Json.JsonException or NotSupportedException)
        {
            // An HttpClient timeout surfaces as TaskCanceledException and also ends up as null.
            return null;
        }
        finally
        {
            if (own) client.Dispose();
        }
    }

    // Nur ein Pfad auf dem eigenen Server wird zur Adresse; "//host", "\\host" oder "evil.com"
    // fallen auf die Downloadseite zurück.
    internal static string Page(string? page) =>
        page is { Length: > 1 } p && p.StartsWith('/') && !p.StartsWith("//")
            ? BaseUrl + p
            : BaseUrl + "/downloads/" + Slug;

    /// <summary>
    /// Example: current "1.2.0-beta" and latest "1.2.0" both have the core 1.2.0. The current
    /// version has a "-" suffix and the latest does not, so the result is true. Versions that
    /// cannot be parsed give false, never an error.
    /// </summary>
    internal static bool Newer(string current, string latest)
    {
        if (string.IsNullOrWhiteSpace(latest)) return false;
        if (!Version.TryParse(Core(latest), out var want)
            || !Version.TryParse(Core(current), out var have))
            return false;
        if (want != have) return want > have;
        return Clean(current).Contains('-') && !Clean(latest).Contains('-');
    }

    /// <summary>
    /// "1.2.3+abc" becomes "1.2.3".
    /// </summary>
    static string Clean(string v) => v.Split('+')[0].Trim();
    /// <summary>
    /// Drops the pre-release suffix and adds ".0" when there is no dot, because Version.TryParse
    /// needs at least two parts. Example: "3-rc1" becomes "3.0".
    /// </summary>
    static string Core(string v) => Clean(v).Split('-')[0] is var c && c.Count(ch => ch == '.') == 0 ? c + ".0" : c;

    /// <summary>
    /// Page and Published may arrive as null despite the non-nullable types; Page handles null, and
    /// Published is passed through unchanged.
    /// </summary>
    sealed record VersionDto(
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("page")] string Page,
        [property: JsonPropertyName("published")] string Published);
}
