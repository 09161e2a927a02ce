using System.Windows;
using RadioAutomation.UI.ViewModels;

namespace RadioAutomation.UI.Views;

public partial class CommercialWindow : Window
{
    public CommercialWindow(CommercialViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        SourceInitialized += (_, _) => DarkTitleBarHelper.Apply(this);
    }
}
