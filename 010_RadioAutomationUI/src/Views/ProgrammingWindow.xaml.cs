using System.Windows;
using RadioAutomation.UI.ViewModels;

namespace RadioAutomation.UI.Views;

public partial class ProgrammingWindow : Window
{
    public ProgrammingViewModel ViewModel { get; }

    public ProgrammingWindow(ProgrammingViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
        SourceInitialized += (_, _) => DarkTitleBarHelper.Apply(this);
        // Relógios, programas e a grade são lidos quando a janela abre.
        Loaded += async (_, _) => await ViewModel.InitializeAsync();
    }
}
