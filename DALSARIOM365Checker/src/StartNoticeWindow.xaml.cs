using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace DALSARIO.M365Checker;

/// <summary>
/// What the checker needs the operator to be true of their account, shown once
/// on demand from the start page.
/// </summary>
public partial class StartNoticeWindow : Window
{
    public StartNoticeWindow() => InitializeComponent();

    private void Ok_Click(object sender, RoutedEventArgs e) => Close();

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        OpenLink(e.Uri.AbsoluteUri);
        // Marks the event handled so the Hyperlink does no navigation of its own.
        e.Handled = true;
    }

    /// <summary>
    /// Opens a link in the browser. On a box without one the address is
    /// copied to the clipboard instead, so the page can be opened from a
    /// browser that is there.
    /// </summary>
    internal static bool OpenLink(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // The clipboard can be held by another process; that failure is ignored and false
            // still tells the caller no browser opened.
            try { Clipboard.SetText(url); } catch (System.Runtime.InteropServices.COMException) { }
            return false;
        }
    }
}
