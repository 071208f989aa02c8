/*
 * Runs the tenant check against canned Microsoft Graph answers from FakeGraph. It checks findings,
 * severities, tables, figures, skipped steps, and both the HTML and the text report. Further tests
 * feed sign-in records straight into TenantChecker.AnalyzeForTest to pin down the thresholds for
 * foreign sign-ins, password sprays, legacy clients and unknown user names. The last two tests run
 * the real GraphClient against a local HTTP server to cover paging, throttling and error bodies.
 * FakeGraph keys its routes by path without the query, so any query the checker adds is ignored.
 */
using System.Net;
using System.Text.Json;
using DALSARIO.M365Checker.Core.Tenant;

namespace DALSARIO.M365Checker.Core.Tests;

/// <summary>Graph-Antworten aus dem Test: je Pfad (ohne Abfrage) ein JSON-Text oder eine Ausnahme.</summary>
internal sealed class FakeGraph : IGraph
{
    /// <summary>
    /// Each value is either JSON text or an Exception to throw. Tests may replace single routes
    /// after the tenant is built.
    /// </summary>
    public Dictionary<string, object> Routes { get; } = [];

    private JsonElement Answer(string url)
    {
        // A route is looked up by the part before '?'. An unknown path throws a 404
        // GraphException, an Exception value is thrown as it is, and any other value is cast to
        // string and parsed.
        var path = url.Split('?')[0];
        if (!Routes.TryGetValue(path, out var answer)) throw new GraphException(404, "Request_ResourceNotFound", path);
        if (answer is Exception e) throw e;
        // Clone makes the element usable beyond the lifetime of its JsonDocument.
        return JsonDocument.Parse((string)answer).RootElement.Clone();
    }

    public Task<JsonElement> GetAsync(string url, CancellationToken ct) => Task.FromResult(Answer(url));

    /// <summary>
    /// The max argument is ignored, and the route's whole value array comes back at once.
    /// </summary>
    public Task<List<JsonElement>> GetAllAsync(string url, int max, CancellationToken ct) =>
        Task.FromResult(Answer(url).GetProperty("value").EnumerateArray().ToList());
}

/// <summary>Die Aufgabe „Tenant prüfen“ auf Graph-Antworten, die der Test liefert.</summary>
public class TenantTests
{
    /// <summary>
    /// Computed once, in round-trip format. The fixture's sign-ins, last sign-ins and audit entry
    /// all fall one day before the run, inside the 14-day window of the first test.
    /// </summary>
    private static readonly string Yesterday = DateTime.UtcNow.AddDays(-1).ToString("o");

    /// <summary>
    /// Only the user, IP, country and error code vary. The fixture uses 50126 for failures and 0
    /// for the one success.
    /// </summary>
    private static string SignIn(string upn, string ip, string country, int code) => $$"""
        {"createdDateTime":"{{Yesterday}}","userPrincipalName":"{{upn}}","userDisplayName":"","appDisplayName":"Office","clientAppUsed":"Browser","ipAddress":"{{ip}}",
         "location":{"city":"","countryOrRegion":"{{country}}"},"status":{"errorCode":{{code}}},"authenticationRequirement":"multiFactorAuthentication"}
        """;

