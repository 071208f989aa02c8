/*
 * Main WPF window of a checker for single mail files and, when the tenant feature is on, for a
 * Microsoft 365 tenant. Mail files come in through the file dialog, drag and drop (including
 * virtual files dragged from Outlook) or the command line. Each is read into bytes, checked in the
 * background by the core mail check, rendered into verdict, tables and full text, and kept in an
 * in-memory history. Settings boxes write straight back to the shared settings object and are
 * saved at once. Every visible text is rebuilt from text keys through RefreshTexts, so the status
 * line is stored as a delegate rather than a string and re-evaluated after a language change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace DALSARIO.M365Checker;

public partial class MainWindow
{
    public static readonly RoutedCommand OpenCommand = new();

    /// <summary>Die Kennzahlen, die das Kopfband des Tenant-Ergebnisses zeigt: Anmeldungen und Benutzer.</summary>
    private static readonly HashSet<string> HeadlineFigures = new(StringComparer.OrdinalIgnoreCase)
    {
        "Anmeldungen", "Sign-ins", "Benutzer", "Users"
    };

    /// <summary>
    /// Texte aus zwei Sprachen, mitten im Betrieb umschaltbar: das Fenster
    /// baut seine Zeilen aus ihren Kennungen neu auf, wenn die Sprache
    /// wechselt.
    /// </summary>
    private static Dalsario.Design.DalsarioTexts T { get { return Dalsario.Design.DalsarioTexts.Instance; } }

    /// <summary>
    /// Shared settings object; each change handler writes into it and saves right away, and the
    /// mail and tenant checks read their options from it when they start.
    /// </summary>
    private readonly DALSARIO.M365Checker.Core.CheckerSettings _settings;
    private readonly string _version;
    /// <summary>
    /// The mail result now on screen, or null before the first check; RefreshTexts uses it to
    /// re-render after a language change.
    /// </summary>
    private DALSARIO.M365Checker.Core.MailCheckResult? _current;
    /// <summary>
    /// True only while the constructor fills the boxes, so change handlers fired by that filling do
    /// not parse and save half-loaded values.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set for the duration of a mail check; drag-over and drop refuse input while it is true.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Callback for the notice's action button; each ShowNotice replaces it, so only the most
    /// recent notice's action can run.
    /// </summary>
    private Action? _noticeAction;
    /// <summary>
    /// Cached tenant sign-in, created lazily on the first tenant run and dropped whenever client id
    /// or tenant change, after setup, or on sign-out.
    /// </summary>
    private DALSARIO.M365Checker.Core.Tenant.TenantAuth? _auth;
    private string? _tenantReportPath;
    private DALSARIO.M365Checker.Core.Tenant.TenantReport? _tenantReport;
    /// <summary>
    /// Checked mails, newest first (CheckAsync inserts at index 0); kept only for the lifetime of
    /// the window.
    /// </summary>
    private readonly List<(string File, DateTime When, DALSARIO.M365Checker.Core.MailCheckResult Result)> _history = new();
    /// <summary>
    /// Produces the status text on demand, so RefreshTexts can ask for it again in the new language
    /// instead of keeping a stale translated string.
    /// </summary>
    private Func<string> _status = () => "";

    public MainWindow(DALSARIO.M365Checker.Core.CheckerSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        // Die Versionsnummer steht in der Projektdatei und weder hier noch in
        // einem Ausschnitt von Hand: eine Stelle, die man vergessen kann, ist
        // eine, die irgendwann nicht zur veröffentlichten Datei passt.
        var info = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0];
        // The informational version minus build metadata, e.g. "1.4.0-beta+abc123" becomes
        // "1.4.0-beta"; only when the attribute is missing does the report writer's version
        // constant stand in.
        _version = info ?? DALSARIO.M365Checker.Core.Report.ReportWriter.Version;
        // Nur im Entwicklungsstand, erkennbar am Bindestrich in der Versionskennung.
        EnvironmentBand.Visibility = _version.Contains('-') ? Visibility.Visible : Visibility.Collapsed;
        // Ohne die Prüfung des Microsoft 365 Tenants bleiben Reiter und Menüeinträge dafür verborgen.
        if (!Features.Tenant)
        {
            TenantTab.Visibility = Visibility.Collapsed;
            MenuSetup.Visibility = MenuSignOut.Visibility = MenuTenantSeparator.Visibility = Visibility.Collapsed;
        }

        // The flag must stay set until every box below is filled, otherwise the first filled box
        // would trigger Settings_Changed and overwrite the other settings with still-empty boxes.
        _loading = true;
        (T.Language == "en" ? LanguageEn : LanguageDe).IsChecked = true;
        DomainsBox.Text = string.Join(", ", _settings.OwnDomains);
        ResolveBox.IsChecked = _settings.ResolveShortLinks;
        AllowedBox.Text = string.Join(Environment.NewLine, _settings.AllowedDomains);
        UpdateBox.IsChecked = _settings.CheckForUpdates;
        PeopleBox.Text = string.Join(Environment.NewLine, _settings.InternalPeople);
        LearnBox.IsChecked = _settings.LearnPeople;
        ShowBookCount();
        FolderBox.Text = _settings.EffectiveOutputFolder;
        ClientIdBox.Text = _settings.ClientId ?? "";
        TenantBox.Text = _settings.Tenant ?? "";
        DaysBox.Text = _settings.TenantDays.ToString(System.Globalization.CultureInfo.InvariantCulture);
        CountriesBox.Text = string.Join(", ", _settings.HomeCountries);
        _loading = false;
        ShowTheme(Dalsario.Design.DalsarioTheme.Mode);
        // Every language change re-runs RefreshTexts, which rebuilds labels, the current result,
        // the history and the tenant report from their keys.
        T.Changed += (_, _) => RefreshTexts();
        RefreshTexts();
        SetStatus(() => T["Status.Bereit"]);

        // Command-line arguments are filtered to .msg and .eml paths here; anything else passed at
        // start is ignored without a message.
        var files = Environment.GetCommandLineArgs().Skip(1).Where(IsMailFile).ToList();
        Loaded += async (_, _) =>
        {
            // Der einleitende Hinweis geht vor dem Aktualisierungshinweis auf,
            // weil er als Dialog die Hauptansicht verdeckt und weggeklickt wird,
            // bevor etwas unter ihm beurteilt werden kann.
            new StartNoticeWindow { Owner = this }.ShowDialog();
            // A quiet check only ever shows a notice when a newer version exists; the discard
            // keeps the Loaded handler from waiting on the network before checking files.
            if (_settings.CheckForUpdates) _ = CheckUpdateAsync(quiet: true);
            if (files.Count > 0) await CheckFilesAsync(files);
        };
    }

    // --- Hilfe -------------------------------------------------------------

    private void StartNotice_Click(object sender, RoutedEventArgs e) =>
        new StartNoticeWindow { Owner = this }.ShowDialog();

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e) => await CheckUpdateAsync(false);

    /// <summary>
    /// Shows one of three outcomes: newer version (with a button opening its page), unreachable
    /// (null info) or up to date. In quiet mode the last two stay silent, so a failed background
    /// check at start leaves no trace.
    /// </summary>
    private async Task CheckUpdateAsync(bool quiet)
    {
        var info = await DALSARIO.M365Checker.Core.UpdateCheck.CheckAsync(_version);
        if (info != null && info.IsNewer)
            ShowNotice(StatusKind.Info, T.Format("Update.Titel", info.Version), T.Format("Update.Text", _version),
                T["Update.Laden"], () => StartNoticeWindow.OpenLink(info.Page));
        else if (quiet)
        {
        }
        else if (info == null)
            ShowNotice(StatusKind.Warning, T["Update.NichtErreichbar"], T["Update.NichtErreichbarText"]);
        else
            ShowNotice(StatusKind.Ok, T["Update.Aktuell"], T.Format("Update.AktuellText", _version));
    }

    // --- Oberfläche --------------------------------------------------------

    /// <summary>
    /// Die Sprache, gleich umgeschaltet und in den Einstellungen gespeichert.
    /// </summary>
    private void Language_Checked(object sender, RoutedEventArgs e)
    {
        // Setting IsChecked in the constructor already raises Checked; before the window is loaded
        // that must neither switch the language again nor save settings.
        if (!IsLoaded) return;
        // The radio button's Tag carries the language code, the same one T.Language reports, e.g.
        // "en".
        var language = (string)((System.Windows.Controls.RadioButton)sender).Tag;
        T.SetLanguage(language);
        _settings.Language = language;
        SaveSettings();
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        // Each theme menu item carries its DalsarioThemeMode value in Tag; the enum name is what
        // gets stored in the settings.
        var mode = (Dalsario.Design.DalsarioThemeMode)((System.Windows.Controls.MenuItem)sender).Tag;
        Dalsario.Design.DalsarioTheme.Apply(mode);
        _settings.Theme = mode.ToString();
        SaveSettings();
        ShowTheme(mode);
    }

    /// <summary>Das Sonnen-/Mond-Symbol der Menüleiste und die Häkchen zeigen,
    /// was gerade gilt.</summary>
    private void ShowTheme(Dalsario.Design.DalsarioThemeMode mode)
    {
        ThemeSystem.IsChecked = mode == Dalsario.Design.DalsarioThemeMode.System;
        ThemeLight.IsChecked = mode == Dalsario.Design.DalsarioThemeMode.Light;
        ThemeDark.IsChecked = mode == Dalsario.Design.DalsarioThemeMode.Dark;
        ThemeSymbol.Text = mode switch
        {
            Dalsario.Design.DalsarioThemeMode.Light => "\uE706",
            Dalsario.Design.DalsarioThemeMode.Dark => "\uE708",
            _ => "\uE7F4"
        };
        // The menu has only a glyph as its visible content, so its automation name is set from the
        // mode's text key to give assistive technology a readable label; RefreshTexts calls this
        // again to translate it.
        System.Windows.Automation.AutomationProperties.SetName(ThemeMenu, T[mode switch
        {
            Dalsario.Design.DalsarioThemeMode.Light => "Darstellung.Hell",
            Dalsario.Design.DalsarioThemeMode.Dark => "Darstellung.Dunkel",
            _ => "Darstellung.System"
        }]);
    }

    /// <summary>
    /// Schreibt alle vom Programm beschrifteten Zeilen neu.
    /// </summary>
    private void RefreshTexts()
    {
        // Texts built here only from keys and state, so calling this again after a language switch
        // yields the same screen in the other language.
        VersionText.Text = T.Format("Status.Version", _version);
        PageTitle.Text = T[Features.Tenant ? "Seite.Ueberschrift" : "Seite.UeberschriftMail"];
        PageIntro.Text = T[Features.Tenant ? "Seite.Einleitung" : "Seite.EinleitungMail"];
        StatusText.Text = _status();
        ShowTheme(Dalsario.Design.DalsarioTheme.Mode);
        ShowHistory();
        // Re-rendering the result rather than just its headers also translates the verdict, levels
        // and tab counts inside the tables.
        if (_current != null) Show(_current);
        else
        {
            // Ohne Prüfung stehen in den Reiterköpfen die Namen der Gegenstände.
            FindingsTab.Header = T["Reiter.Warnzeichen"];
            LinksTab.Header = T["Reiter.Links"];
            AttachmentsTab.Header = T["Reiter.Anhaenge"];
        }
        if (_tenantReport != null) ShowTenant(_tenantReport);
    }

    private void SetStatus(string text, bool busy = false)
    {
        // Wraps fixed text in a delegate; such a status, e.g. a progress line from the core, is
        // not retranslated by a later language change.
        SetStatus(() => text, busy);
    }

    /// <summary>
    /// Stores the delegate for RefreshTexts and shows the progress bar only when busy is set; every
    /// non-busy call hides it again.
    /// </summary>
    private void SetStatus(Func<string> text, bool busy = false)
    {
        _status = text;
        StatusText.Text = text();
        BusyBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// One notice area serves the whole window, so each call replaces title, text, style and action
    /// of any notice shown before. The action button appears only when an action is given;
    /// actionText alone does not show it.
    /// </summary>
    private void ShowNotice(StatusKind kind, string title, string text, string? actionText = null, Action? action = null)
    {
        _noticeAction = action;
        NoticeAction.Content = actionText;
        NoticeAction.Visibility = action == null ? Visibility.Collapsed : Visibility.Visible;
        // The notice style and symbol are looked up by resource key from the design resources;
        // kinds without a case (Info, Neutral) fall back to the plain notice style and info
        // symbol.
        Notice.Style = (Style)FindResource(kind switch
        {
            StatusKind.Error => "Dalsario.Hinweis.Fehler",
            StatusKind.Warning => "Dalsario.Hinweis.Warnung",
            StatusKind.Ok => "Dalsario.Hinweis.Erfolg",
            _ => "Dalsario.Hinweis"
        });
        NoticeSymbol.Text = (string)FindResource(kind switch
        {
            StatusKind.Error => "Dalsario.Symbol.Fehler",
            StatusKind.Warning => "Dalsario.Symbol.Warnung",
            StatusKind.Ok => "Dalsario.Symbol.Erfolg",
            _ => "Dalsario.Symbol.Hinweis"
        });
        NoticeTitle.Text = title;
        NoticeText.Text = text;
        Notice.Visibility = Visibility.Visible;
    }

    private void NoticeAction_Click(object sender, RoutedEventArgs e) => _noticeAction?.Invoke();
    private void Notice_Close(object sender, RoutedEventArgs e) => Notice.Visibility = Visibility.Collapsed;

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();
    private void ShowSettings_Click(object sender, RoutedEventArgs e) => MainTabs.SelectedItem = SettingsTab;

    private void Support_Click(object sender, RoutedEventArgs e)
    {
        // Subject and body are percent-encoded so spaces, line breaks and ampersands in the
        // version or OS string cannot break the mailto query.
        var subject = Uri.EscapeDataString("M365Checker " + _version);
        var body = Uri.EscapeDataString(T.Format("Support.Text", _version, Environment.OSVersion.VersionString));
        try
        {
            // UseShellExecute hands the mailto URI to the shell's registered mail handler; with
            // none registered, Process.Start throws Win32Exception.
            Process.Start(new ProcessStartInfo("mailto:support@mailcheck.example?subject=" + subject + "&body=" + body) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Kein mailto-Empfänger eingerichtet: die Adresse zeigen statt
            // schweigen, denn das Symbol lädt zu genau diesem Schritt ein.
            ShowNotice(StatusKind.Info, T["Hinweis.Support"], "support@mailcheck.example");
        }
    }

    private void About_Click(object sender, RoutedEventArgs e) =>
        new AboutWindow(_version) { Owner = this }.ShowDialog();

    /// <summary>Einstellungen sofort übernehmen; sie wirken beim nächsten Prüfen.</summary>
    private void Settings_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores events raised while the constructor fills the boxes.
        if (_loading) return;
        // Own domains split on commas, semicolons and spaces, trimmed, stripped of a leading @,
        // lower-cased and de-duplicated: " @Example.COM; example.com" gives one entry
        // "example.com".
        _settings.OwnDomains = DomainsBox.Text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => d.Trim().TrimStart('@').ToLowerInvariant()).Distinct().ToList();
        _settings.ResolveShortLinks = ResolveBox.IsChecked == true;
        // Allowed domains also accept line breaks and tabs, lose a trailing dot, and must contain
        // a dot: "@Bank.DE." becomes "bank.de", while "localhost" is dropped.
        _settings.AllowedDomains = AllowedBox.Text
            .Split(new[] { ',', ';', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => d.Trim().TrimStart('@').TrimEnd('.').ToLowerInvariant())
            .Where(d => d.Contains('.')).Distinct().ToList();
        _settings.CheckForUpdates = UpdateBox.IsChecked == true;
        // People are split only on line breaks and semicolons, so a comma stays inside an entry;
        // blank lines and duplicates are removed.
        _settings.InternalPeople = PeopleBox.Text.Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim()).Where(l => l.Length > 0).Distinct().ToList();
        _settings.LearnPeople = LearnBox.IsChecked == true;
        // Each change is saved at once; there is no separate confirm step.
        SaveSettings();
    }

    private void SaveSettings()
    {
        // Only I/O and access errors are caught and shown as a warning; the in-memory settings
        // keep the change even when saving fails.
        try { _settings.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ShowNotice(StatusKind.Warning, T["Hinweis.EinstellungenNichtGespeichert"], ex.Message); }
    }

    /// <summary>
    /// Shows how many entries the learned address book now holds; refreshed after each check
    /// because learning can add entries.
    /// </summary>
    private void ShowBookCount() => LearnHint.Text = T.Format("Einstellungen.LernenHinweis", DALSARIO.M365Checker.Core.AddressBook.Count);

    private void ClearBook_Click(object sender, RoutedEventArgs e)
    {
        // Empties the learned address book kept by the core; the list of internal people in the
        // settings is not touched.
        DALSARIO.M365Checker.Core.AddressBook.Clear();
        ShowBookCount();
    }

    /// <summary>
    /// Der Leitfaden in einem eigenen kleinen Fenster.
    /// </summary>
    private void WhatToDo_Click(object sender, RoutedEventArgs e) =>
        new WhatToDoWindow { Owner = this }.ShowDialog();

    private void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = T["Dialog.Ablage"],
            InitialDirectory = _settings.EffectiveOutputFolder
        };
        // A cancelled dialog leaves the folder unchanged.
        if (dialog.ShowDialog(this) != true) return;
        _settings.OutputFolder = dialog.FolderName;
        FolderBox.Text = dialog.FolderName;
        // Routing through Settings_Changed saves the new folder together with the values of the
        // other boxes.
        Settings_Changed(sender, e);
    }

    // --- Prüfung -----------------------------------------------------------

    private void ChooseFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = T["Dialog.Mail"],
            Filter = T["Dialog.MailFilter"],
            Multiselect = true
        };
        if (dialog.ShowDialog(this) != true) return;
        // Fire-and-forget; CheckFilesAsync reports its own read and check errors as notices.
        _ = CheckFilesAsync(dialog.FileNames);
    }

    /// <summary>
    /// Decides by file extension only, case-insensitive, so "Mail.MSG" qualifies and the content is
    /// not looked at here.
    /// </summary>
    private static bool IsMailFile(string p) =>
        p.EndsWith(".msg", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".eml", StringComparison.OrdinalIgnoreCase);

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // In Outlook gezogene Mails liegen nicht als Datei vor, sondern nur als
        // Anlage, sobald Outlook die Ablage vorbereitet (im Ereignis unten).
        var ok = !_busy && (OutlookDrop.HasVirtualFiles(e.Data)
            || e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Any(IsMailFile));
        e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
        // The drop zone's Tag is set while an acceptable drag hovers and cleared on leave and on
        // drop.
        DropZone.Tag = ok ? "aktiv" : null;
        // Switches to the mail tab during the drag so the drop zone is visible under the pointer.
        if (ok) MainTabs.SelectedItem = MailTab;
        e.Handled = true;
    }

    private void Window_DragLeave(object sender, DragEventArgs e) => DropZone.Tag = null;

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        DropZone.Tag = null;
        if (_busy) return;
        // Real file paths take precedence over Outlook virtual files; non-mail paths among them
        // are dropped silently by CheckFilesAsync.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
        {
            await CheckFilesAsync(paths);
            return;
        }
        if (!OutlookDrop.HasVirtualFiles(e.Data)) return;
        List<(string Name, byte[] Data)> items;
        // Reads the virtual files' names and contents from the drag data; COM, cast and I/O
        // failures end the drop with an error notice.
        try { items = OutlookDrop.Read(e.Data); }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidCastException or IOException)
        {
            ShowNotice(StatusKind.Error, T["Hinweis.Outlook"], T.Format("Hinweis.OutlookText", ex.Message));
            return;
        }
        // Only items named .msg or .eml are checked; if none remain the user gets a notice rather
        // than silence.
        var mails = items.Where(i => IsMailFile(i.Name)).ToList();
        if (mails.Count == 0)
        {
            ShowNotice(StatusKind.Info, T["Hinweis.KeineMail"], T["Hinweis.KeineMailText"]);
            return;
        }
        // Mails are checked one after another, so each result replaces the previous one on screen
        // while all land in the history.
        foreach (var (name, data) in mails)
            await CheckAsync(data, name);
    }

    private async Task CheckFilesAsync(IEnumerable<string> paths)
    {
        // Sequential loop over mail paths: a file that cannot be read gets an error notice and the
        // loop moves on to the next file.
        foreach (var path in paths.Where(IsMailFile))
        {
            byte[] data;
            try { data = await File.ReadAllBytesAsync(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ShowNotice(StatusKind.Error, T.Format("Hinweis.NichtLesbar", Path.GetFileName(path)), ex.Message);
                continue;
            }
            // Only the file name, not the full path, is passed on; it names the result folder and
            // the history entry.
            await CheckAsync(data, Path.GetFileName(path));
        }
    }

    /// <summary>
    /// Runs one mail check: marks the window busy, clears any old notice, checks in the background,
    /// then updates address book count, history, result and status. Expected data and file errors
    /// end in a notice and the ready status; the finally block clears the busy state on every path,
    /// including the early return.
    /// </summary>
    private async Task CheckAsync(byte[] data, string name)
    {
        _busy = true;
        MainTabs.SelectedItem = MailTab;
        // Clearing the notice here also hides a notice from an earlier file in the same batch once
        // the next file starts.
        Notice.Visibility = Visibility.Collapsed;
        SetStatus(() => T.Format("Status.Pruefe", name), busy: true);
        try
        {
            DALSARIO.M365Checker.Core.MailCheckResult result;
            try
            {
                // The safe name is limited to 40 characters and prefixed with the local time, so
                // two checks of the same file in different seconds land in separate folders.
                var baseName = DALSARIO.M365Checker.Core.MailCheck.SafeName(Path.GetFileNameWithoutExtension(name), 40);
                var folder = Path.Combine(_settings.EffectiveOutputFolder,
                    $"{DateTime.Now:yyyy-MM-dd_HHmmss} {baseName}");
                var ext = Path.GetExtension(name).ToLowerInvariant();
                // Settings are read on the UI thread before Task.Run, so edits made while the
                // check runs only take effect on the next check.
                var own = _settings.OwnDomains;
                var resolve = _settings.ResolveShortLinks;
                // Die Prüfung läuft im Hintergrund, die Oberfläche bleibt bedienbar.
                result = await Task.Run(() => DALSARIO.M365Checker.Core.MailCheck.RunAsync(
                    data, name, folder, baseName, own, resolve, ext,
                    allowedDomains: _settings.AllowedDomains, internalPeople: _settings.InternalPeople,
                    learnPeople: _settings.LearnPeople));
                ShowBookCount();
                // Newest entry first, stamped with the time the check finished.
                _history.Insert(0, (name, DateTime.Now, result));
                Show(result);
                ShowHistory();
                SetStatus(() => T.Format("Status.Geprueft", name));
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException
                or UnauthorizedAccessException or ArgumentException)
            {
                // Resets the status so the busy "checking" line does not remain after a failed
                // check.
                SetStatus(() => T["Status.Bereit"], busy: false);
                ShowNotice(StatusKind.Error, T.Format("Hinweis.NichtPruefbar", name), ex.Message);
                return;
            }
        }
        finally
        {
            _busy = false;
            BusyBar.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Gibt zurück, wie eine Abzugsstufe heißt, wenn mit Punkten oder ohne.</summary>
    private static (StatusKind Kind, string Key) ByPoints(int points, bool zeroIsOk)
    {
        // Maps points to a level: 5 or more high, 3–4 medium, 1–2 low. At 0 or below, zeroIsOk
        // picks "ok"; otherwise a neutral "note". Example: 4 points gives medium and Warning, 0
        // with zeroIsOk false gives a neutral note.
        var key = points switch { >= 5 => "Stufe.Hoch", >= 3 => "Stufe.Mittel", >= 1 => "Stufe.Niedrig", _ => zeroIsOk ? "Stufe.Ok" : "Stufe.Hinweis" };
        var kind = points switch { >= 5 => StatusKind.Error, >= 3 => StatusKind.Warning, >= 1 => StatusKind.Info, _ => zeroIsOk ? StatusKind.Ok : StatusKind.Neutral };
        return (kind, key);
    }

    /// <summary>
    /// Every verdict other than phishing and suspicious, including any value added later to the
    /// enum, is shown as unremarkable.
    /// </summary>
    private static (StatusKind Kind, string Key, string Style) ByVerdict(DALSARIO.M365Checker.Core.Analysis.Verdict v) => v switch
    {
        DALSARIO.M365Checker.Core.Analysis.Verdict.Phishing => (StatusKind.Error, "Bewertung.Phishing", "Dalsario.Status.Fehler.Flaeche"),
        DALSARIO.M365Checker.Core.Analysis.Verdict.Verdaechtig => (StatusKind.Warning, "Bewertung.Verdaechtig", "Dalsario.Status.Warnung.Flaeche"),
        _ => (StatusKind.Ok, "Bewertung.Unauffaellig", "Dalsario.Status.Erfolg.Flaeche")
    };

    /// <summary>Das passende Symbol aus den Ressourcen des Gestaltungshandbuchs.</summary>
    private string SymbolOf(StatusKind kind) => (string)FindResource(kind switch
    {
        StatusKind.Error => "Dalsario.Symbol.Fehler",
        StatusKind.Warning => "Dalsario.Symbol.Warnung",
        StatusKind.Ok => "Dalsario.Symbol.Erfolg",
        _ => "Dalsario.Symbol.Hinweis"
    });

    private void Show(DALSARIO.M365Checker.Core.MailCheckResult res)
    {
        _current = res;
        var rep = res.Report;
        MailEmpty.Visibility = Visibility.Collapsed;
        MailResult.Visibility = Visibility.Visible;
        MenuOpenReport.IsEnabled = MenuOpenFolder.IsEnabled = true;

        // Verdict gives three things at once: colour style of the badge, its symbol, and the text
        // key shown with the score.
        var (kind, key, style) = ByVerdict(rep.Verdict);
        VerdictBadge.Style = (Style)FindResource(style);
        VerdictSymbol.Text = SymbolOf(kind);
        VerdictText.Text = T.Format("Bewertung.MitPunkten", T[key], rep.Score);
        SubjectText.Text = string.IsNullOrWhiteSpace(rep.Subject) ? T["Ergebnis.OhneBetreff"] : rep.Subject;
        FileText.Text = rep.SourceName;
        SummaryText.Text = rep.Summary;
        // Bei einer unauffälligen Mail stehen die Gründe dafür in der Liste.
        ReasonList.ItemsSource = rep.Verdict == DALSARIO.M365Checker.Core.Analysis.Verdict.Unauffaellig ? rep.Positives : null;
        ReasonList.Visibility = rep.Verdict == DALSARIO.M365Checker.Core.Analysis.Verdict.Unauffaellig && rep.Positives.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
        RecommendationText.Text = rep.Recommendation;

        // Findings that count come first, then by points descending, so the strongest warnings
        // head the table.
        FindingsGrid.ItemsSource = rep.Findings.OrderByDescending(f => f.Counted).ThenByDescending(f => f.Points)
            .Select(f =>
            {
                // An allowed finding is shown neutral with its points and where it was allowed,
                // instead of being ranked by points.
                if (f.Allowed)
                {
                    return new FindingRow(StatusKind.Neutral, T["Stufe.Erlaubt"], f.Points, "+" + f.Points,
                        f.Text, T.Format("Ergebnis.ErlaubtWo", f.Level, f.AllowedDomain), Allowed: true);
                }
                var (k, ky) = ByPoints(f.Points, false);
                // Zero-point findings get an empty points text instead of "+0".
                return new FindingRow(k, T[ky], f.Points, f.Points > 0 ? "+" + f.Points : "", f.Text, f.Level);
            }).ToList();
        // The first column combines the link text (or a placeholder) and its source; the details
        // column joins target, real target, short-link resolution and notes marked "! ", skipping
        // parts that are null.
        LinksGrid.ItemsSource = rep.Links.Select(l =>
        {
            var (k, ky) = ByPoints(l.Points, true);
            return new LinkRow(k, T[ky], l.Points,
                (l.Text.Length > 0 ? l.Text : T["Ergebnis.OhneText"]) + "\n" + l.Source,
                string.Join("\n", new[] { l.Target,
                    l.RealTarget == null ? null : T["Ergebnis.EchtesZiel"] + " " + l.RealTarget,
                    l.Resolution == null ? null : T["Ergebnis.Kurzlink"] + " " + l.Resolution }
                    .Concat(l.Notes.Select(n => "! " + n)).Where(x => x != null)));
        }).ToList();
        AttachmentsGrid.ItemsSource = rep.Attachments.Select(a =>
        {
            var (k, ky) = ByPoints(a.Points, true);
            // The SHA256 line is left out when the hash is empty; the attachment's notes follow on
            // their own lines.
            return new AttachmentRow(k, T[ky], a.Points,
                $"{a.Name}\n{a.Kind}, {T.Format("Ergebnis.Bytes", a.Size)}",
                string.Join("\n", new[] { a.Sha256.Length > 0 ? "SHA256 " + a.Sha256 : null }.Concat(a.Notes).Where(x => x != null)));
        }).ToList();

        // Only findings with Counted above zero count as warnings, so allowed or uncounted
        // findings do not raise the tab number or the status count.
        var warnings = rep.Findings.Count(f => f.Counted > 0);
        FindingsTab.Header = T.Format("Reiter.WarnzeichenAnzahl", warnings);
        LinksTab.Header = T.Format("Reiter.LinksAnzahl", rep.Links.Count);
        AttachmentsTab.Header = T.Format("Reiter.AnhaengeAnzahl", rep.Attachments.Count);

        // The full text is rendered by the same report writer the core uses.
        FullText.Text = DALSARIO.M365Checker.Core.Report.ReportWriter.ToText(rep);
        CountText.Text = T.Format("Status.Warnzeichen", warnings);
    }

    private void OpenReport_Click(object sender, RoutedEventArgs e) { if (_current != null) OpenPath(_current.ReportPath, select: false); }
    private void OpenFolder_Click(object sender, RoutedEventArgs e) { if (_current != null) OpenPath(_current.ReportPath, select: true); }

    /// <summary>
    /// With select, Explorer opens the containing folder with the file highlighted; the path is
    /// quoted so spaces survive. Otherwise the shell opens the file with its associated program.
    /// </summary>
    private void OpenPath(string path, bool select)
    {
        try
        {
            if (select)
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception ex) { ShowNotice(StatusKind.Error, T["Hinweis.NichtGeoeffnet"], ex.Message); }
    }

    // --- Verlauf -------------------------------------------------------------

    private void ShowHistory()
    {
        // The history list is rebuilt from _history on each call, so verdict labels and date text
        // follow the current language.
        HistoryList.ItemsSource = _history.Select(h =>
        {
            var (ptKind, ptKey, _) = ByVerdict(h.Result.Report.Verdict);
            var subject = string.IsNullOrWhiteSpace(h.Result.Report.Subject) ? T["Ergebnis.OhneBetreff"] : h.Result.Report.Subject;
            return new HistoryRow(ptKind, T[ptKey], h.File, T.Format("Verlauf.Zeile", h.When, subject, h.Result.Report.Score), h.Result);
        }).ToList();
        // An empty history shows the placeholder, hides the list and disables the clear button.
        var any = _history.Count > 0;
        HistoryList.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        HistoryEmpty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        HistoryClearButton.IsEnabled = any;
        HistoryTab.Header = any ? T.Format("Reiter.VerlaufAnzahl", _history.Count) : T["Reiter.Verlauf"];
    }

    private void History_Open(object sender, MouseButtonEventArgs e) => OpenSelectedHistory();

    private void History_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        OpenSelectedHistory();
        e.Handled = true;
    }

    private void OpenSelectedHistory()
    {
        // Ignores the open request when nothing is selected.
        if (HistoryList.SelectedItem is not HistoryRow row) return;
        // Shows the stored result again without re-reading or re-checking the mail.
        Show(row.Result);
        MainTabs.SelectedItem = MailTab;
    }

    private void History_Clear(object sender, RoutedEventArgs e)
    {
        _history.Clear();
        ShowHistory();
    }

    // --- Microsoft 365 Tenant ------------------------------------------------

    /// <summary>Die Angaben bleiben in der Einstellungsdatei; die Anmeldung wird beim Wechsel des Tenants verworfen.</summary>
    private void TenantSettings_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Compares trimmed box values against the saved ones, treating a null setting as empty, to
        // decide whether the cached sign-in still fits.
        var tenantChanged = (_settings.ClientId ?? "") != ClientIdBox.Text.Trim() || (_settings.Tenant ?? "") != TenantBox.Text.Trim();
        _settings.ClientId = ClientIdBox.Text.Trim();
        _settings.Tenant = TenantBox.Text.Trim();
        // Days are clamped to 1–30: "45" becomes 30, "0" becomes 1; text that does not parse keeps
        // the previous value, and the box is rewritten with the value in force.
        if (int.TryParse(DaysBox.Text.Trim(), out var days)) _settings.TenantDays = Math.Clamp(days, 1, 30);
        DaysBox.Text = _settings.TenantDays.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Country codes are upper-cased and only two-letter entries kept: "de, usa, AT" gives DE
        // and AT.
        _settings.HomeCountries = CountriesBox.Text
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(c => c.Trim().ToUpperInvariant()).Where(c => c.Length == 2).Distinct().ToList();
        // A changed client id or tenant drops the cached sign-in, so the next run signs in against
        // the new values.
        if (tenantChanged) _auth = null;
        SaveSettings();
    }

    private async void TenantRun_Click(object sender, RoutedEventArgs e)
    {
        // Without both client id and tenant no sign-in object can be built, so the run stops with
        // a warning.
        if (string.IsNullOrWhiteSpace(_settings.ClientId) || string.IsNullOrWhiteSpace(_settings.Tenant))
        {
            ShowNotice(StatusKind.Warning, T["Hinweis.TenantAngaben"], T["Hinweis.TenantAngabenText"]);
            return;
        }
        TenantRunButton.IsEnabled = TenantSetupButton.IsEnabled = false;
        MainTabs.SelectedItem = TenantTab;
        Notice.Visibility = Visibility.Collapsed;
        SetStatus(() => T["Status.TenantPruefe"], busy: true);
        try
        {
            // Reuses the cached sign-in across runs; a new one is built only after it was dropped.
            _auth ??= new DALSARIO.M365Checker.Core.Tenant.TenantAuth(_settings.ClientId!, _settings.Tenant!);
            // The handle of this window is handed to token acquisition through the sign-in object.
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // The handle is read on the UI thread and captured, so the delegate can be called from
            // other threads without touching the window.
            _auth.ParentWindow = () => hwnd;
            var (report, path) = await DALSARIO.M365Checker.Core.Tenant.TenantCheck.RunAsync(_auth,
                new DALSARIO.M365Checker.Core.Tenant.TenantCheckOptions { Days = _settings.TenantDays, HomeCountries = _settings.HomeCountries },
                _settings.EffectiveOutputFolder, new Progress<string>(s => SetStatus(s, true)));
            SetStatus(() => T.Format("Status.TenantFertig", report.SignedInAs));
            ShowTenant(report);
            _tenantReportPath = path;
        }
        catch (Microsoft.Identity.Client.MsalException ex) when (ex.ErrorCode == "authentication_canceled")
        {
            SetStatus(() => T["Status.Abgebrochen"]);
        }
        catch (Microsoft.Identity.Client.MsalException ex)
        {
            SetStatus(() => T["Status.Bereit"]);
            ShowNotice(StatusKind.Warning, T["Hinweis.Anmeldung"], ex.Message + "\n" + T["Hinweis.AnmeldungText"]);
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or InvalidOperationException or TimeoutException or IOException or TaskCanceledException)
        {
            SetStatus(() => T["Status.Bereit"]);
            ShowNotice(StatusKind.Error, T["Hinweis.TenantFehler"], ex.Message);
        }
        finally
        {
            // Both tenant buttons are re-enabled and the progress bar hidden whatever the outcome.
            TenantRunButton.IsEnabled = TenantSetupButton.IsEnabled = true;
            BusyBar.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Critical and high share the error colour but keep their own level text; every other severity
    /// is shown as info.
    /// </summary>
    private static (StatusKind Kind, string Key) BySeverity(DALSARIO.M365Checker.Core.Tenant.Severity s) => s switch
    {
        DALSARIO.M365Checker.Core.Tenant.Severity.Kritisch => (StatusKind.Error, "Stufe.Kritisch"),
        DALSARIO.M365Checker.Core.Tenant.Severity.Hoch => (StatusKind.Error, "Stufe.Hoch"),
        DALSARIO.M365Checker.Core.Tenant.Severity.Mittel => (StatusKind.Warning, "Stufe.Mittel"),
        _ => (StatusKind.Info, "Stufe.Info")
    };

    private void ShowTenant(DALSARIO.M365Checker.Core.Tenant.TenantReport r)
    {
        _tenantReport = r;
        TenantEmpty.Visibility = Visibility.Collapsed;
        TenantResult.Visibility = Visibility.Visible;
        // Overall badge: no findings means ok; otherwise the worst severity decides, critical or
        // high giving the error badge and medium the warning; any other worst value falls back to
        // ok.
        var (kind, titleKey, style) = r.Findings.Count == 0
            ? (StatusKind.Ok, "Tenant.Gesamt.Ok", "Dalsario.Status.Erfolg.Flaeche")
            : r.Worst switch
            {
                DALSARIO.M365Checker.Core.Tenant.Severity.Mittel => (StatusKind.Warning, "Tenant.Gesamt.Mittel", "Dalsario.Status.Warnung.Flaeche"),
                DALSARIO.M365Checker.Core.Tenant.Severity.Kritisch or DALSARIO.M365Checker.Core.Tenant.Severity.Hoch => (StatusKind.Error, "Tenant.Gesamt.Hoch", "Dalsario.Status.Fehler.Flaeche"),
                _ => (StatusKind.Ok, "Tenant.Gesamt.Ok", "Dalsario.Status.Erfolg.Flaeche")
            };
        TenantBadge.Style = (Style)FindResource(style);
        TenantBadgeSymbol.Text = SymbolOf(kind);
        TenantBadgeText.Text = T[titleKey];
        // Nur die Zahlen, die auf einen Blick sagen, ob die Sache stimmt; die
        // vollständige Liste steht im Tabellenblatt.
        TenantTitle.Text = $"{r.TenantName} · {string.Join(", ", r.Domains.Take(3))}";
        TenantSub.Text = DALSARIO.M365Checker.Core.Tenant.TenantReportWriter.Summary(r) + "\n"
            + T.Format("Tenant.Zeitraum", r.Days) + " · "
            + string.Join(" · ", r.Figures.Where(f => HeadlineFigures.Contains(f.Key)).Select(f => f.Key + ": " + f.Value));
        TenantSkipped.Text = r.Skipped.Count > 0 ? T["Tenant.NichtGeprueft"] + " " + string.Join(" ", r.Skipped) : "";
        TenantSkipped.Visibility = r.Skipped.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        TenantGrid.ItemsSource = r.Findings.OrderByDescending(f => f.Severity)
            .Select(f =>
            {
                var (sKind, key) = BySeverity(f.Severity);
                // Affected entries are capped at twelve lines; with 15 entries, twelve are shown
                // plus a line for the remaining 3.
                var affected = string.Join("\n", f.Affected.Take(12))
                    + (f.Affected.Count > 12 ? "\n" + T.Format("Tenant.Weitere", f.Affected.Count - 12) : "");
                return new TenantRow(sKind, T[key], f.Severity, f.Title + "\n" + f.Advice, affected);
            }).ToList();
        // Shares CountText with the mail result, so whichever was shown last owns the count in the
        // status bar.
        CountText.Text = T.Format("Status.Befunde", r.Findings.Count);
    }

    private async void TenantSetup_Click(object sender, RoutedEventArgs e)
    {
        // Trims the tenant and requires at least one character; a null or blank tenant ends with a
        // warning.
        if (_settings.Tenant?.Trim() is not { Length: > 0 } tenant)
        {
            ShowNotice(StatusKind.Warning, T["Hinweis.TenantKeiner"], T["Hinweis.TenantKeinerText"]);
            return;
        }
        TenantRunButton.IsEnabled = TenantSetupButton.IsEnabled = false;
        SetStatus(() => T["Status.TenantEinrichten"], busy: true);
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // AppSetup opens the sign-in itself, tied to this window.
            var res = await DALSARIO.M365Checker.Core.Tenant.AppSetup.RunAsync(tenant, hwnd,
                new Progress<string>(s => SetStatus(s, true)), CancellationToken.None);
            // Setup returns the ids to use from now on; they replace the settings and the boxes
            // and are saved.
            _settings.ClientId = res.ClientId;
            _settings.Tenant = res.TenantId;
            ClientIdBox.Text = res.ClientId;
            TenantBox.Text = res.TenantId;
            // Drops any cached sign-in so the next run uses the newly set-up client id.
            _auth = null;
            SaveSettings();
            SetStatus(() => T.Format("Status.TenantFertig", res.SignedInAs));
            ShowNotice(StatusKind.Ok, T["Einrichtung.Fertig"],
                T.Format("Einrichtung.FertigText", res.SignedInAs));
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or InvalidOperationException or TimeoutException or Microsoft.Identity.Client.MsalException or ArgumentException)
        {
            SetStatus(() => T["Status.Bereit"]);
            ShowNotice(StatusKind.Warning, T["Hinweis.TenantEinrichten"], ex.Message);
        }
        finally
        {
            TenantRunButton.IsEnabled = TenantSetupButton.IsEnabled = true;
            BusyBar.Visibility = Visibility.Collapsed;
        }
    }

    private async void TenantSignOut_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Signs out through the cached sign-in or, if none exists, a temporary one built from
            // the saved ids; without both ids only the cache is dropped.
            if (!string.IsNullOrWhiteSpace(_settings.ClientId) && !string.IsNullOrWhiteSpace(_settings.Tenant))
                await (_auth ?? new DALSARIO.M365Checker.Core.Tenant.TenantAuth(_settings.ClientId!, _settings.Tenant!)).SignOutAsync();
            _auth = null;
            SetStatus(() => T["Status.Abgemeldet"]);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            ShowNotice(StatusKind.Error, T["Hinweis.TenantFehler"], ex.Message);
        }
    }

    /// <summary>
    /// Both buttons do nothing until a tenant run has produced a report path.
    /// </summary>
    private void TenantOpenReport_Click(object sender, RoutedEventArgs e) { if (_tenantReportPath != null) OpenPath(_tenantReportPath, select: false); }
    private void TenantOpenFolder_Click(object sender, RoutedEventArgs e) { if (_tenantReportPath != null) OpenPath(_tenantReportPath, select: true); }
}

/// <summary>Eine Zeile des Verlaufs: Ergebnis, Datei, Zeitpunkt und Betreff in einer Zeile.</summary>
public class HistoryRow
{
    /// <summary>
    /// Status colour of the row, taken from the mail's verdict.
    /// </summary>
    public StatusKind Kind { get; }
    public string Verdict { get; }
    public string File { get; }
    public string Detail { get; }
    /// <summary>
    /// The full check result, kept so selecting the row can show it again.
    /// </summary>
    public DALSARIO.M365Checker.Core.MailCheckResult Result { get; }

    public HistoryRow(StatusKind kind, string verdict, string file, string detail, DALSARIO.M365Checker.Core.MailCheckResult result)
    {
        Kind = kind;
        Verdict = verdict;
        File = file;
        Detail = detail;
        Result = result;
    }
}

/// <summary>
/// Ein Warnzeichen, ein Link oder eine Anlage für die Tabelle im Ergebnis.
/// Feste Modellklassen statt anonymer Objekte, damit die Datenbindung der
/// XAML-Dateien die Eigenschaften nach Namen findet.
/// </summary>
public record FindingRow(StatusKind Kind, string Verdict, int Points, string Points2, string What, string Details, bool Allowed = false);
/// <summary>
/// Points stays numeric next to the display texts; What and Details carry line breaks for
/// multi-line cells.
/// </summary>
public record LinkRow(StatusKind Kind, string Verdict, int Points, string What, string Details);
public record AttachmentRow(StatusKind Kind, string Verdict, int Points, string What, string Details);

/// <summary>Ein Befund des Tenants für die Tabelle im Ergebnis.</summary>
public record TenantRow(StatusKind Kind, string Verdict, DALSARIO.M365Checker.Core.Tenant.Severity Severity, string Finding, string Affected);
