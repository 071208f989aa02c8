/*
 * Registers or updates a single-tenant public-client application through Microsoft Graph with a
 * delegated admin sign-in. It then creates the service principal, requires user assignment,
 * assigns the signed-in admin and grants tenant-wide consent. RunAsync signs in interactively with
 * the fixed setup client ID, and all Graph calls go through the nested Api wrapper, which throws
 * GraphException on any non-success status. The steps depend on each other in order: permission
 * IDs are resolved before the application is written, its appId is needed to find or create the
 * service principal, and that principal's id is needed for the assignment and the consent grant.
 * Each create step first looks for an existing object, so a rerun patches instead of duplicating.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Identity.Client;

namespace DALSARIO.M365Checker.Core.Tenant;

/// <summary>Einrichtung der App-Registrierung per Graph (delegiert: Anwendungsadministrator legt die Rechte fest, Administrator gibt unternehmensweit zu).</summary>
public static class AppSetup
{
    /// <summary>
    /// The display name is also the lookup key: an application with exactly this name is reused and
    /// patched rather than created again.
    /// </summary>
    public const string AppName = "DALSARIO M365Checker (nur lesen)";
    // Graph CLI als öffentlicher Client für die Einmal-Einrichtung; die Prüfung läuft anschließend mit der eigenen App.
    private const string GraphCliClientId = "14d82eec-204b-4c2f-b7e8-296a70dab67e";
    private const string GraphAppId = "00000003-0000-0000-c000-000000000000";
    /// <summary>
    /// Delegated scopes for the setup token: writing the application, the consent grant and the
    /// role assignment, plus reading the signed-in user.
    /// </summary>
    private static readonly string[] SetupScopes =
    {
        "https://graph.microsoft.com/Application.ReadWrite.All",
        "https://graph.microsoft.com/DelegatedPermissionGrant.ReadWrite.All",
        "https://graph.microsoft.com/AppRoleAssignment.ReadWrite.All",
        "https://graph.microsoft.com/User.Read",
    };
    /// <summary>
    /// Shared by all setup calls; relative paths passed to Api resolve against this v1.0 base.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri("https://graph.microsoft.com/v1.0/"),
        Timeout = TimeSpan.FromSeconds(100),
    };

    /// <summary>
    /// Existed is true when an application named AppName was found and patched instead of created.
    /// </summary>
    public sealed record Result(string ClientId, string TenantId, string SignedInAs, bool Existed);

    /// <summary>
    /// A blank tenant signs in against the organizations authority; parentWindow 0 means no owner
    /// window; progress may be null.
    /// </summary>
    public static async Task<Result> RunAsync(string tenant, nint parentWindow, IProgress<string>? progress, CancellationToken ct)
    {
        var app = PublicClientApplicationBuilder.Create(GraphCliClientId)
            .WithAuthority(AzureCloudInstance.AzurePublic, string.IsNullOrWhiteSpace(tenant) ? "organizations" : tenant.Trim(), true)
            .WithRedirectUri("http://localhost")
            .Build();

        progress?.Report(Lang.Choose("Anmeldung im Browser (Anwendungs- oder globaler Administrator) …", "Sign-in in the browser (Application Administrator or Global Administrator) …"));
        // Uses the system browser and forces account selection, so the admin chooses which account
        // configures the tenant.
        var acq = app.AcquireTokenInteractive(SetupScopes).WithPrompt(Prompt.SelectAccount).WithUseEmbeddedWebView(false);
        if (parentWindow != 0) acq = acq.WithParentActivityOrWindow(parentWindow);
        AuthenticationResult auth;
        // MSAL failures are rethrown as InvalidOperationException with a readable prefix and the
        // original as inner exception.
        try { auth = await acq.ExecuteAsync(ct); }
        catch (MsalException ex) { throw new InvalidOperationException(Lang.Choose("Anmeldung an Microsoft 365 fehlgeschlagen: ", "Sign-in to Microsoft 365 failed: ") + ex.Message, ex); }

        var api = new Api(auth.AccessToken);
        JsonNode? me = await api.Get("me?$select=id,userPrincipalName", ct);
        var meId = me!["id"]!.GetValue<string>();
        // Falls back to the MSAL account name when Graph returns no userPrincipalName; meId is
        // needed later to check and create the admin's assignment.
        var upn = me["userPrincipalName"]?.GetValue<string>() ?? auth.Account.Username;
        progress?.Report(Lang.Choose($"Angemeldet als {upn}. Lege App-Registrierung an …", $"Signed in as {upn}. Creating app registration …"));

        // Rechte, die die App zum Lesen des Tenants braucht (delegierte Rechte).
        JsonNode? graphSp = await api.Get($"servicePrincipals?$filter=appId eq '{GraphAppId}'&$select=id,oauth2PermissionScopes", ct);
        // Takes the first service principal matching GraphAppId; its oauth2PermissionScopes map
        // permission names to the IDs requiredResourceAccess needs, and its id becomes the
        // resourceId of the consent grant.
        JsonNode? graph = graphSp!["value"]![0]!;
        var wanted = TenantAuth.Scopes.Select(s => s[(s.LastIndexOf('/') + 1)..]).ToArray();
        var access = new JsonArray();
        foreach (var name in wanted)
        {
            var id = graph["oauth2PermissionScopes"]!.AsArray().FirstOrDefault(p => p!["value"]!.GetValue<string>() == name)?["id"]?.GetValue<string>();
            // Any name that can't be resolved stops setup before the application is created or
            // patched.
            if (id == null) throw new InvalidOperationException(Lang.Choose($"Recht {name} bei Microsoft Graph nicht gefunden.", $"Permission {name} not found in Microsoft Graph."));
            access.Add(new JsonObject { ["id"] = id, ["type"] = "Scope" });
        }
        var rra = new JsonArray { new JsonObject { ["resourceAppId"] = GraphAppId, ["resourceAccess"] = access } };

        JsonNode? found = await api.Get($"applications?$filter=displayName eq '{AppName}'&$select=id,appId", ct);
        var existing = found!["value"]!.AsArray();
        string appObjId, clientId;
        if (existing.Count > 0)
        {
            // If several applications share the name, only the first one returned is used.
            appObjId = existing[0]!["id"]!.GetValue<string>();
            clientId = existing[0]!["appId"]!.GetValue<string>();
            // The patch replaces requiredResourceAccess as a whole, so the app ends up with
            // exactly the Graph permissions in wanted.
            await api.Send(HttpMethod.Patch, $"applications/{appObjId}", new JsonObject { ["requiredResourceAccess"] = rra }, ct);
        }
        else
        {
            // isFallbackPublicClient: die App gilt als öffentlicher Client (Anmeldung ohne Geheimnis).
            JsonNode? created = await api.Send(HttpMethod.Post, "applications", new JsonObject
            {
                ["displayName"] = AppName,
                ["signInAudience"] = "AzureADMyOrg",
                ["isFallbackPublicClient"] = true,
                ["publicClient"] = new JsonObject { ["redirectUris"] = new JsonArray("http://localhost") },
                ["requiredResourceAccess"] = rra,
                ["notes"] = "Tenant-Prüfung des DALSARIO M365Checker. Nur Leserechte, delegiert. Muster IT-Dienstleistungen, www.muster-it.example",
            }, ct);
            appObjId = created!["id"]!.GetValue<string>();
            clientId = created["appId"]!.GetValue<string>();
        }

        // Unternehmens-App (Dienstprinzipal) anlegen.
        progress?.Report(Lang.Choose("Lege Unternehmens-App an und erteile die Zustimmung …", "Creating enterprise application and granting consent …"));
        JsonNode? spFound = await api.Get($"servicePrincipals?$filter=appId eq '{clientId}'&$select=id", ct);
        var spList = spFound!["value"]!.AsArray();
        string? spId = spList.Count > 0 ? spList[0]!["id"]!.GetValue<string>() : null;
        // Each GraphException at tries 0 to 7 waits 5 seconds and posts again, so there are up to
        // nine posts and about 40 seconds of waiting; the ninth failure, or any other exception
        // type, propagates.
        for (var tries = 0; spId == null; tries++)
        {
            try
            {
                JsonNode? sp = await api.Send(HttpMethod.Post, "servicePrincipals", new JsonObject { ["appId"] = clientId }, ct);
                spId = sp!["id"]!.GetValue<string>();
            }
            catch (GraphException) when (tries < 8)
            {
                // Eine gerade angelegte App ist erst nach kurzer Zeit überall bekannt.
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
            }
        }
        // With assignment required, only assigned principals can sign in to the app, which is why
        // the setup admin is assigned next.
        await api.Send(HttpMethod.Patch, $"servicePrincipals/{spId}", new JsonObject { ["appRoleAssignmentRequired"] = true }, ct);

        // Der einrichtende Administrator erhält eine Zuweisung, da die App eine Zuweisung verlangt.
        JsonNode? roles = await api.Get($"servicePrincipals/{spId}/appRoleAssignedTo", ct);
        // Skips the post when the admin already has an assignment, so a rerun doesn't try to add a
        // duplicate.
        if (!roles!["value"]!.AsArray().Any(a => a!["principalId"]?.GetValue<string>() == meId))
            await api.Send(HttpMethod.Post, $"servicePrincipals/{spId}/appRoleAssignedTo", new JsonObject
            {
                ["principalId"] = meId, ["resourceId"] = spId, ["appRoleId"] = Guid.Empty.ToString(),
            }, ct);

        // Administratorkonsent für alle Nutzer korrekt über einen Berechtigungseintrag (delegiert).
        var graphSpId = graph["id"]!.GetValue<string>();
        // Space-separated names, the format of oauth2PermissionGrant scope; patching an existing
        // grant replaces its scope with exactly this set.
        var scope = string.Join(' ', wanted);
        JsonNode? grants = await api.Get($"oauth2PermissionGrants?$filter=clientId eq '{spId}' and resourceId eq '{graphSpId}'", ct);
        // Only a grant with consentType AllPrincipals is reused; per-user grants for the same
        // client and resource are left untouched, and a tenant-wide one is added.
        JsonNode? grant = grants!["value"]!.AsArray().FirstOrDefault(g => g!["consentType"]?.GetValue<string>() == "AllPrincipals");
        if (grant != null)
            await api.Send(HttpMethod.Patch, $"oauth2PermissionGrants/{grant["id"]!.GetValue<string>()}", new JsonObject { ["scope"] = scope }, ct);
        else
            await api.Send(HttpMethod.Post, "oauth2PermissionGrants", new JsonObject
            {
                ["clientId"] = spId, ["consentType"] = "AllPrincipals", ["resourceId"] = graphSpId, ["scope"] = scope,
            }, ct);

        // Anmeldung der Einrichtung aus dem Cache entfernen.
        // Drops every cached account of the setup client so its token with write scopes is not
        // reused later.
        foreach (var a in await app.GetAccountsAsync()) await app.RemoveAsync(a);

        // TenantId comes from the sign-in result, not from the tenant argument, so it is set even
        // when setup used the organizations authority.
        return new Result(clientId, auth.TenantId, upn, existing.Count > 0);
    }

    /// <summary>
    /// Thin Graph wrapper bound to the setup token; every non-success response becomes a
    /// GraphException carrying the status, the Graph error code and a message.
    /// </summary>
    private sealed class Api(string token)
    {
        public async Task<JsonNode?> Get(string url, CancellationToken ct) => await Send(HttpMethod.Get, url, null, ct);
        public async Task<JsonNode?> Send(HttpMethod method, string url, JsonNode? body, CancellationToken ct)
        {
            using var req = new HttpRequestMessage(method, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                var code = ""; var msg = text;
                try { var el = JsonNode.Parse(text)?["error"]; code = el?["code"]?.GetValue<string>() ?? ""; msg = el?["message"]?.GetValue<string>() ?? text; }
                catch (System.Text.Json.JsonException) { }
                // The message holds the method, the path before any '?', and Graph's error
                // message, or the raw body when the body isn't JSON with an error object.
                throw new GraphException((int)resp.StatusCode, code, $"{method} {url.Split('?')[0]}: {msg}");
            }
            // An empty or whitespace body yields null, which the PATCH calls above simply ignore.
            return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
        }
    }
}
