using System.Windows;
using DALSARIO.M365Checker.Core;
using Dalsario.Design;

namespace DALSARIO.M365Checker;

/// <summary>
/// Start: Einstellungen laden, Sprache und Darstellung setzen, Hauptfenster zeigen. Das Fenster
/// liest die Sprache und die Dateien der Befehlszeile selbst.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var settings = CheckerSettings.Load();
        // A blank language falls back to the system's through Lang.Parse.
        DalsarioTexts.Instance.SetLanguage(settings.Language ?? "");
        DalsarioTheme.Apply(Enum.TryParse<DalsarioThemeMode>(settings.Theme, out var mode) && Enum.IsDefined(mode) ? mode : DalsarioThemeMode.System);
        new MainWindow(settings).Show();
    }
}
