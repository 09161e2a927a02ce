/*
 * Opens the reports view bound to the given ReportsViewModel and applies the dark title bar once
 * the window handle exists.
 */
using System.Windows;
using RadioAutomation.UI.ViewModels;

namespace RadioAutomation.UI.Views;

public partial class ReportsWindow : Window
{
    public ReportsWindow(ReportsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        SourceInitialized += (_, _) => DarkTitleBarHelper.Apply(this);
    }
}
