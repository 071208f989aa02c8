using DALSARIO.M365Checker.Core.Report;
using System.Windows;

namespace DALSARIO.M365Checker;

/// <summary>
/// The fixed list of recommended next steps, shown on demand from the start page.
/// </summary>
public partial class WhatToDoWindow : Window
{
    public WhatToDoWindow()
    {
        InitializeComponent();
        // Set once at construction; the list does not change while the window is open.
        Items.ItemsSource = ReportWriter.WhatToDo();
    }
}
