using CommunityToolkit.Mvvm.ComponentModel;
using RadioAutomation.Core.Models;

namespace RadioAutomation.UI.ViewModels;

public partial class CartViewModel : ObservableObject
{
    /// <summary>Cor neutra usada quando o slot não tem cart atribuído.</summary>
    public const string EmptyColorHex = "#16161A";

    public Cart Model { get; }

    public CartViewModel(Cart model)
    {
        Model = model;
    }

    /// <summary>
    /// Constrói a célula placeholder para um slot sem cart. Id=0 indica
    /// "vazia" (ver <see cref="IsEmpty"/>).
    /// </summary>
    public static CartViewModel EmptySlot(int bankId, int slotNumber) =>
        new(new Cart
        {
            BankId = bankId,
            SlotNumber = slotNumber,
            ColorHex = EmptyColorHex
        });

    public int Id => Model.Id;
    /// <summary>
    /// Id 0 marks an empty slot, which is the default for the Cart built in EmptySlot because that
    /// builder sets no Id.
    /// </summary>
    public bool IsEmpty => Model.Id == 0;
    public int Number => Model.SlotNumber;
    public string Name => IsEmpty ? "+" : Model.Name;
    public string Hotkey => Model.Hotkey;
    /// <summary>
    /// Empty slots always show the neutral colour, whatever the model holds.
    /// </summary>
    public string ColorHex => IsEmpty ? EmptyColorHex : Model.ColorHex;
    public bool HasTrack => Model.Track is not null;
    /// <summary>
    /// The m:ss format drops hours, so a track of 1 h 5 min 3 s shows as 5:03.
    /// </summary>
    public string DurationLabel => Model.Track is null
        ? string.Empty
        : Model.Track.Duration.ToString(@"m\:ss");

    [ObservableProperty] private bool isPlaying;
}
