/*
 * Scans a Microsoft Entra tenant through Microsoft Graph and builds a TenantReport of findings,
 * tables, figures and skipped areas. RunAsync creates one checker and runs eight steps in a fixed
 * order. Each step is wrapped by Step, so a GraphException records a skipped note instead of
 * ending the scan. The steps share state: OrganizationAsync sets the home countries and the
 * premium flag, UsersAsync fills _users, and RolesAsync fills _adminRolesByUpn; the MFA, sign-in,
 * audit and app checks read these, so they lose detail when an earlier step was skipped. Raw JSON
 * is read through ReadString, ReadDate and ReadArray, which return empty values instead of
 * throwing when data is missing, and Find drops any rule whose list of affected items comes out
 * empty.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace DALSARIO.M365Checker.Core.Tenant;

/// <summary>
/// Prüft einen Entra-ID-Mandanten (reine Konfiguration) auf Anzeichen für Kontoübernahmen und auf
/// Fehlkonfigurationen wie MFA-Lücken, übermäßige Admin-Rollen und riskante App-Zustimmungen.
///
/// Der Scan zeigt Spuren, die im Mandanten aufgetaucht sind (Protokolle), und den aktuellen Stand
/// (Richtlinien, Rollen, Anmeldemethoden). Er findet keine Malware.
/// </summary>
public sealed class TenantChecker
{
    /// <summary>
    /// Maps a sign-in error code to a result class and to German and English texts. Codes marked
    /// "fail" go into the failed list in AnalyzeSignIns. Codes marked "int" only raise the
    /// interruption count and fall into neither the successful nor the failed list. Code "0" is
    /// absent on purpose, because ToSignIn treats it as success before any lookup.
    /// </summary>
    private static readonly Dictionary<string, (string Result, string De, string En)> ReasonTexts = new()
    {
        ["50126"] = ("fail", "Falsches Kennwort oder Benutzername", "Invalid username or password"),
        ["50053"] = ("fail", "Konto gesperrt (zu viele Fehlversuche) oder gesperrte IP", "Account locked (too many failed sign-ins) or blocked IP"),
        ["50057"] = ("fail", "Konto deaktiviert", "Account disabled"),
        ["50055"] = ("fail", "Kennwort abgelaufen", "Password expired"),
        ["50034"] = ("fail", "Benutzer existiert nicht", "User does not exist"),
        ["50056"] = ("fail", "Kein Kennwort hinterlegt", "No password stored"),
        ["50064"] = ("fail", "Anmeldedaten ungültig", "Invalid credentials"),
        ["50144"] = ("fail", "Kennwort des Active Directory abgelaufen", "Active Directory password expired"),
        ["53003"] = ("fail", "Durch bedingten Zugriff blockiert", "Blocked by Conditional Access"),
        ["53000"] = ("fail", "Gerät nicht konform (bedingter Zugriff)", "Device not compliant (Conditional Access)"),
        ["53001"] = ("fail", "Gerät nicht in Entra eingebunden (bedingter Zugriff)", "Device not joined to Entra (Conditional Access)"),
        ["530032"] = ("fail", "Durch Sicherheitsrichtlinie blockiert", "Blocked by security policy"),
        ["500121"] = ("fail", "MFA fehlgeschlagen oder abgebrochen", "MFA failed or cancelled"),
        ["50133"] = ("fail", "Sitzung ungültig (Kennwort geändert oder abgelaufen)", "Session invalid (password changed or expired)"),
        ["50158"] = ("int", "Externe Sicherheitsprüfung", "External security challenge"),
        ["50074"] = ("int", "MFA-Abfrage (stark authentifiziert erforderlich)", "MFA prompt (strong authentication required)"),
        ["50076"] = ("int", "MFA-Abfrage erforderlich", "MFA prompt required"),
        ["50079"] = ("int", "MFA-Einrichtung erforderlich", "MFA registration required"),
        ["50072"] = ("int", "MFA-Einrichtung erforderlich", "MFA registration required"),
        ["50140"] = ("int", "Abfrage „Angemeldet bleiben?“", "“Stay signed in?” prompt"),
        ["50125"] = ("int", "Unterbrechung (Kennwortzurücksetzung/Registrierung)", "Interrupt (password reset/registration)"),
        ["50097"] = ("int", "Geräteauthentifizierung erforderlich", "Device authentication required"),
        ["50129"] = ("int", "Gerät nicht verbunden", "Device not joined"),
        ["50199"] = ("int", "Sicherheitsabfrage (Weiterleitung bestätigen)", "Security prompt (confirm redirect)"),
        ["81010"] = ("int", "Nahtloses SSO fehlgeschlagen (Rückfall auf Kennwort)", "Seamless SSO failed (fallback to password)"),
    };

    /// <summary>
    /// The language table is chosen on every read, so a change of Lang.En affects the next
    /// converted sign-in at once. Both tables are built once from ReasonTexts and share its keys
    /// and result classes.
    /// </summary>
    internal static Dictionary<string, (string Result, string Text)> Reasons =>
        Lang.En ? ReasonsEn : ReasonsDe;

    /// <summary>
    /// Static field initialisers run in textual order, so ReasonTexts must stay declared above this
    /// table and the next one. Otherwise ToDictionary would receive a null dictionary when the
    /// class is first used.
    /// </summary>
    private static readonly Dictionary<string, (string Result, string Text)> ReasonsDe =
        ReasonTexts.ToDictionary(x => x.Key, x => (x.Value.Result, x.Value.De));

    /// <summary>
    /// The English projection has the same key set as the German one, so a code found in one table
    /// is always found in the other.
    /// </summary>
    private static readonly Dictionary<string, (string Result, string Text)> ReasonsEn =
        ReasonTexts.ToDictionary(x => x.Key, x => (x.Value.Result, x.Value.En));

    /// <summary>
    /// Compared by exact, case-sensitive lookup against clientAppUsed of each sign-in. A client
    /// value that differs only in case does not count as legacy authentication in rule 7.
    /// </summary>
    internal static readonly HashSet<string> LegacyClients = new()
    {
        "Exchange ActiveSync", "IMAP4", "POP3", "Authenticated SMTP", "SMTP", "Exchange Web Services",
        "Other clients", "AutoDiscover", "Offline Address Book", "Outlook Anywhere (RPC over HTTP)",
        "Reporting Web Services", "Universal Outlook", "MAPI Over HTTP",
    };

    // Überwachte Protokollaktionen mit Schweregrad, Titel und Rat.
    private static readonly (string Act, Severity Severity, string Title, string TitleEn, string Advice, string AdviceEn)[] AuditRules =
    {
        ("Set domain authentication", Severity.Kritisch, "Domain auf Verbund umgestellt", "Domain switched to federated", "Domain auf Verbund umgestellt – klassische Hintertür. Sofort prüfen.", "Domain switched to federated – a classic backdoor. Check immediately."),
        ("Set federation settings on domain", Severity.Kritisch, "Verbundeinstellungen einer Domain geändert", "Federation settings of a domain changed", "Verbundeinstellungen geändert – klassische Hintertür. Sofort prüfen.", "Federation settings changed – a classic backdoor. Check immediately."),
        ("Add domain to company", Severity.Mittel, "Domain hinzugefügt", "Domain added", "Neue Domain im Tenant – bewusst hinzugefügt?", "New domain in the tenant – added on purpose?"),
        ("Add member to role", Severity.Hoch, "Admin-Rolle vergeben", "Admin role assigned", "Neue Admin-Rolle vergeben – bewusst?", "New admin role assigned – on purpose?"),
        ("Add eligible member to role", Severity.Hoch, "Admin-Rolle (berechtigt) vergeben", "Admin role (eligible) assigned", "Neue Admin-Rolle (berechtigt) vergeben – bewusst?", "New admin role (eligible) assigned – on purpose?"),
        ("Add user", Severity.Mittel, "Konto angelegt", "Account created", "Neues Konto – bewusst angelegt?", "New account – created on purpose?"),
        ("Reset user password", Severity.Info, "Kennwort durch Admin zurückgesetzt", "Password reset by admin", "Kennwort durch Admin zurückgesetzt.", "Password reset by admin."),
        ("Reset password (by admin)", Severity.Info, "Kennwort durch Admin zurückgesetzt", "Password reset by admin", "Kennwort durch Admin zurückgesetzt.", "Password reset by admin."),
        ("User registered security info", Severity.Mittel, "Anmeldemethode durch Benutzer hinzugefügt", "Authentication method added by user", "Benutzer hat eine Anmeldemethode hinzugefügt – mit dem Benutzer abklären.", "User added an authentication method – confirm with the user."),
        ("Admin registered security info", Severity.Mittel, "Anmeldemethode durch Admin hinzugefügt", "Authentication method added by admin", "Admin hat eine Anmeldemethode hinzugefügt.", "Admin added an authentication method."),
        ("User deleted security info", Severity.Mittel, "Anmeldemethode entfernt", "Authentication method removed", "Anmeldemethode entfernt – mit dem Benutzer abklären.", "Authentication method removed – confirm with the user."),
        ("Consent to application", Severity.Hoch, "Zustimmung zu einer App", "Consent to an app", "Zustimmung zu einer App – prüfen, welche App welche Rechte bekam (Consent-Phishing).", "Consent to an app – check which app received which permissions (consent phishing)."),
        ("Add delegated permission grant", Severity.Mittel, "App erhielt delegierte Rechte", "App received delegated permissions", "App erhielt delegierte Rechte.", "App received delegated permissions."),
        ("Add app role assignment to service principal", Severity.Hoch, "App erhielt Anwendungsrechte", "App received application permissions", "App erhielt Anwendungsrechte (wirken ohne Benutzer).", "App received application permissions (work without a user)."),
        ("Add service principal", Severity.Mittel, "Unternehmens-App hinzugefügt", "Enterprise application added", "Neue Unternehmens-App im Tenant.", "New enterprise application in the tenant."),
        ("Add service principal credentials", Severity.Hoch, "Schlüssel für eine Unternehmens-App hinzugefügt", "Credentials added to an enterprise application", "Neuer Schlüssel für eine App – möglicher dauerhafter Zugang.", "New credentials for an app – possible persistent access."),
        ("Update application – Certificates and secrets management", Severity.Hoch, "Schlüssel für eine App-Registrierung hinzugefügt", "Credentials added to an app registration", "Neuer Schlüssel für eine App-Registrierung – möglicher dauerhafter Zugang.", "New credentials for an app registration – possible persistent access."),
        ("Add application", Severity.Mittel, "App-Registrierung angelegt", "App registration created", "Neue App-Registrierung.", "New app registration."),
        ("Add conditional access policy", Severity.Mittel, "Richtlinie für bedingten Zugriff angelegt", "Conditional Access policy created", "Richtlinie für bedingten Zugriff angelegt.", "Conditional Access policy created."),
        ("Update conditional access policy", Severity.Mittel, "Richtlinie für bedingten Zugriff geändert", "Conditional Access policy changed", "Richtlinie für bedingten Zugriff geändert.", "Conditional Access policy changed."),
        ("Delete conditional access policy", Severity.Hoch, "Richtlinie für bedingten Zugriff gelöscht", "Conditional Access policy deleted", "Richtlinie für bedingten Zugriff gelöscht.", "Conditional Access policy deleted."),
        ("Disable Strong Authentication", Severity.Hoch, "MFA für ein Konto abgeschaltet", "MFA turned off for an account", "MFA für ein Konto abgeschaltet.", "MFA turned off for an account."),
    };

    // Berechtigungen, die auf eine App mit weitreichendem Zugriff deuten (Delegiert und Anwendung).
    private static readonly string[] AdminScopes =
    {
        "Application.ReadWrite.All", "AppRoleAssignment.ReadWrite.All",
        "DelegatedPermissionGrant.ReadWrite.All", "RoleManagement.ReadWrite.Directory",
        "Directory.ReadWrite.All", "Policy.ReadWrite.ConditionalAccess",
    };

    /// <summary>
    /// AdminScopes is appended, so every admin scope is also risky, and Directory.ReadWrite.All
    /// occurs twice, which does not change any Contains check. In AppsAsync this overlap means a
    /// user-consented admin scope is reported by the risky branch and not by the admin branch.
    /// </summary>
    private static readonly string[] RiskyScopes = new[]
    {
        "Mail.Read", "Mail.ReadWrite", "Mail.Send", "Mail.ReadBasic", "MailboxSettings.ReadWrite",
        "Files.Read.All", "Files.ReadWrite.All", "Sites.Read.All", "Sites.ReadWrite.All",
        "full_access_as_user", "EWS.AccessAsUser.All", "Directory.ReadWrite.All", "User.ReadWrite.All",
        "Contacts.Read", "Contacts.ReadWrite", "Notes.Read.All", "Chat.Read", "Chat.ReadWrite",
        "IMAP.AccessAsUser.All", "POP.AccessAsUser.All", "SMTP.Send", "EAS.AccessAsUser.All", "full_access_as_app",
    }.Concat(AdminScopes).ToArray();

    /// <summary>
    /// Matched as a case-insensitive substring of the service principal display name, so an entry
    /// also hits any longer name that contains it.
    /// </summary>
    private static readonly string[] AbusedApps =
    {
        "PERFECTDATA SOFTWARE", "eM Client", "Newsletter Software Supermailer", "rclone",
        "SigParser", "ZoomInfo Communitiez Login", "Mail_Backup", "BackupMail",
    };

    /// <summary>
    /// Role display names are compared exactly and case-sensitively in RolesAsync. Assignments to
    /// any other role are neither tabulated, counted as Global Administrators, nor recorded in
    /// _adminRolesByUpn.
    /// </summary>
    private static readonly string[] PrivilegedRoles =
    {
        "Global Administrator", "Privileged Role Administrator", "Privileged Authentication Administrator",
        "Exchange Administrator", "Security Administrator", "User Administrator", "Application Administrator",
        "Cloud Application Administrator", "Authentication Administrator", "SharePoint Administrator",
        "Conditional Access Administrator", "Helpdesk Administrator", "Hybrid Identity Administrator",
        "Intune Administrator", "Teams Administrator", "Billing Administrator",
    };

    // Anzeigenamen je @odata.type
    private static readonly Dictionary<string, (string De, string En)> MethodNameTexts = new()
    {
        ["#microsoft.graph.passwordAuthenticationMethod"] = ("Kennwort", "Password"),
        ["#microsoft.graph.microsoftAuthenticatorAuthenticationMethod"] = ("Authenticator-App", "Authenticator app"),
        ["#microsoft.graph.phoneAuthenticationMethod"] = ("Telefon/SMS", "Phone/SMS"),
        ["#microsoft.graph.fido2AuthenticationMethod"] = ("FIDO2-Schlüssel", "FIDO2 security key"),
        ["#microsoft.graph.windowsHelloForBusinessAuthenticationMethod"] = ("Windows Hello", "Windows Hello"),
        ["#microsoft.graph.emailAuthenticationMethod"] = ("E-Mail (nur Kennwortrücksetzung)", "Email (password reset only)"),
        ["#microsoft.graph.softwareOathAuthenticationMethod"] = ("TOTP-App", "TOTP app"),
        ["#microsoft.graph.temporaryAccessPassAuthenticationMethod"] = ("Befristeter Zugriffspass", "Temporary Access Pass"),
        ["#microsoft.graph.platformCredentialAuthenticationMethod"] = ("Plattform-Anmeldung", "Platform credential"),
    };

    /// <summary>
    /// Compared with appOwnerOrganizationId of a service principal. A match shows the publisher as
    /// "Microsoft" and exempts the app from all app findings, although its rows still appear in
    /// both app tables.
    /// </summary>
    private const string MicrosoftTenant = "f8cdef31-a31e-4b4a-93e4-5f571e91255a";

    /// <summary>
    /// Every step calls Graph through this field. It is null only in AnalyzeForTest, where no step
    /// that uses it runs.
    /// </summary>
    private readonly IGraph _g;
    private readonly TenantCheckOptions _opt;
    private readonly IProgress<string>? _progress;
    private readonly CancellationToken _ct;
    /// <summary>
    /// The steps add to the lists and dictionaries of this report. DirectoryAuditsAsync and
    /// AppsAsync also rewrite their own findings afterwards, and RunAsync returns the object even
    /// when steps were skipped.
    /// </summary>
    private readonly TenantReport _r;
    /// <summary>
    /// Start of the look-back window in UTC, fixed once at construction. For example, Days = 30 at
    /// noon UTC gives noon UTC thirty days earlier. The same instant serves as the Graph filter
    /// value and as the in-memory cut-off for new accounts, methods and permissions.
    /// </summary>
    private readonly DateTime _since;

    /// <summary>
    /// Filled only by UsersAsync and keyed by UPN ignoring case, so a later record with the same
    /// UPN overwrites an earlier one. When the users step is skipped it stays empty: AnalyzeSignIns
    /// then treats every UPN as known and AppsAsync shows raw principal ids.
    /// </summary>
    private readonly Dictionary<string, UserInfo> _users = new(StringComparer.OrdinalIgnoreCase); // UPN → Konto
    /// <summary>
    /// Maps a UPN to its privileged role names. RolesAsync fills it only for principals that have a
    /// UPN. MfaAsync uses it to split admins from other users, and DirectoryAuditsAsync uses it to
    /// grade consents.
    /// </summary>
    private readonly Dictionary<string, List<string>> _adminRolesByUpn = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// UPNs whose returned methods are only password and email, filled by MfaAsync. Users beyond
    /// MaxUsersForMethods are never checked, so they never enter this set.
    /// </summary>
    private readonly HashSet<string> _noMfa = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One normalised sign-in. Upn is lowercased and Country uppercased. Result is "ok", "fail" or
    /// "int". Mfa holds the tokens "ja", "nein" or "" whatever the report language. Risk is empty
    /// when no risk applies.
    /// </summary>
    internal sealed record SignIn(DateTime Time, string Upn, string Name, string App, string Client, string Ip, string City, string Country, string Code, string Result, string Reason, string Risk, string Mfa);

    /// <summary>
    /// LastSignIn is the later of the interactive and non-interactive sign-in times, and it stays
    /// null without sign-in activity data.
    /// </summary>
    private sealed record UserInfo(string Id, string Upn, string Name, bool Enabled, string Type, DateTime? Created, DateTime? LastSignIn);

    private TenantChecker(IGraph g, TenantCheckOptions opt, IProgress<string>? progress, CancellationToken ct)
    {
        _g = g;
        _opt = opt;
        _progress = progress;
        _ct = ct;
        // The report carries the window length so that rendering can state the period analysed.
        _r = new TenantReport { Days = opt.Days };
        _since = DateTime.UtcNow.AddDays(-opt.Days);
    }

    /// <param name="graph">Microsoft-Graph-Zugriff (im Live-Betrieb ein <see cref="GraphClient"/>).</param>
    /// <param name="opt">Optionen des Scans.</param>
    /// <param name="signedInAs">Angemeldetes Konto, nur für den Bericht.</param>
    /// <param name="progress">Fortschrittsmeldungen.</param>
    /// <param name="ct">Abbruch.</param>
    public static async Task<TenantReport> RunAsync(IGraph graph, TenantCheckOptions opt, string signedInAs, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var c = new TenantChecker(graph, opt, progress, ct);
        // Only stored for the report; no step reads it.
        c._r.SignedInAs = signedInAs;

        // The order of steps matters. Organization sets the home countries and the premium flag
        // before sign-ins and audits. Users and Roles fill _users and _adminRolesByUpn before MFA,
        // audits and apps read them. Each step's partial output stays in the report even if it
        // fails midway.
        await c.Step(Lang.Choose("Organisation", "Organization"), c.OrganizationAsync);
        await c.Step(Lang.Choose("Benutzer", "Users"), c.UsersAsync);
        await c.Step(Lang.Choose("Admin-Rollen", "Admin roles"), c.RolesAsync);
        // The literal "MFA" serves both languages and matches the area constant inside MfaAsync,
        // so skip messages and findings use the same name.
        await c.Step("MFA", c.MfaAsync);
        await c.Step(Lang.Choose("Richtlinien", "Policies"), c.PoliciesAsync);
        await c.Step(Lang.Choose("Anmeldungen", "Sign-ins"), c.SignInsAsync);
        // AreaAudit is passed as the step name so that progress and skip messages match the area
        // of the audit findings.
        await c.Step(AreaAudit, c.DirectoryAuditsAsync);
        await c.Step(Lang.Choose("Apps und Zustimmungen", "Apps and consents"), c.AppsAsync);
        return c._r;
    }

    /// <summary>
    /// Runs only the sign-in analysis on a prepared list. It passes a null graph because
    /// AnalyzeSignIns makes no Graph calls. _users stays empty, so every UPN counts as known. For
    /// example, with no home countries in the options and country "DE", the home list becomes
    /// ["DE"].
    /// </summary>
    internal static TenantReport AnalyzeForTest(List<SignIn> signIns, TenantCheckOptions opt, string country)
    {
        var c = new TenantChecker(null!, opt, null, default);
        c._r.Country = country;
        // The same rule as in OrganizationAsync: without a country there are no home countries.
        c._r.HomeCountries = opt.HomeCountries.Count > 0 ? opt.HomeCountries : country.Length > 0 ? [country] : [];
        c.AnalyzeSignIns(signIns);
        return c._r;
    }

    /// <summary>
    /// This is a property, so it follows the current language on each read. DirectoryAuditsAsync
    /// reads it once into a local so its findings and its regrouping use the same string.
    /// </summary>
    private static string AreaAudit => Lang.Choose("Überwachungsprotokoll", "Audit log");

    private static string AreaApps => "Apps";

    private async Task SignInsAsync()
    {
        // Asks Graph for sign-ins created since _since and stops after MaxSignIns records. The ISO
        // value carries a literal Z, which is valid because _since is UTC.
        var raw = await _g.GetAllAsync("v1.0/auditLogs/signIns?$filter=createdDateTime ge " + Iso(_since) + "&$top=1000", _opt.MaxSignIns, _ct);
        // The records are converted before the cap test. ToSignIn does not fail on missing fields,
        // because every read falls back to an empty string or DateTime.MinValue.
        var all = raw.Select(ToSignIn).ToList();
        // Reaching the cap means older sign-ins in the window may be missing. For example, a cap
        // of 5,000 and 5,000 results adds a skipped note while still analysing those 5,000.
        if (raw.Count >= _opt.MaxSignIns)
        {
            _r.Skipped.Add(Lang.Choose(
                "Anmeldungen: nur die neuesten " + _opt.MaxSignIns.ToString("N0", Lang.Culture) + " ausgewertet.",
                "Sign-ins: only the latest " + _opt.MaxSignIns.ToString("N0", Lang.Culture) + " analysed."));
        }

        AnalyzeSignIns(all);
    }

    internal static SignIn ToSignIn(JsonElement s)
    {
        // errorCode is a JSON number, which ReadString returns as its raw text, for example
        // "50126". A missing code becomes "0" and so counts as a successful sign-in.
        var code = ReadString(s, "status.errorCode");
        if (code.Length == 0) code = "0";
        string result, reason;
        if (code == "0")
        {
            result = "ok";
            reason = "";
        }
        else
        {
            // A non-zero code that is absent from the table counts as a failure and keeps Graph's
            // own failureReason as its text.
            var entry = Reasons.GetValueOrDefault(code, (Result: "fail", Text: ReadString(s, "status.failureReason")));
            result = entry.Result;
            reason = entry.Text;
        }

        var risk = ReadString(s, "riskLevelAggregated");
        // These aggregated values carry no usable risk, so they are cleared. riskState "atRisk"
        // then supplies a localised label only when no risk level remains.
        if (risk is "none" or "hidden" or "unknownFutureValue") risk = "";

        if (risk.Length == 0 && ReadString(s, "riskState") == "atRisk") risk = Lang.Choose("gefährdet", "at risk");

        // Only these two requirement values produce a token. Anything else leaves Mfa empty, and
        // rule 8 of AnalyzeSignIns ignores such sign-ins.
        var amr = ReadString(s, "authenticationRequirement") switch
        {
            "multiFactorAuthentication" => "ja",
            "singleFactorAuthentication" => "nein",
            _ => "",
        };

        // A missing timestamp becomes DateTime.MinValue so the record can always be built.
        return new SignIn(
            ReadDate(s, "createdDateTime") ?? DateTime.MinValue,
            ReadString(s, "userPrincipalName").ToLowerInvariant(),
            ReadString(s, "userDisplayName"),
            ReadString(s, "appDisplayName"),
            ReadString(s, "clientAppUsed"),
            ReadString(s, "ipAddress"),
            ReadString(s, "location.city"),
            ReadString(s, "location.countryOrRegion").ToUpperInvariant(),
            code, result, reason, risk, amr);
    }

    /// <summary>
    /// Evaluates ten rule groups over one list and then appends two tables. It reads HomeCountries,
    /// _users and the options but makes no Graph calls, which is why AnalyzeForTest can use it
    /// directly. Each rule goes through Find, so a rule that matches nothing adds no finding.
    /// </summary>
    internal void AnalyzeSignIns(List<SignIn> all)
    {
        // Sign-ins with Result "int" land in neither list. They appear in the interruption count,
        // in rule 2, which scans all sign-ins, and in the per-user table.
        var ok = all.Where(s => s.Result == "ok").ToList();
        var fail = all.Where(s => s.Result == "fail").ToList();

        // Figures use the culture's group separator, while table cells later use invariant digits.
        string N(int v) => v.ToString("N0", Lang.Culture);
        var interrupted = all.Count(s => s.Result == "int");
        _r.Figures[TenantFigure.SignIns] = Lang.Choose(
            N(all.Count) + " in " + _opt.Days + " Tagen (" + N(ok.Count) + " erfolgreich, " + N(fail.Count) + " fehlgeschlagen, " + N(interrupted) + " Unterbrechungen)",
            N(all.Count) + " in " + _opt.Days + " days (" + N(ok.Count) + " successful, " + N(fail.Count) + " failed, " + N(interrupted) + " interrupted)");

        string noName = Lang.Choose("(ohne Benutzernamen)", "(no username)");
        // A sign-in is labelled "Name (upn)", or the bare UPN when the name is missing, or the
        // placeholder when the UPN is empty. Grouping by UPN therefore gathers all nameless
        // sign-ins under one placeholder label.
        string WhoOf(SignIn s) => s.Upn.Length > 0 ? s.Name.Length > 0 ? s.Name + " (" + s.Upn + ")" : s.Upn : noName;
        // Null rather than empty when no users were loaded. Rule 6 then keeps every account, and
        // rule 10 flags only code 50034 instead of every UPN that is missing from the user list.
        var known = _users.Count > 0 ? _users.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase) : null;

        // 1. Anmeldeversuche, die Entra ID Protection als Risiko erkannt hat
        Find(Severity.Kritisch, Lang.Choose("Anmeldungen", "Sign-ins"),
            Lang.Choose("Anmeldungen mit erkanntem Risiko (Microsoft Entra ID Protection)", "Sign-ins with detected risk (Microsoft Entra ID Protection)"),
            all.Where(s => s.Risk.Length > 0).Select(s => WhoOf(s) + ": " + s.Risk + ", " + Local(s.Time) + ", " + s.Ip + " " + s.Country),
            Lang.Choose("Sofort prüfen; bei Verdacht Kennwort zurücksetzen und alle Sitzungen widerrufen.", "Check immediately; if in doubt, reset the password and revoke all sessions."));

        // 2. Kennwort richtig, aber MFA-Abfrage (50074/50076) aus einem fremden Land
        var okFrom = ok.Select(s => (s.Upn, s.Ip)).ToHashSet();
        // The home list is compared with the case-sensitive List.Contains, which works because
        // sign-in countries and home countries are both uppercased. An empty list silences every
        // rule that needs a foreign country.
        var home = _r.HomeCountries;
        Find(Severity.Hoch, Lang.Choose("Anmeldungen", "Sign-ins"),
            Lang.Choose("Kennwort richtig, aber an MFA gescheitert (aus dem Ausland)", "Correct password, but MFA failed (from abroad)"),
            all.Where(s => (s.Code == "500121" || ((s.Code == "50074" || s.Code == "50076") && !okFrom.Contains((s.Upn, s.Ip))))
                          && home.Count > 0 && s.Country.Length > 0 && !home.Contains(s.Country))
               .GroupBy(s => s.Upn)
               .Select(g =>
               {
                   // Distinct keeps the order in which countries were first seen.
                   var countries = string.Join(", ", g.Select(x => x.Country).Distinct());
                   return Lang.Choose(WhoOf(g.First()) + ": " + g.Count() + "× aus " + countries, WhoOf(g.First()) + ": " + g.Count() + "× from " + countries);
               }),
            Lang.Choose("Das Kennwort ist sehr wahrscheinlich bekannt. Kennwort sofort ändern, Sitzungen widerrufen, Anmeldemethoden prüfen.", "The password is very likely known. Change it immediately, revoke sessions, check authentication methods."));

        // 3. Erfolgreiche Anmeldung außerhalb der im Scan angegebenen Heimatländer
        if (home.Count > 0)
        {
            // The joined list also appears in the finding title, so each set of home countries
            // produces its own title.
            var list = string.Join(", ", home);
            // Groups are keyed by UPN and country. The IP shown comes from the group's first
            // sign-in, while the time is the group's latest, so the two values can come from
            // different records.
            Find(Severity.Hoch, Lang.Choose("Anmeldungen", "Sign-ins"),
                Lang.Choose("Erfolgreiche Anmeldungen außerhalb von " + list, "Successful sign-ins outside " + list),
                ok.Where(s => s.Country.Length > 0 && !home.Contains(s.Country))
                  .GroupBy(s => (s.Upn, s.Country))
                  .Select(g => Lang.Choose(WhoOf(g.First()) + ": " + g.Key.Country + " (" + g.Count() + "×, zuletzt " + Local(g.Max(x => x.Time)) + ", IP " + g.First().Ip + ")", WhoOf(g.First()) + ": " + g.Key.Country + " (" + g.Count() + "×, last " + Local(g.Max(x => x.Time)) + ", IP " + g.First().Ip + ")")),
                Lang.Choose("Mit den Benutzern abklären (Urlaub, Dienstreise, VPN?). Unerklärliche Anmeldungen sofort melden.", "Confirm with the users (holiday, business trip, VPN?). Report unexplained sign-ins immediately."));
            // Failures abroad are grouped by country alone, busiest first, for example "US (40×)",
            // because one list of countries without accounts is enough for this informational
            // finding.
            Find(Severity.Info, Lang.Choose("Anmeldungen", "Sign-ins"),
                Lang.Choose("Fehlgeschlagene Anmeldeversuche aus dem Ausland", "Failed sign-ins from abroad"),
                fail.Where(s => s.Country.Length > 0 && !home.Contains(s.Country))
                    .GroupBy(s => s.Country).OrderByDescending(g => g.Count())
                    .Select(g => $"{g.Key} ({g.Count()}×)"),
                Lang.Choose("Üblich als Hintergrundrauschen. Auffällig, wenn sich Versuche auf wenige Konten häufen.", "Common background noise. Suspicious when attempts concentrate on a few accounts."));
        }

        // 4. IPs mit vielen Fehlversuchen gegen mehrere Konten (Kennwort-Spray)
        Find(Severity.Hoch, Lang.Choose("Anmeldungen", "Sign-ins"),
            Lang.Choose("IP-Adressen mit Fehlversuchen gegen mehrere Konten (Kennwort-Spray)", "IP addresses with failed sign-ins against several accounts (password spray)"),
            fail.Where(s => s.Ip.Length > 0).GroupBy(s => s.Ip)
                .Where(g => g.Select(x => x.Upn).Distinct().Count() >= 3)
                .OrderByDescending(g => g.Count())
                .Select(g => Lang.Choose(g.Key + " (" + g.First().Country + "): " + g.Count() + " Versuche, " + g.Select(x => x.Upn).Distinct().Count() + " Konten", g.Key + " (" + g.First().Country + "): " + g.Count() + " attempts, " + g.Select(x => x.Upn).Distinct().Count() + " accounts")),
            Lang.Choose("IP im bedingten Zugriff bzw. in den benannten Orten sperren; betroffene Konten auf MFA prüfen.", "Block the IP in Conditional Access or named locations; check affected accounts for MFA."));

        // Keeps IPs with at least five failures of any code, together with their counts, and
        // leaves out empty IPs. The spray rule above works differently: it needs at least three
        // distinct UPNs per IP, and an empty UPN counts as one of them.
        var failIps = fail.Where(s => s.Ip.Length > 0).GroupBy(s => s.Ip).Where(g => g.Count() >= 5).ToDictionary(g => g.Key, g => g.Count());
        // Nothing is foreign without home countries or when the sign-in has no country.
        bool Foreign(SignIn s) => home.Count > 0 && s.Country.Length > 0 && !home.Contains(s.Country);

        // 5. Erfolgreicher Anmeldeversuch dessen IP zuvor viele fehlgeschlagene hatte (Spray-Erfolg)
        var succIp = ok.Where(s => failIps.ContainsKey(s.Ip)).GroupBy(s => (s.Upn, s.Ip)).ToList();
        // Each (UPN, IP) group whose IP is in failIps goes to exactly one of two findings, because
        // the condition below is the exact negation of this one. This one is chosen when the
        // group's first sign-in is foreign, or when there are no home countries and the IP has at
        // least 10 failures. Examples: home ["DE"], success from DE after 12 failures gives
        // Mittel; no home countries and 12 failures gives Hoch; no home countries and 6 failures
        // gives Mittel.
        Find(Severity.Hoch, Lang.Choose("Anmeldungen", "Sign-ins"),
            Lang.Choose("Erfolgreiche Anmeldung aus dem Ausland von einer IP mit vielen Fehlversuchen", "Successful sign-in from abroad from an IP with many failed sign-ins"),
            succIp.Where(g => Foreign(g.First()) || (failIps[g.Key.Ip] >= 10 && home.Count == 0)).Select(g => Lang.Choose(WhoOf(g.First()) + " von " + g.Key.Ip + " (" + g.First().Country + "), vorher " + failIps[g.Key.Ip] + " Fehlversuche", WhoOf(g.First()) + " from " + g.Key.Ip + " (" + g.First().Country + "), " + failIps[g.Key.Ip] + " failed sign-ins before")),
            Lang.Choose("Konto wahrscheinlich übernommen: Kennwort ändern, Sitzungen widerrufen, Anmeldemethoden und Posteingangsregeln prüfen.", "Account probably compromised: change the password, revoke sessions, check authentication methods and inbox rules."));
        // This finding takes the groups the previous finding rejected and shows the same failure
        // count from failIps.
        Find(Severity.Mittel, Lang.Choose("Anmeldungen", "Sign-ins"),
            Lang.Choose("Erfolgreiche Anmeldung nach vielen Fehlversuchen von derselben IP", "Successful sign-in after many failed sign-ins from the same IP"),
            succIp.Where(g => !Foreign(g.First()) && (failIps[g.Key.Ip] < 10 || home.Count != 0)).Select(g => Lang.Choose(WhoOf(g.First()) + " von " + g.Key.Ip + " (" + g.First().Country + "), vorher " + failIps[g.Key.Ip] + " Fehlversuche", WhoOf(g.First()) + " from " + g.Key.Ip + " (" + g.First().Country + "), " + failIps[g.Key.Ip] + " failed sign-ins before")),
            Lang.Choose("Meist der Benutzer selbst (Tippfehler, altes Kennwort auf einem Gerät). Mit dem Benutzer abklären.", "Usually the user (typo, old password on a device). Confirm with the user."));

        // 6. Viele Fehlversuche gegen dasselbe Konto mit falschem Kennwort (ab 10)
        bool userOk(SignIn s) => known == null || known.Contains(s.Upn);
        // Counts only code 50126. When a user list exists, userOk keeps only known UPNs, so
        // guessed names do not reach this rule. A UPN needs at least 10 such failures, busiest
        // first. The distinct IP count treats an empty IP as one address.
        Find(Severity.Hoch, Lang.Choose("Anmeldungen", "Sign-ins"),
            Lang.Choose("Viele Fehlversuche mit falschem Kennwort (ab 10)", "Many failed sign-ins with wrong password (10 or more)"),
            fail.Where(s => s.Code == "50126" && userOk(s)).GroupBy(s => s.Upn)
                .Where(g => g.Count() >= 10).OrderByDescending(g => g.Count())
                .Select(g => Lang.Choose(WhoOf(g.First()) + ": " + g.Count() + "× von " + g.Select(x => x.Ip).Distinct().Count() + " IP(s)", WhoOf(g.First()) + ": " + g.Count() + "× from " + g.Select(x => x.Ip).Distinct().Count() + " IP(s)")),
            Lang.Choose("Mit dem Benutzer klären. Kommen die Versuche von fremden IP-Adressen, wird das Konto angegriffen: MFA prüfen, ggf. Kennwort ändern.", "Confirm with the user. If the attempts come from unknown IP addresses, the account is under attack: check MFA, change the password if needed."));

        // 7. Erfolgreiche Nutzung veralteter Anmeldeverfahren (umgeht MFA)
        Find(Severity.Hoch, Lang.Choose("Anmeldungen", "Sign-ins"),
            Lang.Choose("Erfolgreiche Anmeldungen über veraltete Verfahren (ohne MFA möglich)", "Successful sign-ins with legacy authentication (possible without MFA)"),
            ok.Where(s => LegacyClients.Contains(s.Client)).Select(s => WhoOf(s) + " (" + s.Client + ")"),
            Lang.Choose("POP, IMAP, SMTP-Auth, ActiveSync abschalten bzw. Geräte umstellen.", "Turn off POP, IMAP, SMTP AUTH, ActiveSync or move devices to modern authentication."));
        // Legacy failures are grouped by client name only. In the three rules below, rule 8 counts
        // only sign-ins whose Mfa token is "nein". Rule 9 lists each account with code 50053 once,
        // since Find removes duplicates. Rule 10 stops at the first 30 distinct names, and Find
        // drops an empty UPN.
        Find(Severity.Info, Lang.Choose("Anmeldungen", "Sign-ins"),
            Lang.Choose("Versuche über veraltete Verfahren", "Legacy authentication attempts"),
            fail.Where(s => LegacyClients.Contains(s.Client)).GroupBy(s => s.Client)
                .Select(g => $"{g.Key} ({g.Count()}×)"),
            Lang.Choose("Angreifer nutzen veraltete Verfahren, um MFA zu umgehen. Abschalten, wo nicht gebraucht.", "Attackers use legacy authentication to bypass MFA. Turn it off where not needed."));

        // 8. Erfolgreiche Anmeldungen ohne MFA
        Find(Severity.Mittel, Lang.Choose("Anmeldungen", "Sign-ins"),
            Lang.Choose("Erfolgreiche Anmeldungen nur mit Kennwort (ohne MFA)", "Successful sign-ins with password only (no MFA)"),
            ok.Where(s => s.Mfa == "nein").GroupBy(s => s.Upn).OrderByDescending(g => g.Count())
                .Select(g => $"{WhoOf(g.First())} ({g.Count()}×)"),
            Lang.Choose("MFA für alle Benutzer erzwingen (Sicherheitsstandards oder bedingter Zugriff).", "Enforce MFA for all users (security defaults or Conditional Access)."));

        // 9. Gesperrte Konten (Smart Lockout)
        Find(Severity.Mittel, Lang.Choose("Anmeldungen", "Sign-ins"),
            Lang.Choose("Konten wegen Fehlversuchen gesperrt", "Accounts locked due to failed sign-ins"),
            fail.Where(s => s.Code == "50053").Select(WhoOf),
            Lang.Choose("Smart Lockout hat gegriffen. Prüfen, ob der Benutzer selbst oder ein Angreifer die Versuche gemacht hat.", "Smart lockout took effect. Check whether the user or an attacker made the attempts."));

        // 10. Anmeldeversuche mit unbekannten Benutzernamen (Benutzeraufzählung)
        Find(Severity.Info, Lang.Choose("Anmeldungen", "Sign-ins"),
            Lang.Choose("Anmeldeversuche mit unbekannten Benutzernamen", "Sign-in attempts with unknown usernames"),
            fail.Where(s => s.Code == "50034" || (known != null && !known.Contains(s.Upn))).Select(s => s.Upn).Distinct().Take(30),
            Lang.Choose("Typisch für automatisierte Angriffe (Ausprobieren von Adressen). Kein Handlungsbedarf, solange MFA aktiv ist.", "Typical of automated attacks (guessing addresses). No action required as long as MFA is on."));

        // Tabellen
        var table = new TenantTable
        {
            Title = Lang.Choose("IP-Adressen mit den meisten Fehlversuchen", "IP addresses with the most failed sign-ins"),
            Columns = Lang.En
                ? ["IP address", "Failed sign-ins", "Country", "City", "Accounts"]
                : ["IP-Adresse", "Fehlversuche", "Land", "Ort", "Konten"],
        };
        // Shows the 25 IPs with the most failures. Country and city come from each group's first
        // failure. The account cell lists at most 10 distinct names and uses the placeholder for
        // an empty UPN.
        foreach (var g in fail.Where(s => s.Ip.Length > 0).GroupBy(s => s.Ip).OrderByDescending(g => g.Count()).Take(25))
        {
            table.Rows.Add([g.Key, g.Count().ToString(CultureInfo.InvariantCulture), g.First().Country, g.First().City,
                string.Join(", ", g.Select(x => x.Upn.Length > 0 ? x.Upn : noName).Distinct().Take(10))]);
        }

        // This table is added only when it has rows. The per-user table below is added even when
        // there are no sign-ins.
        if (table.Rows.Count > 0) _r.Tables.Add(table);

        var perUser = new TenantTable
        {
            Title = Lang.Choose($"Anmeldungen je Benutzer ({_opt.Days} Tage)", $"Sign-ins per user ({_opt.Days} days)"),
            Columns = Lang.En
                ? ["User", "Successful", "Failed", "Countries", "IP addresses", "Last successful"]
                : ["Benutzer", "Erfolgreich", "Fehlgeschlagen", "Länder", "IP-Adressen", "Letzte erfolgreiche"],
        };
        // One row per UPN, sorted by UPN, with all nameless sign-ins merged into one placeholder
        // row.
        foreach (var g in all.GroupBy(s => s.Upn).OrderBy(g => g.Key))
        {
            // The nullable Max gives null for a user with only failures or interruptions, which
            // Local turns into an empty cell instead of Max throwing on an empty sequence.
            perUser.Rows.Add([
                WhoOf(g.First()),
                g.Count(s => s.Result == "ok") .ToString(CultureInfo.InvariantCulture),
                g.Count(s => s.Result == "fail") .ToString(CultureInfo.InvariantCulture),
                string.Join(", ", g.Select(s => s.Country).Where(c => c.Length > 0).Distinct()),
                g.Select(s => s.Ip).Distinct().Count() .ToString(CultureInfo.InvariantCulture),
                Local(g.Where(s => s.Result == "ok").Max(s => (DateTime?)s.Time)),
            ]);
        }

        _r.Tables.Add(perUser);
    }

    private async Task DirectoryAuditsAsync()
    {
        // Fetches directory audit entries since _since, stopping after 20,000 records.
        var raw = await _g.GetAllAsync("v1.0/auditLogs/directoryAudits?$filter=activityDateTime ge " + Iso(_since) + "&$top=999", 20000, _ct);
        var audit = new TenantTable
        {
            Title = Lang.Choose($"Wichtige Änderungen im Überwachungsprotokoll ({_opt.Days} Tage)", $"Important changes in the audit log ({_opt.Days} days)"),
            Columns = Lang.En ? ["Time", "Action", "By", "Target", "Result"] : ["Zeit", "Aktion", "Durch", "Ziel", "Ergebnis"],
            Note = _r.HasPremium == false
                ? Lang.Choose("Ohne Entra ID P1 bewahrt Microsoft das Protokoll nur 7 Tage auf.", "Without Entra ID P1, Microsoft keeps the log for only 7 days.")
                : null,
        };

        var area = AreaAudit;
        // Sorted newest first, so both the table and each finding's affected list run from recent
        // to old. Entries without a parseable date sort last, because a null compares below every
        // date.
        foreach (var a in raw.OrderByDescending(a => ReadDate(a, "activityDateTime")))
        {
            var act = ReadString(a, "activityDisplayName");
            // AuditRules is an array of value tuples, so FirstOrDefault returns a default tuple
            // whose Act is null when nothing matches, and that null test skips unlisted
            // activities. Names match ignoring case, and the first matching rule wins.
            var rule = AuditRules.FirstOrDefault(r => r.Act.Equals(act, StringComparison.OrdinalIgnoreCase));
            if (rule.Act == null) continue;

            // The initiator is the user's UPN, or the app's display name when no UPN is present,
            // and it can be empty when neither exists.
            var who = ReadString(a, "initiatedBy.user.userPrincipalName");
            if (who.Length == 0) who = ReadString(a, "initiatedBy.app.displayName");
            var ip = ReadString(a, "initiatedBy.user.ipAddress");
            // Each target resource contributes its UPN or, failing that, its display name, and
            // empty entries are dropped before joining.
            var target = string.Join(", ", ReadArray(a, "targetResources").Select(t => ReadString(t, "userPrincipalName") is { Length: > 0 } u ? u : ReadString(t, "displayName")).Where(x => x.Length > 0));
            var time = Local(ReadDate(a, "activityDateTime"));
            var title = Lang.Choose(rule.Title, rule.TitleEn);

            // The result cell shows "ok" for success and Graph's raw value otherwise.
            audit.Rows.Add([time, title, who + (ip.Length > 0 ? " (" + ip + ")" : ""), target, ReadString(a, "result") == "success" ? "ok" : ReadString(a, "result")]);

            var sev = rule.Severity;
            if (act.Equals("Consent to application", StringComparison.OrdinalIgnoreCase))
            {
                // An initiator counts as admin only if RolesAsync recorded a privileged role for
                // that exact UPN. Consents made by an app, or recorded while the roles step was
                // skipped, are therefore graded Hoch and titled "by user". Example: a consent by a
                // Global Administrator's UPN gives Mittel, titled "by admin".
                var byAdmin = _adminRolesByUpn.ContainsKey(who);
                sev = byAdmin ? Severity.Mittel : Severity.Hoch;
                title = byAdmin ? Lang.Choose("Zustimmung zu einer App (durch Admin)", "Consent to an app (by admin)") : Lang.Choose("Zustimmung zu einer App (durch Benutzer)", "Consent to an app (by user)");
            }

            // Each audit entry adds its own finding here; they are regrouped after the loop.
            Find(sev, area, title, new[] { Lang.Choose($"{time}: {target} (durch {who})", $"{time}: {target} (by {who})") }, Lang.Choose(rule.Advice, rule.AdviceEn));
        }

        // Gruppieren: Mehrfachnennungen zu einem Fund
        var grouped = _r.Findings.Where(f => f.Area == area)
            .GroupBy(f => f.Title)
            .Select(g => g.First() with { Affected = g.SelectMany(x => x.Affected).ToList() })
            .ToList();
        // Findings of this area are regrouped by title. Each group keeps its first finding's
        // severity and advice and concatenates the affected lists in order. The grouped findings
        // replace the originals at the end of Findings. Rules that share a title, such as the two
        // password-reset activities, merge into one finding, while the two consent titles stay
        // separate.
        _r.Findings.RemoveAll(f => f.Area == area);
        _r.Findings.AddRange(grouped);

        if (audit.Rows.Count > 0) _r.Tables.Add(audit);
    }

    private async Task AppsAsync()
    {
        // Fetches up to 10,000 delegated grants and groups them by clientId, so each client app
        // becomes one table row however many grants it holds.
        var grants = await _g.GetAllAsync("v1.0/oauth2PermissionGrants?$top=999", 10000, _ct);
        // Shared by the delegated loop and the application-permission loop, so each service
        // principal is fetched from Graph only once per scan.
        var spCache = new Dictionary<string, JsonElement>();
        // Maps user object ids to UPNs to name consenting users. It is empty when the users step
        // was skipped, and raw ids are shown then.
        var userById = _users.Values.ToDictionary(u => u.Id, u => u.Upn);
        var area = AreaApps;

        async Task<JsonElement> GetSpAsync(string id)
        {
            if (!spCache.TryGetValue(id, out var cached))
            {
                // The first request for an id always goes to Graph; later requests for the same id
                // reuse the stored element.
                spCache[id] = cached = await _g.GetAsync("v1.0/servicePrincipals/" + id + "?$select=id,appId,displayName,appOwnerOrganizationId,publisherName,verifiedPublisher,appRoles", _ct);
            }

            return cached;
        }

        var scopes = new TenantTable
        {
            Title = Lang.Choose("Apps mit Zugriff auf Benutzerdaten (delegiert)", "Apps with access to user data (delegated)"),
            Columns = Lang.En ? ["App", "Publisher", "Consent", "Permissions"] : ["App", "Herausgeber", "Zustimmung", "Rechte"],
        };

        foreach (var grp in grants.GroupBy(x => ReadString(x, "clientId")))
        {
            var c = await GetSpAsync(grp.Key);
            var name = ReadString(c, "displayName");
            var msOwned = ReadString(c, "appOwnerOrganizationId") == MicrosoftTenant;
            // The publisher is shown as "Microsoft" for Microsoft-owned apps, then as the verified
            // publisher name marked verified, then as publisherName marked unverified, and
            // otherwise as unknown.
            var pub = msOwned ? "Microsoft" : (ReadString(c, "verifiedPublisher.displayName") is { Length: > 0 } p ? p + Lang.Choose(" (überprüft)", " (verified)") : (ReadString(c, "publisherName") is { Length: > 0 } pn ? pn + Lang.Choose(" (nicht überprüft)", " (unverified)") : Lang.Choose("unbekannt", "unknown")));
            // Scope strings are space-separated; the scopes of all grants of the app are merged
            // without duplicates.
            var scp = grp.SelectMany(x => ReadString(x, "scope").Split(' ', StringSplitOptions.RemoveEmptyEntries)).Distinct().ToList();
            var named = grp.Where(x => ReadString(x, "consentType") == "Principal").Select(x => userById.GetValueOrDefault(ReadString(x, "principalId"), ReadString(x, "principalId"))).ToList();
            var who = string.Join(", ", named.Take(5));
            var consent = named.Count > 0 ? Lang.Choose($"{named.Count} Benutzer: {who}", $"{named.Count} user(s): {who}") : Lang.Choose("Admin (alle Benutzer)", "Admin (all users)");
            scopes.Rows.Add([name, pub, consent, string.Join(" ", scp)]);

            // Microsoft-owned apps stay in the table but never produce a finding.
            if (msOwned) continue;

            // The branches below are tried in order: abused app name, then risky scopes with user
            // consent, then admin scopes, then risky scopes with admin consent only. The first
            // match wins, so an app gets at most one finding here. Example: an unverified app with
            // Mail.Read from one user gives Hoch, and a verified one gives Mittel.
            // Directory.ReadWrite.All with admin consent only reaches the admin branch.
            var risky = scp.Where(s => RiskyScopes.Contains(s, StringComparer.OrdinalIgnoreCase)).ToList();
            var admin = scp.Where(s => AdminScopes.Contains(s, StringComparer.OrdinalIgnoreCase)).ToList();
            // A publisher counts as verified when verifiedPublisher.displayName is present, the
            // same test that adds "(verified)" to the publisher text above.
            var verified = ReadString(c, "verifiedPublisher.displayName").Length > 0;

            if (AbusedApps.Any(a => name.Contains(a, StringComparison.OrdinalIgnoreCase)))
            {
                Find(Severity.Kritisch, area, Lang.Choose("App, die bei Kontoübernahmen häufig zum Abziehen von Postfächern genutzt wird", "App often used to exfiltrate mailboxes after account takeovers"), new[] { name + ": " + consent }, Lang.Choose("Zustimmung sofort entfernen, betroffene Konten als übernommen behandeln.", "Remove consent immediately and treat affected accounts as compromised."));
            }
            else if (risky.Count > 0 && named.Count > 0)
            {
                Find(verified ? Severity.Mittel : Severity.Hoch, area,
                    verified ? Lang.Choose("Benutzer haben Apps überprüfter Herausgeber Zugriff auf Mails oder Dateien gegeben", "Users granted apps from verified publishers access to mail or files") : Lang.Choose("Benutzer haben einer App ohne überprüften Herausgeber Zugriff auf Mails oder Dateien gegeben", "Users granted an app without a verified publisher access to mail or files"),
                    new[] { $"{name} ({pub}): {string.Join(" ", risky)} – {consent}" }, verified ? Lang.Choose("Mit den Benutzern abklären, ob die App (z. B. Mail-Programm, Postfach-Import) gewollt ist.", "Confirm with the users that the app (e.g. mail client, mailbox import) is intended.") : Lang.Choose("Prüfen, ob die App gewollt ist; sonst Zustimmung entfernen (Unternehmens-Apps → Berechtigungen) und Konto prüfen.", "Check whether the app is intended; otherwise remove consent (Enterprise applications → Permissions) and check the account."));
            }
            else if (admin.Count > 0)
            {
                Find(Severity.Mittel, area, Lang.Choose("Apps dürfen für alle Benutzer Apps, Zustimmungen oder Rollen verwalten (Admin-Zustimmung)", "Apps can manage apps, consents or roles for all users (admin consent)"), new[] { $"{name} ({pub}): {string.Join(" ", admin)}" }, Lang.Choose("Wirkt nur mit den Rollen des jeweils angemeldeten Kontos, ist aber ein Weg zur Rechteausweitung. Nicht mehr benötigte Rechte entfernen (Unternehmens-Apps → Berechtigungen).", "Only effective with the roles of the signed-in account, but a path to privilege escalation. Remove permissions no longer needed (Enterprise applications → Permissions)."));
            }
            else if (risky.Count > 0)
            {
                Find(Severity.Info, area, Lang.Choose("Fremde Apps mit weitreichenden Rechten (Admin-Zustimmung)", "Third-party apps with broad permissions (admin consent)"), new[] { $"{name} ({pub}): {string.Join(" ", risky)}" }, Lang.Choose("Gelegentlich prüfen, ob die App noch gebraucht wird.", "Check occasionally whether the app is still needed."));
            }
        }

        // The delegated table is added only when grants exist; its rows include Microsoft apps.
        if (scopes.Rows.Count > 0) _r.Tables.Add(scopes);

        // Anwendungsrechte des Microsoft-Graph und von Exchange Online – für Hintergrund-Apps ohne Benutzer
        var appTable = new TenantTable
        {
            Title = Lang.Choose("Apps mit Anwendungsrechten (ohne Benutzer)", "Apps with application permissions (no user)"),
            Columns = Lang.En ? ["App", "Publisher", "Service", "Permission", "Since"] : ["App", "Herausgeber", "Dienst", "Recht", "Seit"],
        };
        // Checks application permissions granted on two resource apps. The fixed appIds are paired
        // with the labels written into the Service column.
        foreach (var (appId, target) in new[] { ("00000003-0000-0000-c000-000000000000", "Microsoft Graph"), ("00000002-0000-0ff1-ce00-000000000000", "Exchange Online") })
        {
            // Looks up the resource's service principal, asking for one record. When it is
            // missing, that resource is skipped.
            var sp = (await _g.GetAllAsync($"v1.0/servicePrincipals?$filter=appId eq '{appId}'&$select=id,appRoles", 1, _ct)).FirstOrDefault();
            if (sp.ValueKind != JsonValueKind.Object) continue;

            // Maps each app role id to its permission value, such as "Mail.Read", so assignments
            // can be named.
            var roles = ReadArray(sp, "appRoles").ToDictionary(r => ReadString(r, "id"), r => ReadString(r, "value"));
            // Each assignment's principalId is the client service principal, resolved through the
            // same cache as the delegated grants.
            var assignments = await _g.GetAllAsync($"v1.0/servicePrincipals/{ReadString(sp, "id")}/appRoleAssignedTo?$top=999", 5000, _ct);
            foreach (var ra in assignments)
            {
                var owner = await GetSpAsync(ReadString(ra, "principalId"));
                var msOwned = ReadString(owner, "appOwnerOrganizationId") == MicrosoftTenant;
                // A role id missing from the resource's appRoles is shown raw; such an id never
                // matches RiskyScopes.
                var perm = roles.GetValueOrDefault(ReadString(ra, "appRoleId"), ReadString(ra, "appRoleId"));
                var principal = ReadString(ra, "principalDisplayName");
                appTable.Rows.Add([principal, msOwned ? "Microsoft" : (ReadString(owner, "verifiedPublisher.displayName") is { Length: > 0 } pv ? pv : ReadString(owner, "publisherName")), target, perm, Local(ReadDate(ra, "createdDateTime"))]);

                // Only non-Microsoft clients holding a permission listed in RiskyScopes become
                // findings; the table keeps every assignment.
                if (msOwned || !RiskyScopes.Contains(perm, StringComparer.OrdinalIgnoreCase)) continue;

                // An assignment created within the window gives Hoch with the "last N days" title.
                // An older one, or one without a date, gives Info, because comparing a null date
                // is false. Example: Days 30 and a grant 10 days old gives Hoch.
                var created = ReadDate(ra, "createdDateTime");
                Find(created >= _since ? Severity.Hoch : Severity.Info, area,
                    created >= _since ? Lang.Choose($"App erhielt in den letzten {_opt.Days} Tagen weitreichende Anwendungsrechte", $"App received broad application permissions in the last {_opt.Days} days") : Lang.Choose("Apps mit weitreichenden Anwendungsrechten", "Apps with broad application permissions"),
                    new[] { Lang.Choose($"{principal}: {perm} ({target}, seit {Local(created)})", $"{principal}: {perm} ({target}, since {Local(created)})") },
                    Lang.Choose("Anwendungsrechte gelten für alle Postfächer bzw. Dateien. Nur bekannte, benötigte Apps behalten.", "Application permissions apply to all mailboxes or files. Keep only known, required apps."));
            }
        }

        if (appTable.Rows.Count > 0) _r.Tables.Add(appTable);

        // Gleichartige Funde (Titel und Schweregrad) zu einem Fund zusammenfassen
        foreach (var dup in _r.Findings.Where(f => f.Area == area).GroupBy(f => (f.Title, f.Severity)).Where(g => g.Count() > 1).ToList())
        {
            // Findings of this area that share title and severity merge into one finding with all
            // affected items, for example one entry per app under the same title. The merged
            // finding goes to the end of Findings, and groups of one are left as they are.
            var merged = dup.First() with { Affected = dup.SelectMany(x => x.Affected).ToList() };
            // RemoveAll removes every finding equal to a member of the group before the merged one
            // is added.
            _r.Findings.RemoveAll(f => dup.Contains(f));
            _r.Findings.Add(merged);
        }
    }

    private async Task UsersAsync()
    {
        bool withActivity = true;
        List<JsonElement> users;
        try
        {
            // The first request includes signInActivity and stops after 100,000 users.
            users = await _g.GetAllAsync("v1.0/users?$select=id,displayName,userPrincipalName,accountEnabled,createdDateTime,userType,lastPasswordChangeDateTime,assignedLicenses,signInActivity&$top=999", 100000, _ct);
        }
        catch (GraphException x) when (x.IsForbidden || x.Status == 400)
        {
            // Forbidden or HTTP 400 repeats the request without signInActivity; an error in the
            // repeat reaches Step and skips the whole users step.
            withActivity = false; // signInActivity braucht Entra ID P1
            users = await _g.GetAllAsync("v1.0/users?$select=id,displayName,userPrincipalName,accountEnabled,createdDateTime,userType,lastPasswordChangeDateTime,assignedLicenses&$top=999", 100000, _ct);
        }

        var table = new TenantTable
        {
            Title = Lang.Choose("Benutzer", "Users"),
            Columns = Lang.En ? ["Name", "User principal name", "Type", "Enabled", "Created", "Password changed", "Last sign-in"] : ["Name", "Anmeldename", "Typ", "Aktiv", "Angelegt", "Kennwort geändert", "Letzte Anmeldung"],
            Note = withActivity ? null : Lang.Choose("Letzte Anmeldung nur mit Microsoft Entra ID P1 verfügbar.", "Last sign-in is only available with Microsoft Entra ID P1."),
        };

        foreach (var u in users)
        {
            // Max over nullable values ignores nulls, so a user with only a non-interactive time
            // gets that time, and a user with neither gets null.
            var last = withActivity
                ? new[] { ReadDate(u, "signInActivity.lastSignInDateTime"), ReadDate(u, "signInActivity.lastNonInteractiveSignInDateTime") }.Max()
                : null;
            var info = new UserInfo(
                ReadString(u, "id"), ReadString(u, "userPrincipalName"), ReadString(u, "displayName"),
                ReadString(u, "accountEnabled") == "true",
                ReadString(u, "userType"), ReadDate(u, "createdDateTime"), last);
            // A duplicate UPN overwrites the earlier entry while still adding a row, so the table
            // can have more rows than _users has entries.
            _users[info.Upn] = info;
            table.Rows.Add([info.Name, info.Upn, info.Type == "Guest" ? Lang.Choose("Gast", "Guest") : Lang.Choose("Mitglied", "Member"), info.Enabled ? Lang.Choose("ja", "yes") : Lang.Choose("nein", "no"),
                Local(info.Created), Local(ReadDate(u, "lastPasswordChangeDateTime")), withActivity ? Local(last) : ""]);
        }

        _r.Tables.Add(table);
        // The total comes from the raw record count, while the enabled and guest counts come from
        // _users after duplicates collapse.
        var enabledCount = _users.Values.Count(u => u.Enabled);
        var guestCount = _users.Values.Count(u => u.Type == "Guest");
        _r.Figures[TenantFigure.Users] = Lang.Choose(users.Count + " (" + enabledCount + " aktiv, " + guestCount + " Gäste)", users.Count + " (" + enabledCount + " enabled, " + guestCount + " guests)");

        var area = Lang.Choose("Benutzer", "Users");
        // A null creation date never matches the window, so such accounts are not reported as new.
        Find(Severity.Mittel, area, Lang.Choose($"Neu angelegte Konten in den letzten {_opt.Days} Tagen", $"Accounts created in the last {_opt.Days} days"), _users.Values.Where(u => u.Created >= _since).Select(u => $"{u.Name} ({u.Upn}, {Local(u.Created)})"), Lang.Choose("Prüfen, ob jedes Konto bewusst angelegt wurde. Angreifer legen gern eigene Konten als Hintertür an.", "Check that every account was created on purpose. Attackers like to create their own accounts as a backdoor."));
        Find(Severity.Info, area, Lang.Choose("Gastkonten", "Guest accounts"), _users.Values.Where(u => u.Type == "Guest").Select(u => u.Upn), Lang.Choose("Gäste regelmäßig prüfen und nicht mehr benötigte entfernen.", "Review guests regularly and remove those no longer needed."));
        if (withActivity)
        {
            // Licensed means the raw record has at least one assigned licence, matched by UPN
            // ignoring case.
            var licensed = users.Where(u => ReadArray(u, "assignedLicenses").Any()).Select(u => ReadString(u, "userPrincipalName")).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A null LastSignIn counts as no sign-in, so enabled licensed accounts that never
            // signed in are listed. The 90 days are fixed and do not depend on Days.
            Find(Severity.Info, area,
                Lang.Choose("Aktive, lizenzierte Konten ohne Anmeldung seit 90 Tagen", "Enabled, licensed accounts without sign-in for 90 days"), _users.Values.Where(u => u.Enabled && licensed.Contains(u.Upn) &&
                    (u.LastSignIn is null || u.LastSignIn < DateTime.UtcNow.AddDays(-90))).Select(u => u.Upn),
                Lang.Choose("Nicht mehr genutzte Konten deaktivieren; sie fallen bei einer Übernahme niemandem auf.", "Disable accounts no longer in use; nobody notices when they are taken over."));
        }
    }

    private async Task RolesAsync()
    {
        // Role definitions map their id to a display name, which is then checked against
        // PrivilegedRoles.
        var defs = await _g.GetAllAsync("v1.0/roleManagement/directory/roleDefinitions?$select=id,displayName,templateId", 1000, _ct);
        var defName = defs.ToDictionary(d => ReadString(d, "id"), d => ReadString(d, "displayName"));

        // Assignments are fetched with the principal expanded, so member details need no extra
        // requests.
        var assignments = await _g.GetAllAsync("v1.0/roleManagement/directory/roleAssignments?$expand=principal", 10000, _ct);
        var area = Lang.Choose("Admin-Rollen", "Admin roles");
        var roles = new TenantTable
        {
            Title = area,
            Columns = Lang.En ? ["Role", "Member", "Kind", "Status"] : ["Rolle", "Mitglied", "Art", "Status"],
        };

        var globalAdmins = new List<string>();

        foreach (var a in assignments)
        {
            // An assignment whose definition id is not known keeps the raw id as its name, which
            // then fails the privileged filter.
            var roleName = defName.GetValueOrDefault(ReadString(a, "roleDefinitionId"), ReadString(a, "roleDefinitionId"));
            if (!PrivilegedRoles.Contains(roleName)) continue;

            var principal = a.GetProperty("principal");
            // The kind is the last dot segment of the type, for example
            // "#microsoft.graph.servicePrincipal" gives "servicePrincipal".
            var kind = ReadString(principal, "@odata.type").Split('.').Last();
            var upn = ReadString(principal, "userPrincipalName");
            var name = ReadString(principal, "displayName");
            var who = upn.Length > 0 ? name + " (" + upn + ")" : name;
            // Only an explicit false counts as disabled, so principals without accountEnabled,
            // such as groups, show as enabled.
            var enabled = ReadString(principal, "accountEnabled") != "false";
            // A user counts as a guest when the UPN contains "#EXT#"; userType is not consulted
            // here.
            var isGuest = kind == "user" && upn.Contains("#EXT#");
            var isApp = kind == "servicePrincipal";

            var memberKind = kind switch
            {
                "user" => isGuest ? Lang.Choose("Gast", "Guest") : Lang.Choose("Benutzer", "User"),
                "servicePrincipal" => "App",
                "group" => Lang.Choose("Gruppe", "Group"),
                _ => kind,
            };

            roles.Rows.Add([roleName, who, memberKind, enabled ? Lang.Choose("aktiv", "enabled") : Lang.Choose("deaktiviert", "disabled")]);

            // Only principals with a UPN are recorded, so groups and apps never count as admins
            // for the MFA and consent checks. One UPN can hold several role names.
            if (upn.Length > 0)
            {
                if (!_adminRolesByUpn.TryGetValue(upn, out var list)) _adminRolesByUpn[upn] = list = new List<string>();
                list.Add(roleName);
            }

            // Enabled holders of Global Administrator are counted whatever their kind, so groups
            // and apps raise this count too.
            if (roleName == "Global Administrator" && enabled) globalAdmins.Add(who);

            if (isGuest)
                Find(Severity.Hoch, area, Lang.Choose("Gastkonto mit Admin-Rolle", "Guest account with admin role"), new[] { who + ": " + roleName }, Lang.Choose("Gäste sollten keine Admin-Rollen haben. Entfernen, wenn nicht ausdrücklich gewollt.", "Guests should not hold admin roles. Remove unless explicitly intended."));

            if (isApp)
                Find(Severity.Mittel, area, Lang.Choose("App mit Admin-Rolle", "App with admin role"), new[] { who + ": " + roleName }, Lang.Choose("Prüfen, welche App das ist und wer sie eingerichtet hat.", "Check which app this is and who set it up."));
        }

        // Rows are sorted by the role name joined with the member label, using ordinal comparison.
        roles.Rows.Sort((a, b) => string.Compare(a[0] + a[1], b[0] + b[1], StringComparison.Ordinal));
        _r.Tables.Add(roles);
        _r.Figures[Lang.Choose("Globale Administratoren", "Global Administrators")] = globalAdmins.Count.ToString(CultureInfo.InvariantCulture);

        // More than four gives a finding, exactly one gives a note, and none gives nothing.
        if (globalAdmins.Count > 4)
            Find(Severity.Mittel, area, Lang.Choose($"{globalAdmins.Count} globale Administratoren (empfohlen: 2–4)", $"{globalAdmins.Count} Global Administrators (recommended: 2–4)"), globalAdmins, Lang.Choose("Rechte auf das Nötige beschränken (z. B. Exchange-Administrator statt globalem Administrator).", "Limit permissions to what is needed (e.g. Exchange Administrator instead of Global Administrator)."));

        // Note adds the finding without affected items, since the advice concerns the tenant and
        // not a list of accounts.
        if (globalAdmins.Count == 1)
            Note(Severity.Info, area, Lang.Choose("Nur ein globaler Administrator", "Only one Global Administrator"), Lang.Choose("Ein zweites Notfallkonto (Break-Glass) mit starkem Kennwort und MFA anlegen, damit der Zugang nicht an einer Person hängt.", "Create a second emergency access (break-glass) account with a strong password and MFA so access does not depend on one person."));
    }

    private async Task MfaAsync()
    {
        const string area = "MFA";
        // Types missing from MethodNameTexts fall back to the caller's text: the last type segment
        // in the summary, or "?" in the recent list.
        string MethodName(string odataType, string fallback) =>
            MethodNameTexts.TryGetValue(odataType, out var m) ? Lang.Choose(m.De, m.En) : fallback;

        var table = new TenantTable
        {
            Title = Lang.Choose("Anmeldemethoden", "Authentication methods"),
            Columns = Lang.En ? ["User", "MFA", "Methods", "New in recent days"] : ["Benutzer", "MFA", "Methoden", "Neu in den letzten Tagen"],
        };

        var newMethods = new List<string>();

        // Only enabled non-guest accounts, sorted by UPN and capped at MaxUsersForMethods, are
        // checked, each with its own Graph request.
        var users = _users.Values.Where(u => u.Enabled && u.Type != "Guest")
            .OrderBy(u => u.Upn)
            .Take(_opt.MaxUsersForMethods)
            .ToList();

        foreach (var u in users)
        {
            // Cancellation is checked before each request, because this loop can issue thousands
            // of calls.
            _ct.ThrowIfCancellationRequested();
            // Returns at most 100 methods per user.
            var methods = await _g.GetAllAsync($"v1.0/users/{u.Id}/authentication/methods", 100, _ct);
            var names = methods.Select(m => MethodName(ReadString(m, "@odata.type"), ReadString(m, "@odata.type").Split('.').Last())).ToList();
            // Any method other than password and email counts as a second factor. Password plus
            // phone gives yes, password plus email gives NO, and an empty list also gives NO.
            var strong = methods.Any(m => ReadString(m, "@odata.type") is not "#microsoft.graph.passwordAuthenticationMethod" and not "#microsoft.graph.emailAuthenticationMethod");
            // Methods created within the window are listed with type, local time and, when
            // present, their display name.
            var recent = methods.Where(m => ReadDate(m, "createdDateTime") >= _since)
                .Select(m => MethodName(ReadString(m, "@odata.type"), "?") + " " + Local(ReadDate(m, "createdDateTime")) + (ReadString(m, "displayName").Length > 0 ? " (" + ReadString(m, "displayName") + ")" : ""))
                .ToList();

            if (!strong) _noMfa.Add(u.Upn);
            if (recent.Count > 0) newMethods.Add(u.Upn + ": " + string.Join(", ", recent));

            // Equal names are merged with a count, for example two phones give "Phone/SMS (2×)".
            var summary = string.Join(", ", names.GroupBy(n => n).Select(g => g.Count() > 1 ? $"{g.Key} ({g.Count()}×)" : g.Key));
            table.Rows.Add([u.Upn, strong ? Lang.Choose("ja", "yes") : Lang.Choose("NEIN", "NO"), summary, string.Join(", ", recent)]);
        }

        _r.Tables.Add(table);
        // The truncation row is appended after the table was added to the report; it still shows
        // because Rows is the same list.
        if (_users.Values.Count(u => u.Enabled && u.Type != "Guest") > users.Count)
            table.Rows.Add([Lang.Choose($"… nur die ersten {users.Count} Benutzer geprüft", $"… only the first {users.Count} users checked"), "", "", ""]);

        // Splits _noMfa by _adminRolesByUpn. Both sets ignore case, and admins are listed with
        // their role names.
        Find(Severity.Hoch, area, Lang.Choose("Administratoren ohne zweiten Faktor", "Administrators without MFA"),
            _noMfa.Where(_adminRolesByUpn.ContainsKey).Select(u => u + " (" + string.Join(", ", _adminRolesByUpn[u]) + ")"),
            Lang.Choose("Sofort MFA einrichten. Ein Admin-Konto nur mit Kennwort ist das häufigste Einfallstor.", "Set up MFA immediately. An admin account with only a password is the most common way in."));
        Find(Severity.Mittel, area, Lang.Choose("Benutzer ohne zweiten Faktor", "Users without MFA"), _noMfa.Where(u => !_adminRolesByUpn.ContainsKey(u)), Lang.Choose("MFA für alle einrichten (Sicherheitsstandards oder bedingter Zugriff). Freigegebene Postfächer brauchen keine, sollten aber keine Anmeldung erlauben.", "Set up MFA for everyone (security defaults or Conditional Access). Shared mailboxes need none but should block sign-in."));
        Find(Severity.Mittel, area, Lang.Choose($"Neu registrierte Anmeldemethoden in den letzten {_opt.Days} Tagen", $"Authentication methods registered in the last {_opt.Days} days"), newMethods, Lang.Choose("Mit den Benutzern abklären. Nach einer Kontoübernahme registrieren Angreifer oft eine eigene Authenticator-App oder Telefonnummer.", "Confirm with the users. After an account takeover, attackers often register their own authenticator app or phone number."));
    }

    private async Task PoliciesAsync()
    {
        var area = Lang.Choose("Richtlinien", "Policies");

        var def = await _g.GetAsync("v1.0/policies/identitySecurityDefaultsEnforcementPolicy", _ct);
        // isEnabled is a JSON boolean, which ReadString turns into "true" or "false".
        var defaults = ReadString(def, "isEnabled") == "true";
        _r.Figures[Lang.Choose("Sicherheitsstandards", "Security defaults")] = defaults ? Lang.Choose("eingeschaltet", "enabled") : Lang.Choose("aus", "disabled");

        int caMfa = 0;
        try
        {
            // The policy list is read up to 500 entries. A forbidden error is caught here, so the
            // rest of the step still runs.
            var policies = await _g.GetAllAsync("v1.0/identity/conditionalAccess/policies", 500, _ct);
            var ca = new TenantTable
            {
                Title = Lang.Choose("Bedingter Zugriff", "Conditional Access"),
                Columns = Lang.En ? ["Policy", "State", "Grant controls"] : ["Richtlinie", "Status", "Erzwingt"],
            };
            foreach (var p in policies)
            {
                // A missing or non-object grantControls becomes a default element, which ReadArray
                // turns into no controls.
                var grant = p.TryGetProperty("grantControls", out var g) && g.ValueKind == JsonValueKind.Object ? g : default;
                var controls = ReadArray(grant, "builtInControls").Select(c => c.GetString() ?? "").ToList();
                var state = ReadString(p, "state");
                // Only enabled policies with the built-in "mfa" control count; report-only
                // policies never count.
                if (state == "enabled" && controls.Contains("mfa")) caMfa++;
                // Any state other than enabled or disabled is labelled report-only.
                ca.Rows.Add([ReadString(p, "displayName"), state switch { "enabled" => Lang.Choose("aktiv", "on"), "disabled" => Lang.Choose("aus", "off"), _ => Lang.Choose("nur Bericht", "report-only") }, string.Join(", ", controls)]);
            }
            _r.Tables.Add(ca);
            _r.Figures[Lang.Choose("Richtlinien für bedingten Zugriff", "Conditional Access policies")] = Lang.Choose(policies.Count + " (" + caMfa + " aktiv mit MFA)", policies.Count + " (" + caMfa + " on with MFA)");
        }
        catch (GraphException x) when (x.IsForbidden) { /* vorhanden, aber kein Zugriff */ }

        // If the policy list could not be read, caMfa stays 0, so this note then depends on
        // security defaults alone.
        if (!defaults && caMfa == 0)
            Note(Severity.Hoch, area, Lang.Choose("MFA wird nicht erzwungen (weder Sicherheitsstandards noch bedingter Zugriff mit MFA)", "MFA is not enforced (neither security defaults nor Conditional Access with MFA)"), Lang.Choose("Sicherheitsstandards einschalten oder Richtlinien für bedingten Zugriff mit MFA für alle Benutzer anlegen.", "Turn on security defaults or create Conditional Access policies requiring MFA for all users."));

        // An error here is not caught locally: it reaches Step and ends the policies step without
        // the consent check.
        var auth = await _g.GetAsync("v1.0/policies/authorizationPolicy", _ct);
        var defaultPermissions = auth.TryGetProperty("defaultUserRolePermissions", out var d) ? d : default;
        // The note appears when any assigned grant policy name ends with the legacy default
        // suffix.
        if (ReadArray(defaultPermissions, "permissionGrantPoliciesAssigned").Select(x => x.GetString() ?? "").Any(g => g.EndsWith("microsoft-user-default-legacy")))
            Note(Severity.Mittel, area, Lang.Choose("Benutzer dürfen beliebigen Apps Zugriff auf ihre Daten geben", "Users can grant any app access to their data"), Lang.Choose("Zustimmung durch Benutzer auf „überprüfte Herausgeber, geringe Rechte“ einschränken oder Admin-Zustimmung verlangen (Consent-Phishing).", "Limit user consent to “verified publishers, low-impact permissions” or require admin consent (consent phishing)."));
    }

    private async Task Step(string name, Func<Task> run)
    {
        // Progress is reported before the step runs, so the last message names the step that was
        // running when an error occurred.
        _progress?.Report(Lang.Choose($"Prüfe {name} …", $"Checking {name} …"));
        try
        {
            // Only GraphException is caught below. Any other exception type leaves RunAsync, and
            // the partial report is lost.
            await run();
        }
        catch (GraphException x) when (x.IsForbidden)
        {
            // Forbidden errors produce either a premium hint or a permission hint with the error
            // code; any other GraphException below records status, code and message.
            _r.Skipped.Add(x.NeedsPremium
                ? Lang.Choose(name + ": braucht Microsoft Entra ID P1 (z. B. Business Premium) – übersprungen.", name + ": requires Microsoft Entra ID P1 (e.g. Business Premium) – skipped.")
                : Lang.Choose(name + ": keine Berechtigung (" + x.Code + "). Konto mit Rolle „Globaler Leser“ verwenden und Zustimmung der App prüfen.", name + ": no permission (" + x.Code + "). Use an account with the Global Reader role and check the app's consent."));
        }
        catch (GraphException x)
        {
            _r.Skipped.Add(Lang.Choose($"{name}: Fehler von Microsoft Graph ({x.Status} {x.Code}): {x.Message}", $"{name}: Microsoft Graph error ({x.Status} {x.Code}): {x.Message}"));
        }
    }

    private void Find(Severity s, string area, string title, IEnumerable<string> affected, string advice)
    {
        // Blank entries are removed and duplicates collapse, keeping first-seen order. When
        // nothing remains no finding is added, which is how rules with no hits stay silent.
        var list = affected.Where(a => !string.IsNullOrWhiteSpace(a)).Distinct().ToList();
        if (list.Count == 0) return;
        _r.Findings.Add(new TenantFinding(s, area, title, list, advice));
    }

    /// <summary>
    /// The finding is added unconditionally with an empty affected list; it is used for conditions
    /// that concern the tenant rather than a list of accounts.
    /// </summary>
    private void Note(Severity s, string area, string title, string advice) => _r.Findings.Add(new TenantFinding(s, area, title, [], advice));

    internal static string ReadString(JsonElement e, string path)
    {
        // Flache Eigenschaften mit Punkt im Namen (z. B. @odata.type) zuerst; sonst Pfad verfolgen
        var cur = e;
        // The whole path is first tried as one property name, because names like "@odata.type"
        // contain dots that splitting would break apart. For example, "status.errorCode" on
        // {"status":{"errorCode":50126}} misses here and then walks the path to "50126".
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(path, out var flat))
        {
            cur = flat;
        }
        else
        {
            foreach (var p in path.Split('.'))
            {
                // A missing segment or a non-object along the way ends the walk with an empty
                // string.
                if (cur.ValueKind != JsonValueKind.Object || !cur.TryGetProperty(p, out cur)) return "";
            }
        }

        // Null, arrays and objects give an empty string. Numbers keep their raw text, so no
        // culture formatting applies.
        return cur.ValueKind switch
        {
            JsonValueKind.String => cur.GetString() ?? "",
            JsonValueKind.Number => cur.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => "",
        };
    }

    /// <summary>
    /// Values without a zone are assumed UTC, and the result is adjusted to UTC. An empty or
    /// unparseable string gives null.
    /// </summary>
    internal static DateTime? ReadDate(JsonElement e, string path) =>
        DateTime.TryParse(ReadString(e, path), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;

    internal static IEnumerable<JsonElement> ReadArray(JsonElement e, string name)
    {
        // A default element or a non-object gives an empty sequence, so callers can chain lookups
        // without checks.
        return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray() : Enumerable.Empty<JsonElement>();
    }

    /// <summary>
    /// The Z is written literally, so callers must pass a UTC value, as _since is.
    /// </summary>
    private static string Iso(DateTime d) => d.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    private static string Local(DateTime? d)
    {
        // Missing dates become empty cells. Other values are converted to the machine's local time
        // and formatted with Lang.DateTimeFormat.
        if (d is null) return "";
        return d.Value.ToLocalTime().ToString(Lang.DateTimeFormat, CultureInfo.InvariantCulture);
    }

    private async Task OrganizationAsync()
    {
        // Takes the first organization record and leaves the tenant fields untouched when none is
        // returned.
        var org = (await _g.GetAllAsync("v1.0/organization", 1, _ct)).FirstOrDefault();
        if (org.ValueKind == JsonValueKind.Object)
        {
            _r.TenantName = ReadString(org, "displayName");
            _r.TenantId = ReadString(org, "id");
            // The country code is uppercased to match the uppercased countries of sign-ins.
            _r.Country = ReadString(org, "countryLetterCode").ToUpperInvariant();
            _r.Domains = ReadArray(org, "verifiedDomains").Select(d => ReadString(d, "name")).ToList();
        }

        // Home countries from the options win and are uppercased; otherwise the tenant country is
        // used, and otherwise the list is empty, which disables the foreign-country rules.
        _r.HomeCountries = _opt.HomeCountries.Count > 0
            ? _opt.HomeCountries.Select(c => c.ToUpperInvariant()).ToList()
            : _r.Country.Length > 0 ? [_r.Country] : [];

        // Lizenzen (Microsoft Entra ID P1 erkennen)
        try
        {
            var skus = await _g.GetAllAsync("v1.0/subscribedSkus", 200, _ct);
            // P1 is recognised from any plan whose name starts with AAD_PREMIUM and whose
            // provisioning succeeded. A forbidden error leaves HasPremium unchanged and adds no
            // licence figure.
            _r.HasPremium = skus.Any(s => ReadArray(s, "servicePlans").Any(p => ReadString(p, "servicePlanName").StartsWith("AAD_PREMIUM", StringComparison.OrdinalIgnoreCase)
                && ReadString(p, "provisioningStatus") == "Success"));
            // The licence figure lists the part numbers of SKUs whose capability status is
            // Enabled.
            _r.Figures[Lang.Choose("Lizenzen", "Licenses")] = string.Join(", ", skus.Where(s => ReadString(s, "capabilityStatus") == "Enabled").Select(s => ReadString(s, "skuPartNumber")));
        }
        catch (GraphException x) when (x.IsForbidden) { /* subscribedSkus braucht SubscribedSku.Read.All */ }
    }
}
