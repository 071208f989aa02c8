/*
 * Obtains Microsoft Graph access tokens through an MSAL public client and keeps the user token
 * cache in a file under the local application data folder. The constructor binds the client to one
 * tenant authority. The first token or sign-out call registers that cache once. GetTokenAsync then
 * tries a silent token for the remembered or first cached account and falls back to browser
 * sign-in. SignOutAsync removes the cached accounts so the next call prompts again.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace DALSARIO.M365Checker.Core.Tenant;

/// <summary>
/// Anmeldung an Microsoft Graph für die Tenant-Prüfungen (MSAL mit lokalem Token-Zwischenspeicher).
/// </summary>
public sealed class TenantAuth
{
    /// <summary>
    /// The same scopes are passed to both silent and interactive acquisition.
    /// </summary>
    public static readonly string[] Scopes =
    [
        "https://graph.microsoft.com/User.Read.All",
        "https://graph.microsoft.com/Directory.Read.All",
        "https://graph.microsoft.com/AuditLog.Read.All",
        "https://graph.microsoft.com/UserAuthenticationMethod.Read.All",
        "https://graph.microsoft.com/RoleManagement.Read.Directory",
        "https://graph.microsoft.com/Policy.Read.All"
    ];

    private readonly Microsoft.Identity.Client.IPublicClientApplication _app;
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Holds the cache-registration task, created on first use, so later callers await that task
    /// instead of registering again.
    /// </summary>
    private Task? _cache;
    /// <summary>
    /// Account of the last successful token, preferred over whatever the cache lists first.
    /// </summary>
    private Microsoft.Identity.Client.IAccount? _account;

    /// <summary>Optional: Fensterhandle, dem die Anmeldung als übergeordnetes Fenster zugeordnet wird.</summary>
    public Func<nint>? ParentWindow { get; set; }

    /// <summary>Angemeldetes Konto für Anzeige/Trennen-Knopf.</summary>
    public string? SignedInAs => _account?.Username;

    public TenantAuth(string clientId, string tenant)
    {
        // Both values must be non-blank and are trimmed before use.
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(tenant))
            throw new InvalidOperationException(Lang.Choose("Für die Tenant-Prüfung fehlen Anwendungs-ID und Tenant (einmalig einrichten: „App im Tenant einrichten“ bzw. m365check einrichten).", "Application ID and tenant for the tenant check are missing (one-time setup: “Set up app in tenant” or m365check setup)."));
        _app = Microsoft.Identity.Client.PublicClientApplicationBuilder
            .Create(clientId.Trim())
            .WithAuthority(Microsoft.Identity.Client.AzureCloudInstance.AzurePublic, tenant.Trim(), validateAuthority: true)
            .WithRedirectUri("http://localhost")
            .Build();
    }

    private Task EnsureCacheAsync() => _cache ??= RegisterCacheAsync();

    private async Task RegisterCacheAsync()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DALSARIO", "M365Checker");
        Directory.CreateDirectory(dir);
        // The cache file is named msal.cache inside that folder.
        var props = new Microsoft.Identity.Client.Extensions.Msal.StorageCreationPropertiesBuilder("msal.cache", dir).Build();
        var helper = await Microsoft.Identity.Client.Extensions.Msal.MsalCacheHelper.CreateAsync(props);
        helper.RegisterCache(_app.UserTokenCache);
    }

    /// <summary>Anmeldung still (Zwischenspeicher/Aktualisierung) oder im Standard-Browser; Zugriffstoken auf https://graph.microsoft.com.</summary>
    public async Task<string> GetTokenAsync(CancellationToken ct)
    {
        await EnsureCacheAsync();
        // The lock is taken only after cache registration, and waiting for it can be cancelled.
        await _lock.WaitAsync(ct);
        try
        {
            // With no remembered account, as after a restart, the first account in the persisted
            // cache is tried.
            var account = _account ?? (await _app.GetAccountsAsync()).FirstOrDefault();
            if (account is not null)
            {
                try
                {
                    // If MSAL reports that UI is required, execution falls through to interactive
                    // sign-in.
                    var silent = await _app.AcquireTokenSilent(Scopes, account).ExecuteAsync(ct);
                    _account = silent.Account;
                    return silent.AccessToken;
                }
                catch (Microsoft.Identity.Client.MsalUiRequiredException) { /* erneut anmelden */ }
            }
            // SelectAccount lets the user pick or switch accounts, and the embedded web view is
            // turned off so the default browser is used.
            var builder = _app.AcquireTokenInteractive(Scopes)
                 .WithPrompt(Microsoft.Identity.Client.Prompt.SelectAccount)
                 .WithUseEmbeddedWebView(false);
            // The handle is read at each interactive sign-in, not stored.
            if (ParentWindow is not null) builder = builder.WithParentActivityOrWindow(ParentWindow());
            var result = await builder.ExecuteAsync(ct);
            _account = result.Account;
            return result.AccessToken;
        }
        catch (Microsoft.Identity.Client.MsalException ex)
        {
            // MSAL failures, silent or interactive, surface as InvalidOperationException with a
            // localized prefix and the original as inner exception.
            throw new InvalidOperationException(Lang.Choose("Anmeldung an Microsoft 365 fehlgeschlagen: ", "Sign-in to Microsoft 365 failed: ") + ex.Message, ex);
        }
        finally { _lock.Release(); }
    }

    /// <summary>Zugangsdaten entfernen (nächste Anmeldung erfolgt erneut).</summary>
    public async Task SignOutAsync()
    {
        await EnsureCacheAsync();
        foreach (var acct in await _app.GetAccountsAsync())
            await _app.RemoveAsync(acct);
        // Without a remembered account and with the cache emptied, the next GetTokenAsync goes
        // interactive.
        _account = null;
    }
}
