using CommunityToolkit.Mvvm.ComponentModel;

namespace RadioAutomation.UI.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
}