    /// <summary>Ein kleiner Tenant: ein Gast mit Admin-Rolle, ein Admin ohne zweiten Faktor, MFA nirgends erzwungen,
    /// ein Kennwort-Spray und eine riskante Zustimmung eines Benutzers.</summary>
    private static FakeGraph Tenant() => new()
    {
        Routes =
        {
            ["v1.0/organization"] = """{"value":[{"id":"t-1","displayName":"Dalsario GmbH","countryLetterCode":"at","verifiedDomains":[{"name":"dalsario.at"}]}]}""",
            ["v1.0/subscribedSkus"] = """{"value":[{"skuPartNumber":"SPB","capabilityStatus":"Enabled","servicePlans":[{"servicePlanName":"AAD_PREMIUM","provisioningStatus":"Success"}]}]}""",
            ["v1.0/users"] = $$$"""
                {"value":[
                {"id":"u1","displayName":"Admin","userPrincipalName":"admin@dalsario.at","accountEnabled":true,"userType":"Member","createdDateTime":"2020-01-01T00:00:00Z","assignedLicenses":[{}],"signInActivity":{"lastSignInDateTime":"{{{Yesterday}}}"}},
                {"id":"u2","displayName":"Anna","userPrincipalName":"anna@dalsario.at","accountEnabled":true,"userType":"Member","createdDateTime":"2020-01-01T00:00:00Z","assignedLicenses":[{}],"signInActivity":{"lastSignInDateTime":"{{{Yesterday}}}"}},
                {"id":"u3","displayName":"Gast","userPrincipalName":"gast_partner.de#EXT#@dalsario.onmicrosoft.com","accountEnabled":true,"userType":"Guest","createdDateTime":"2020-01-01T00:00:00Z","assignedLicenses":[]}]}
                """,
            ["v1.0/roleManagement/directory/roleDefinitions"] = """{"value":[{"id":"r1","displayName":"Global Administrator"},{"id":"r2","displayName":"Exchange Administrator"}]}""",
            ["v1.0/roleManagement/directory/roleAssignments"] = """
                {"value":[
                {"roleDefinitionId":"r1","principal":{"@odata.type":"#microsoft.graph.user","displayName":"Admin","userPrincipalName":"admin@dalsario.at","accountEnabled":true}},
                {"roleDefinitionId":"r2","principal":{"@odata.type":"#microsoft.graph.user","displayName":"Gast","userPrincipalName":"gast_partner.de#EXT#@dalsario.onmicrosoft.com","accountEnabled":true}}]}
                """,
            ["v1.0/users/u1/authentication/methods"] = """{"value":[{"@odata.type":"#microsoft.graph.passwordAuthenticationMethod"}]}""",
            ["v1.0/users/u2/authentication/methods"] = """{"value":[{"@odata.type":"#microsoft.graph.passwordAuthenticationMethod"},{"@odata.type":"#microsoft.graph.microsoftAuthenticatorAuthenticationMethod","createdDateTime":"2021-01-01T00:00:00Z"}]}""",
            ["v1.0/policies/identitySecurityDefaultsEnforcementPolicy"] = """{"isEnabled":false}""",
            ["v1.0/identity/conditionalAccess/policies"] = """{"value":[{"displayName":"MFA Admins","state":"enabledForReportingButNotEnforced","grantControls":{"builtInControls":["mfa"]}}]}""",
            ["v1.0/policies/authorizationPolicy"] = """{"defaultUserRolePermissions":{"permissionGrantPoliciesAssigned":["ManagePermissionGrantsForSelf.microsoft-user-default-legacy"]}}""",
            ["v1.0/auditLogs/signIns"] = "{\"value\":[" + string.Join(",",
                SignIn("admin@dalsario.at", "203.0.113.9", "RU", 50126), SignIn("anna@dalsario.at", "203.0.113.9", "RU", 50126),
                SignIn("x@dalsario.at", "203.0.113.9", "RU", 50126), SignIn("anna@dalsario.at", "198.51.100.1", "AT", 0)) + "]}",
            ["v1.0/auditLogs/directoryAudits"] = $$$"""
                {"value":[{"activityDateTime":"{{{Yesterday}}}","activityDisplayName":"Consent to application","result":"success",
                "initiatedBy":{"user":{"userPrincipalName":"anna@dalsario.at","ipAddress":"198.51.100.1"}},"targetResources":[{"displayName":"Mail Helper"}]}]}
                """,
            ["v1.0/oauth2PermissionGrants"] = """{"value":[{"clientId":"sp1","consentType":"Principal","principalId":"u2","scope":"Mail.Read offline_access"}]}""",
            ["v1.0/servicePrincipals/sp1"] = """{"id":"sp1","displayName":"Mail Helper","appOwnerOrganizationId":"other","publisherName":"Helper Ltd"}""",
            ["v1.0/servicePrincipals"] = """{"value":[]}""",
        },
    };

