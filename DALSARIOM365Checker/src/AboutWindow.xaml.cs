using System.Windows;

namespace DALSARIO.M365Checker;

/// <summary>Produktname und Version; OK schließt.</summary>
public partial class AboutWindow : Window
{
    public AboutWindow(string version)
    {
        InitializeComponent();
        // The version fills the single {0} placeholder of the Status.Version text.
        VersionText.Text = Dalsario.Design.DalsarioTexts.Instance.Format("Status.Version", version);
    }
}
