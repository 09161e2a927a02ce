/*
 * Shows the scheduler view model and gives the window a dark title bar once its handle exists.
 */
using System.Windows;
using RadioAutomation.UI.ViewModels;

namespace RadioAutomation.UI.Views;

public partial class SchedulerWindow : Window
{
    public SchedulerWindow(SchedulerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        SourceInitialized += (_, _) => DarkTitleBarHelper.Apply(this);
    }
}