    [Fact]
    public async Task TenantCheckFindsTheWeakSpotsAndTheReportsCarryThem()
    {
        // The messages are checked at the end for the sign-in step.
        var progress = new List<string>();
        var r = await TenantChecker.RunAsync(Tenant(), new TenantCheckOptions { Days = 14 }, "pruefer@dalsario.at", new SyncProgress(progress.Add));

        // Expected from the fixture: the letter code "at" comes back upper-case, and the
        // AAD_PREMIUM plan in state Success makes HasPremium true.
        Assert.Equal(("Dalsario GmbH", "t-1", "AT", true), (r.TenantName, r.TenantId, r.Country, r.HasPremium));
        // The options set no home countries, yet AT is expected.
        Assert.Equal(["AT"], r.HomeCountries);
        Assert.Empty(r.Skipped);
        // Of requires exactly one finding whose title starts with the given text, and returns its
        // severity.
        Severity Of(string title) => Assert.Single(r.Findings, f => f.Title.StartsWith(title)).Severity;
        Assert.Equal(Severity.Hoch, Of("Gastkonto mit Admin-Rolle"));
        Assert.Equal(Severity.Hoch, Of("Administratoren ohne zweiten Faktor"));
        Assert.Equal(["admin@dalsario.at (Global Administrator)"], r.Findings.Single(f => f.Title.StartsWith("Administratoren ohne")).Affected);
        // The only conditional-access policy that asks for MFA is in report-only mode, and
        // security defaults are off.
        Assert.Equal(Severity.Hoch, Of("MFA wird nicht erzwungen"));
        Assert.Equal(Severity.Hoch, Of("IP-Adressen mit Fehlversuchen gegen mehrere Konten"));
        // Comes from the audit entry "Consent to application" started by anna.
        Assert.Equal(Severity.Hoch, Of("Zustimmung zu einer App (durch Benutzer)"));
        // Service principal sp1 belongs to another organization, and its fixture carries no
        // verified publisher.
        Assert.Equal(Severity.Hoch, Of("Benutzer haben einer App ohne überprüften Herausgeber"));
        // The authorization policy assigns the legacy user-default grant policy, which lets users
        // consent on their own.
        Assert.Equal(Severity.Mittel, Of("Benutzer dürfen beliebigen Apps"));
        // Only the Admin user holds Global Administrator; the guest's role is Exchange
        // Administrator.
        Assert.Equal(Severity.Info, Of("Nur ein globaler Administrator"));
        Assert.Equal(Severity.Hoch, r.Worst);
        Assert.Contains(r.Tables, t => t.Title == "Admin-Rollen" && t.Rows.Count == 2);
        Assert.Contains(r.Tables, t => t.Title == "Anmeldemethoden" && t.Rows.Any(row => row[0] == "admin@dalsario.at" && row[1] == "NEIN"));
        // The third column names the single consenting user, taken from the Principal grant on u2.
        Assert.Contains(r.Tables, t => t.Title.StartsWith("Apps mit Zugriff auf Benutzerdaten") && t.Rows.Single()[2] == "1 Benutzer: anna@dalsario.at");
        // Three users, all enabled, one of them of type Guest.
        Assert.Equal("3 (3 aktiv, 1 Gäste)", r.Figures["Benutzer"]);
        Assert.Contains("Prüfe Anmeldungen …", progress);

        // Both reports must contain every finding title, in HTML-encoded form in the HTML one.
        var html = TenantReportWriter.ToHtml(r);
        var text = TenantReportWriter.ToText(r);
        foreach (var f in r.Findings)
        {
            Assert.Contains(WebUtility.HtmlEncode(f.Title), html);
            Assert.Contains(f.Title, text);
        }
        Assert.Contains("Handlungsbedarf", text);
        Assert.Contains("<h1>Dalsario GmbH</h1>", html);
    }

    [Fact]
    public async Task AStepThatNeedsPremiumIsSkippedAndTheOthersRun()
    {
        var graph = Tenant();
        // These two calls now fail: one with the premium error code, the other with a plain
        // permission denial.
        graph.Routes["v1.0/auditLogs/signIns"] = new GraphException(403, "Authentication_RequestFromNonPremiumTenantOrB2CTenant", "Tenant does not have a SKU required.");
        graph.Routes["v1.0/oauth2PermissionGrants"] = new GraphException(403, "Authorization_RequestDenied", "Insufficient privileges.");

        // Default options and a null progress reporter are accepted.
        var r = await TenantChecker.RunAsync(graph, new TenantCheckOptions(), "", null);

        Assert.Equal([
            "Anmeldungen: braucht Microsoft Entra ID P1 (z. B. Business Premium) – übersprungen.",
            "Apps und Zustimmungen: keine Berechtigung (Authorization_RequestDenied). Konto mit Rolle „Globaler Leser“ verwenden und Zustimmung der App prüfen."], r.Skipped);
        // The failed steps add no findings of their own. The consent finding from the audit log
        // still appears, so one failed step does not stop the others.
        Assert.DoesNotContain(r.Findings, f => f.Area == "Anmeldungen" || f.Area == "Apps");
        Assert.Contains(r.Findings, f => f.Title == "Zustimmung zu einer App (durch Benutzer)");
    }

