/*
 * Checks that settings survive a save and load and fall back to defaults when the file is
 * unreadable. It also checks that the address book learns only addresses of configured own
 * domains, how a manual people list is parsed, and how the update check reads a version answer.
 * The settings and address-book tests work in the temporary config folder that the module
 * initializer in Eml sets.
 */
using System.Net;
using DALSARIO.M365Checker.Core.Analysis;

namespace DALSARIO.M365Checker.Core.Tests;

/// <summary>Einstellungen, Adressbuch und Updateprüfung.</summary>
public class SettingsTests
{
    [Fact]
    public void SettingsAreSavedAndLoadedAndABrokenFileGivesDefaults()
    {
        // Makes sure the settings folder lies under the temporary XDG_CONFIG_HOME before anything
        // is written.
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, CheckerSettings.Folder);
        var s = CheckerSettings.Load();
        s.OwnDomains = ["dalsario.at"];
        s.Language = "en";
        s.ResolveShortLinks = false;
        s.TenantDays = 7;
        s.Save();

        var loaded = CheckerSettings.Load();
        Assert.Equal(["dalsario.at"], loaded.OwnDomains);
        Assert.Equal(("en", false, 7), (loaded.Language, loaded.ResolveShortLinks, loaded.TenantDays));

        // Overwriting the file with broken JSON must make Load return defaults. There
        // ResolveShortLinks is true, not the false saved above.
        File.WriteAllText(Path.Combine(CheckerSettings.Folder, "einstellungen.json"), "{kaputt");
        Assert.True(CheckerSettings.Load().ResolveShortLinks);
    }

    /// <summary>Ein Test für das ganze Adressbuch, weil alle Tests dieselbe Datei teilen.</summary>
    [Fact]
    public async Task AddressBookLearnsFromChecksWithConfiguredDomainsOnly()
    {
        AddressBook.Clear();
        var mail = Eml.Build("From: Anna Kern <anna@dalsario.at>\nTo: Max Berger <MAX@dalsario.at>, extern@partner.de\nSubject: x", "");

        // With no own domains (null), nothing is learned.
        await MailCheck.RunAsync(mail, "a.eml", Eml.TempFolder(), "a", null, false, learnPeople: true);
        Assert.Equal(0, AddressBook.Count);

        await MailCheck.RunAsync(mail, "a.eml", Eml.TempFolder(), "a", ["dalsario.at"], false, learnPeople: true);
        Assert.Equal(["anna@dalsario.at", "max@dalsario.at"], AddressBook.Load().Select(p => p.Address));

        // An address already in the book keeps its entry.
        AddressBook.Learn([new KnownPerson("Anna K.", "ANNA@dalsario.at"), new KnownPerson("Eva", "eva@dalsario.at")]);
        // Matching ignores case, so "Anna K." leaves Anna Kern in place, and new people are added
        // at the end.
        Assert.Equal(["Anna Kern", "Max Berger", "Eva"], AddressBook.Load().Select(p => p.Name));

        AddressBook.Clear();
        Assert.Equal(0, AddressBook.Count);
    }

    [Fact]
    public void ManualPeopleListKeepsNamesAndAddresses()
    {
        // A "Name <address>" entry gives a lower-cased address, and a bare name gets the fixed
        // address intern@eingestellt. The blank entry and the bare address give no person.
        var people = AddressBook.ParseManual(["Maria Muster <M.Muster@dalsario.at>", "Reinigungsdienst", "  ", "nur@adresse.at"]).ToList();
        Assert.Equal([new("Maria Muster", "m.muster@dalsario.at"), new("Reinigungsdienst", "intern@eingestellt")], people);
    }

    [Fact]
    public async Task UpdateCheckReadsTheVersionFromTheDownloadPage()
    {
        // Each call makes a client whose handler answers every request with the given status and a
        // JSON body naming version, page and date.
        HttpClient Answer(HttpStatusCode status, string version) => new(new Handler(_ => new HttpResponseMessage(status)
        {
            Content = new StringContent($$"""{"version":"{{version}}","page":"/downloads/m365checker/{{version}}","published":"2026-12-01"}""", System.Text.Encoding.UTF8, "application/json"),
        }));

        var newer = await UpdateCheck.CheckAsync("1.0.0", Answer(HttpStatusCode.OK, "1.10.0"));
        // 1.10.0 counts as newer than 1.0.0, and the page path is appended to UpdateCheck.BaseUrl.
        Assert.Equal(new UpdateInfo("1.10.0", UpdateCheck.BaseUrl + "/downloads/m365checker/1.10.0", "2026-12-01", true), newer);
        Assert.False((await UpdateCheck.CheckAsync("1.0.0", Answer(HttpStatusCode.OK, "1.0.0")))!.IsNewer);
        // A server error and a failing request both give null rather than an exception.
        Assert.Null(await UpdateCheck.CheckAsync("1.0.0", Answer(HttpStatusCode.InternalServerError, "9.0.0")));
        Assert.Null(await UpdateCheck.CheckAsync("1.0.0", new HttpClient(new Handler(_ => throw new HttpRequestException("offline")))));
    }

    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Hands each request to the given function and returns its response as an already
        /// completed task, without any network.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => Task.FromResult(answer(request));
    }
}
