using System.Windows;
using System.Windows.Input;
using RadioAutomation.UI.ViewModels;

namespace RadioAutomation.UI.Views;

public partial class LibraryWindow : Window
{
    public LibraryWindow(LibraryViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        SourceInitialized += (_, _) => DarkTitleBarHelper.Apply(this);
    }

    /// <summary>Duplo clique numa faixa: vai para a lista do ar.</summary>
    private void Results_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is LibraryViewModel vm && vm.AddSelectedToPlaylistCommand.CanExecute(null))
            vm.AddSelectedToPlaylistCommand.Execute(null);
    }
}
