using DALSARIO.M365Checker.Core;

namespace Dalsario.Design;

/// <summary>
/// Die Texte der Oberfläche in Deutsch und Englisch, nach Kennung. Die Sprache lässt sich im
/// Betrieb umschalten; Changed sagt den Fenstern, dass sie ihre Zeilen neu schreiben.
/// </summary>
public sealed class DalsarioTexts
{
    /// <summary>
    /// One shared instance, so every window reads the same language and hears the same Changed
    /// event. Language takes its first value from Lang.Code when this instance is created.
    /// </summary>
    public static DalsarioTexts Instance { get; } = new();

    /// <summary>"de" oder "en".</summary>
    public string Language { get; private set; } = Lang.Code;

    /// <summary>
    /// Raised on every SetLanguage call, even when the language stays the same. Handlers run
    /// synchronously on the calling thread.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>Setzt die Sprache der Oberfläche und der Berichte; leer = Sprache des Systems.</summary>
    public void SetLanguage(string language)
    {
        // Lang.Current is set before Language is read back from Lang.Code and before Changed
        // fires. Handlers that call the indexer or Format therefore already get the new language.
        Lang.Current = Lang.Parse(language);
        Language = Lang.Code;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Der Text zur Kennung; eine unbekannte Kennung erscheint selbst.</summary>
    public string this[string key] => Texts.TryGetValue(key, out var t) ? Lang.Choose(t.De, t.En) : key;

    /// <summary>
    /// Numbers and dates in placeholders are formatted with Lang.Culture, as for {0:N0} in
    /// Ergebnis.Bytes. If the chosen text has a higher placeholder index than the arguments cover,
    /// string.Format throws a FormatException. An unknown key is formatted as itself.
    /// </summary>
    public string Format(string key, params object?[] args) => string.Format(Lang.Culture, this[key], args);

    /// <summary>
    /// Indexer initializers assign rather than add, so a key listed twice silently keeps its last
    /// pair instead of throwing. Keys compare case-sensitively. Both texts of a pair must take the
    /// same placeholders, because Format hands the same arguments to whichever one is chosen.
    /// Verlauf.Zeile differs only in its date pattern, not in its argument order.
    /// </summary>
    private static readonly Dictionary<string, (string De, string En)> Texts = new()
    {
        ["Status.Bereit"] = ("Bereit.", "Ready."),
        ["Status.Version"] = ("Version {0}", "Version {0}"),
        ["Status.Pruefe"] = ("Prüfe {0} …", "Checking {0} …"),
        ["Status.Geprueft"] = ("{0} geprüft.", "{0} checked."),
        ["Status.Warnzeichen"] = ("{0} Warnzeichen", "{0} warning sign(s)"),
        ["Status.Befunde"] = ("{0} Befunde", "{0} finding(s)"),
        ["Status.TenantPruefe"] = ("Prüfe den Tenant …", "Checking the tenant …"),
        ["Status.TenantFertig"] = ("Tenant fertig – angemeldet als {0}.", "Tenant done – signed in as {0}."),
        ["Status.TenantEinrichten"] = ("Richte die App im Tenant ein …", "Setting up the app in the tenant …"),
        ["Status.Abgebrochen"] = ("Abgebrochen.", "Cancelled."),
        ["Status.Abgemeldet"] = ("Vom Tenant abgemeldet.", "Signed out of the tenant."),
        ["Seite.Ueberschrift"] = ("Mail und Microsoft 365 prüfen", "Check mail and Microsoft 365"),
        ["Seite.UeberschriftMail"] = ("Mail prüfen", "Check mail"),
        ["Seite.Einleitung"] = ("Eine verdächtige Mail hierher ziehen oder öffnen – oder den Microsoft-365-Tenant nur lesend prüfen. Jede Prüfung schreibt einen HTML-Bericht.", "Drag a suspicious message here or open it – or check the Microsoft 365 tenant read-only. Every check writes an HTML report."),
        ["Seite.EinleitungMail"] = ("Eine verdächtige Mail hierher ziehen oder öffnen. Die Prüfung schreibt einen HTML-Bericht.", "Drag a suspicious message here or open it. The check writes an HTML report."),
        ["Reiter.Warnzeichen"] = ("Warnzeichen", "Warning signs"),
        ["Reiter.Links"] = ("Links", "Links"),
        ["Reiter.Anhaenge"] = ("Anhänge", "Attachments"),
        ["Reiter.WarnzeichenAnzahl"] = ("Warnzeichen ({0})", "Warning signs ({0})"),
        ["Reiter.LinksAnzahl"] = ("Links ({0})", "Links ({0})"),
        ["Reiter.AnhaengeAnzahl"] = ("Anhänge ({0})", "Attachments ({0})"),
        ["Reiter.Verlauf"] = ("Verlauf", "History"),
        ["Reiter.VerlaufAnzahl"] = ("Verlauf ({0})", "History ({0})"),
        ["Update.Titel"] = ("Version {0} ist erschienen", "Version {0} is available"),
        ["Update.Text"] = ("Installiert ist Version {0}.", "Version {0} is installed."),
        ["Update.Laden"] = ("Herunterladen", "Download"),
        ["Update.NichtErreichbar"] = ("Updateprüfung nicht möglich", "Update check not possible"),
        ["Update.NichtErreichbarText"] = ("Die Downloadseite ist nicht erreichbar. Später erneut versuchen.", "The download page cannot be reached. Try again later."),
        ["Update.Aktuell"] = ("Auf dem neuesten Stand", "Up to date"),
        ["Update.AktuellText"] = ("Version {0} ist die neueste.", "Version {0} is the latest."),
        ["Darstellung.System"] = ("Darstellung: wie Windows", "Appearance: like Windows"),
        ["Darstellung.Hell"] = ("Darstellung: hell", "Appearance: light"),
        ["Darstellung.Dunkel"] = ("Darstellung: dunkel", "Appearance: dark"),
        ["Support.Text"] = ("Version: {0}\nSystem: {1}\n\nMein Anliegen:\n", "Version: {0}\nSystem: {1}\n\nMy request:\n"),
        ["Hinweis.Support"] = ("Kein Mailprogramm eingerichtet – Support erreichen Sie unter", "No mail program set up – reach support at"),
        ["Hinweis.EinstellungenNichtGespeichert"] = ("Einstellungen nicht gespeichert", "Settings not saved"),
        ["Einstellungen.LernenHinweis"] = ("{0} Personen im Adressbuch gelernt.", "{0} people learned in the address book."),
        ["Dialog.Ablage"] = ("Ordner für Berichte wählen", "Choose the folder for reports"),
        ["Dialog.Mail"] = ("Mail öffnen", "Open message"),
        ["Dialog.MailFilter"] = ("Mails (*.msg;*.eml)|*.msg;*.eml", "Messages (*.msg;*.eml)|*.msg;*.eml"),
        ["Hinweis.Outlook"] = ("Outlook-Element nicht lesbar", "Outlook item not readable"),
        ["Hinweis.OutlookText"] = ("Die gezogene Mail ließ sich nicht lesen: {0} Die Mail in Outlook speichern und die Datei hierher ziehen.", "The dragged message could not be read: {0} Save it in Outlook and drag the file here."),
        ["Hinweis.KeineMail"] = ("Keine Mail", "No message"),
        ["Hinweis.KeineMailText"] = ("Die Ablage enthielt keine .msg- oder .eml-Datei.", "The drop held no .msg or .eml file."),
        ["Hinweis.NichtLesbar"] = ("{0} ist nicht lesbar", "{0} cannot be read"),
        ["Hinweis.NichtPruefbar"] = ("{0} ließ sich nicht prüfen", "{0} could not be checked"),
        ["Hinweis.NichtGeoeffnet"] = ("Nicht geöffnet", "Not opened"),
        ["Stufe.Hoch"] = ("hoch", "high"),
        ["Stufe.Mittel"] = ("mittel", "medium"),
        ["Stufe.Niedrig"] = ("niedrig", "low"),
        ["Stufe.Ok"] = ("ok", "ok"),
        ["Stufe.Hinweis"] = ("Hinweis", "Note"),
        ["Stufe.Erlaubt"] = ("erlaubt", "allowed"),
        ["Stufe.Kritisch"] = ("kritisch", "critical"),
        ["Stufe.Info"] = ("Info", "Info"),
        ["Bewertung.Phishing"] = ("Phishing", "Phishing"),
        ["Bewertung.Verdaechtig"] = ("Verdächtig", "Suspicious"),
        ["Bewertung.Unauffaellig"] = ("Unauffällig", "No warning signs"),
        ["Bewertung.MitPunkten"] = ("{0} ({1} Punkte)", "{0} ({1} points)"),
        ["Ergebnis.OhneBetreff"] = ("(ohne Betreff)", "(no subject)"),
        ["Ergebnis.ErlaubtWo"] = ("{0} – erlaubt, weil {1} in der Liste erlaubter Domains steht", "{0} – allowed because {1} is on the list of allowed domains"),
        ["Ergebnis.OhneText"] = ("(ohne Text)", "(no text)"),
        ["Ergebnis.EchtesZiel"] = ("Echtes Ziel:", "Real target:"),
        ["Ergebnis.Kurzlink"] = ("Kurzlink:", "Short link:"),
        ["Ergebnis.Bytes"] = ("{0:N0} Byte", "{0:N0} bytes"),
        ["Verlauf.Zeile"] = ("{0:dd.MM.yyyy HH:mm} · {1} · {2} Punkte", "{0:yyyy-MM-dd HH:mm} · {1} · {2} points"),
        ["Hinweis.TenantAngaben"] = ("Angaben zum Tenant fehlen", "Tenant details missing"),
        ["Hinweis.TenantAngabenText"] = ("Anwendungs-ID und Tenant eintragen oder einmalig „Einrichten …“ ausführen.", "Enter the application ID and tenant, or run “Set up …” once."),
        ["Hinweis.Anmeldung"] = ("Anmeldung fehlgeschlagen", "Sign-in failed"),
        ["Hinweis.AnmeldungText"] = ("Mit einem Konto mit der Rolle „Globaler Leser“ erneut versuchen.", "Try again with an account holding the Global Reader role."),
        ["Hinweis.TenantFehler"] = ("Tenant-Prüfung fehlgeschlagen", "Tenant check failed"),
        ["Hinweis.TenantKeiner"] = ("Kein Tenant angegeben", "No tenant given"),
        ["Hinweis.TenantKeinerText"] = ("Zuerst den Tenant (Domain oder ID) eintragen, dann einrichten.", "Enter the tenant (domain or ID) first, then set up."),
        ["Hinweis.TenantEinrichten"] = ("Einrichtung fehlgeschlagen", "Setup failed"),
        ["Tenant.Gesamt.Ok"] = ("Keine Auffälligkeiten mit Handlungsbedarf", "No findings that require action"),
        ["Tenant.Gesamt.Mittel"] = ("Einzelne Punkte prüfen", "Check some items"),
        ["Tenant.Gesamt.Hoch"] = ("Handlungsbedarf", "Action required"),
        ["Tenant.Zeitraum"] = ("Zeitraum: {0} Tage", "Period: {0} days"),
        ["Tenant.NichtGeprueft"] = ("Nicht geprüft:", "Not checked:"),
        ["Tenant.Weitere"] = ("… und {0} weitere", "… and {0} more"),
        ["Einrichtung.Fertig"] = ("App im Tenant eingerichtet", "App set up in the tenant"),
        ["Einrichtung.FertigText"] = ("Eingerichtet als {0}. Die Tenant-Prüfung kann jetzt starten.", "Set up as {0}. The tenant check can start now."),
    };
}