    /// <summary>
    /// Builds a sign-in record for AnalyzeForTest. Any code other than "0" marks it as a failure.
    /// </summary>
    private static TenantChecker.SignIn S(string upn, string ip, string country, string code = "0", string client = "Browser") =>
        new(DateTime.UtcNow, upn, "", "Office", client, ip, "", country, code, code == "0" ? "ok" : "fail", "", "", "ja");

    /// <summary>
    /// Spreads the failures round-robin over user0 to user2, so one IP always hits three accounts.
    /// With a count of 7, that is 3, 2 and 2 tries.
    /// </summary>
    private static List<TenantChecker.SignIn> Failures(int count, string ip, string country) =>
        [.. Enumerable.Range(0, count).Select(i => S($"user{i % 3}@dalsario.at", ip, country, "50126"))];

    /// <summary>
    /// Titles of all findings with the given severity, in report order.
    /// </summary>
    private static string[] Titles(TenantReport r, Severity s) => [.. r.Findings.Where(f => f.Severity == s).Select(f => f.Title)];

    [Fact]
    public void SignInsFromAbroadAndSpraysAreFound()
    {
        var at = new TenantCheckOptions { HomeCountries = ["AT"] };

        // The RU sign-in is the only success outside AT, and the affected entry starts with the
        // user, the country and the count.
        var foreign = TenantChecker.AnalyzeForTest([S("anna@dalsario.at", "1.1.1.1", "AT"), S("anna@dalsario.at", "2.2.2.2", "RU")], at, "AT");
        Assert.StartsWith("anna@dalsario.at: RU (1×", foreign.Findings.Single(f => f.Title == "Erfolgreiche Anmeldungen außerhalb von AT").Affected.Single());

        // Two failures against two accounts stay below the spray threshold.
        var twoAccounts = TenantChecker.AnalyzeForTest([S("a@dalsario.at", "9.9.9.9", "RU", "50126"), S("b@dalsario.at", "9.9.9.9", "RU", "50126")], at, "AT");
        Assert.DoesNotContain(twoAccounts.Findings, f => f.Title.Contains("Kennwort-Spray"));

        // A success from an IP with at least five failures: from abroad it is High, at home Medium.
        var fromAbroad = TenantChecker.AnalyzeForTest([.. Failures(7, "9.9.9.9", "RU"), S("anna@dalsario.at", "9.9.9.9", "RU")], at, "AT");
        // Seven failures from RU across three accounts give both the spray finding and the foreign
        // success, each High.
        Assert.Contains("Erfolgreiche Anmeldung aus dem Ausland von einer IP mit vielen Fehlversuchen", Titles(fromAbroad, Severity.Hoch));
        Assert.Contains("IP-Adressen mit Fehlversuchen gegen mehrere Konten (Kennwort-Spray)", Titles(fromAbroad, Severity.Hoch));
        // Twelve failures at home give just one Medium finding, because the success comes from a
        // home country.
        var atHome = TenantChecker.AnalyzeForTest([.. Failures(12, "9.9.9.9", "AT"), S("anna@dalsario.at", "9.9.9.9", "AT")], at, "AT");
        Assert.Equal(["Erfolgreiche Anmeldung nach vielen Fehlversuchen von derselben IP"], Titles(atHome, Severity.Mittel));

        // Without home countries, ten failures or more make the success High.
        var none = new TenantCheckOptions();
        // With twelve failures, the success is High even though no home country marks RU as
        // foreign.
        var many = TenantChecker.AnalyzeForTest([.. Failures(12, "9.9.9.9", "RU"), S("anna@dalsario.at", "9.9.9.9", "RU")], none, "");
        Assert.Contains("Erfolgreiche Anmeldung aus dem Ausland von einer IP mit vielen Fehlversuchen", Titles(many, Severity.Hoch));
        // Without home countries, no "outside of" finding is made at all.
        Assert.DoesNotContain(many.Findings, f => f.Title.StartsWith("Erfolgreiche Anmeldungen außerhalb"));
        // Seven failures are below the ten needed here, so the same success is only Medium.
        var few = TenantChecker.AnalyzeForTest([.. Failures(7, "9.9.9.9", "RU"), S("anna@dalsario.at", "9.9.9.9", "RU")], none, "");
        Assert.Equal(["Erfolgreiche Anmeldung nach vielen Fehlversuchen von derselben IP"], Titles(few, Severity.Mittel));
    }

