using CommunityToolkit.Mvvm.ComponentModel;

namespace RadioAutomation.UI.ViewModels;

/// <summary>Um item do evento em andamento; marcado enquanto está no ar.</summary>
public sealed partial class ActiveEventTrackViewModel : ObservableObject
{
    public ActiveEventTrackViewModel(int itemId, string title)
    {
        ItemId = itemId;
        Title = title;
    }

    public int ItemId { get; }

    public string Title { get; }

    [ObservableProperty]
    private bool isPlaying;
}
