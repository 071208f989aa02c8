/*
 * Provides read-only GET access to Microsoft Graph through IGraph, with retries on throttling and
 * server errors and paging over @odata.nextLink. GetAsync asks the supplied delegate for a bearer
 * token on every attempt and sends it with ConsistencyLevel eventual. Any failure left after the
 * retries becomes a GraphException with the status and Graph error code. GetAllAsync calls
 * GetAsync page by page and collects the entries of each value array.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace DALSARIO.M365Checker.Core.Tenant;

public sealed class GraphException(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    /// <summary>
    /// Both 401 and 403 count as a missing permission.
    /// </summary>
    public bool IsForbidden => Status is 401 or 403;
    /// <summary>
    /// Matches case-insensitively on the error code or the message text, so either source alone is
    /// enough.
    /// </summary>
    public bool NeedsPremium => Code.Contains("NonPremium", StringComparison.OrdinalIgnoreCase) || Message.Contains("premium", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Lesender Zugriff auf Microsoft Graph: eine Antwort, oder alle Einträge von "value" über alle Seiten.</summary>
public interface IGraph
{
    Task<JsonElement> GetAsync(string url, CancellationToken ct);
    Task<List<JsonElement>> GetAllAsync(string url, int max, CancellationToken ct);
}

/// <summary>Graph-Abfragen mit Drosselungs- und Wiederholungsbehandlung, Seitenfortsetzung über @odata.nextLink.</summary>
public sealed class GraphClient(Func<CancellationToken, Task<string>> token) : IGraph
{
    /// <summary>
    /// Relative URLs must carry the version segment, e.g. v1.0/users; nextLink URLs are absolute
    /// and replace this base.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri("https://graph.microsoft.com/"),
        Timeout = TimeSpan.FromSeconds(100),
    };

    public async Task<JsonElement> GetAsync(string url, CancellationToken ct)
    {
        // ConsistencyLevel: eventual wird für einige $count-/$filter-Abfragen benötigt.
        for (var attempt = 0; ; attempt++)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await token(ct));
            req.Headers.Add("ConsistencyLevel", "eventual");
            using var resp = await Http.SendAsync(req, ct);
            // A 429 or 5xx is retried for attempts 0 to 4; the sixth response is taken as it is,
            // so such a status then throws.
            if ((resp.StatusCode == HttpStatusCode.TooManyRequests || (int)resp.StatusCode >= 500) && attempt < 5)
            {
                // Uses the Retry-After delta when present, otherwise 2, 4, 8, 16 and 32 seconds
                // for attempts 0 to 4; a Retry-After given as a date has no Delta and falls back
                // too.
                var wait = resp.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(Math.Pow(2, attempt + 1));
                await Task.Delay(wait, ct);
                continue;
            }
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                var code = ""; var msg = body;
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    if (doc.RootElement.TryGetProperty("error", out var err))
                    {
                        code = err.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
                        msg = err.TryGetProperty("message", out var m) ? m.GetString() ?? body : body;
                    }
                }
                catch (JsonException) { }
                throw new GraphException((int)resp.StatusCode, code, msg);
            }
            using var doc2 = JsonDocument.Parse(body);
            // Clone lets the element outlive the disposed document.
            return doc2.RootElement.Clone();
        }
    }

    public async Task<List<JsonElement>> GetAllAsync(string url, int max, CancellationToken ct)
    {
        var res = new List<JsonElement>();
        // max is checked only between pages, so a whole page is added and the result can exceed
        // max; a max of 0 or less returns an empty list without any request.
        while (url is not null && res.Count < max)
        {
            var page = await GetAsync(url, ct);
            if (page.TryGetProperty("value", out var val))
                foreach (var e in val.EnumerateArray()) res.Add(e);
            // A page without value adds nothing, but its nextLink is still followed.
            url = page.TryGetProperty("@odata.nextLink", out var next) ? next.GetString() : null;
        }
        return res;
    }
}
