using CommunityToolkit.Mvvm.ComponentModel;
using RadioAutomation.Core.Models;

namespace RadioAutomation.UI.ViewModels;

/// <summary>
/// View model de uma linha da grade RAP (slot RAP). Expõe o tipo formatado para a
/// lista e a descrição humana do slot, deixando a UI simples.
/// </summary>
public class ClockSlotViewModel
{
    /// <summary>
    /// Number is the display position passed in by the caller, not a value read from the model.
    /// </summary>
    public ClockSlotViewModel(ClockItem model, int number)
    {
        Model = model;
        Number = number;
    }

    public ClockItem Model { get; }

    public int Number { get; }

    public string KindLabel => Model.Kind switch
    {
        ClockItemKind.Category => "CATEGORIA",
        ClockItemKind.Folder => "PASTA ALEATÓRIA",
        ClockItemKind.Command => "ARQUIVO FIXO",
        ClockItemKind.Hour => "HORA CERTA",
        ClockItemKind.Temperature => "TEMPERATURA",
        _ => Model.Kind.ToString()
    };

    /// <summary>
    /// Category slots take their category's colour and fall back to blue when none is set.
    /// </summary>
    public string KindColorHex => Model.Kind switch
    {
        ClockItemKind.Category => Model.CategoryColorHex ?? "#1565C0",
        ClockItemKind.Folder => "#EF6C00",
        ClockItemKind.Command => "#6A1B9A",
        ClockItemKind.Hour => "#C62828",
        ClockItemKind.Temperature => "#00838F",
        _ => "#455A64"
    };

    /// <summary>
    /// Folder slots show the raw folder path, or empty when there is none, instead of Describe().
    /// </summary>
    public string Description => Model.Kind == ClockItemKind.Folder
        ? Model.FolderPath ?? ""
        : Model.Describe();
}