    [Fact]
    public void LegacyClientsAndUnknownUsersAreFound()
    {
        // One IMAP4 success, one POP3 failure, and one sign-in with code 50034, all from one AT
        // address.
        var r = TenantChecker.AnalyzeForTest([
            S("anna@dalsario.at", "1.1.1.1", "AT", client: "IMAP4"),
            S("anna@dalsario.at", "1.1.1.1", "AT", "50126", client: "POP3"),
            S("niemand@dalsario.at", "1.1.1.1", "AT", "50034")], new TenantCheckOptions(), "AT");

        // Successful legacy sign-ins list the user and client. Failed ones are counted per client.
        Assert.Equal(["anna@dalsario.at (IMAP4)"], r.Findings.Single(f => f.Title.StartsWith("Erfolgreiche Anmeldungen über veraltete Verfahren")).Affected);
        Assert.Equal(["POP3 (1×)"], r.Findings.Single(f => f.Title == "Versuche über veraltete Verfahren").Affected);
        Assert.Equal(["niemand@dalsario.at"], r.Findings.Single(f => f.Title == "Anmeldeversuche mit unbekannten Benutzernamen").Affected);
    }

    [Fact]
    public async Task GraphClientFollowsNextLinksRetriesThrottlingAndStopsAtMax()
    {
        var throttled = false;
        using var server = new LocalServer((req, res) =>
        {
            // The next link raises the single trailing digit of the path by one, so /page1 points
            // to /page2, and so on.
            var next = "http://" + req.Url!.Authority + "/page" + (int.Parse(req.Url.AbsolutePath[^1..]) + 1);
            // Every request, the retry included, must carry the provider's token as a Bearer
            // header.
            Assert.Equal("Bearer token-1", req.Headers["Authorization"]);
            // The first request for /page2 gets 429 with Retry-After 0, so the retry follows at
            // once and the second request gets the page.
            if (req.Url.AbsolutePath == "/page2" && !throttled)
            {
                throttled = true;
                res.AddHeader("Retry-After", "0");
                LocalServer.Write(res, 429);
                return;
            }
            // Every page has two items and a next link, so paging can only stop through max.
            LocalServer.Write(res, 200, $$"""{"value":[1,2],"@odata.nextLink":"{{next}}"}""");
        });
        // The token provider ignores its argument and always returns token-1.
        var client = new GraphClient(_ => Task.FromResult("token-1"));

        var all = await client.GetAllAsync(server.Url + "page1", 3, default);

        // After page 1 the client has 2 items, below max 3. Page 2 brings it to 4 and it stops,
        // keeping the full second page rather than cutting it to max.
        Assert.Equal(4, all.Count);
        // /page2 appears twice because of the throttled first try, and /page3 is never requested.
        Assert.Equal(["/page1", "/page2", "/page2"], server.Requests);
    }

    [Fact]
    public async Task GraphErrorBodyBecomesAGraphException()
    {
        // Every request gets 403 with a Graph error object in the body.
        using var server = new LocalServer((_, res) =>
            LocalServer.Write(res, 403, """{"error":{"code":"Authorization_RequestDenied","message":"Insufficient privileges to complete the operation."}}"""));
        var client = new GraphClient(_ => Task.FromResult("t"));

        var e = await Assert.ThrowsAsync<GraphException>(() => client.GetAsync(server.Url + "v1.0/users", default));

        // Status, code and message are all taken from the error object in the body.
        Assert.Equal((403, "Authorization_RequestDenied", "Insufficient privileges to complete the operation."), (e.Status, e.Code, e.Message));
        Assert.True(e.IsForbidden);
        // NeedsPremium stays false, since the code is a permission denial and not the premium one.
        Assert.False(e.NeedsPremium);
    }

    /// <summary>Progress&lt;T&gt; meldet über den Synchronisationskontext; diese Meldung kommt sofort an.</summary>
    private sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        /// <summary>
        /// Calls the action on the reporting thread, with nothing posted elsewhere.
        /// </summary>
        public void Report(string value) => report(value);
    }
}
