using CommunityToolkit.Mvvm.ComponentModel;

namespace RadioAutomation.UI.ViewModels;

/// <summary>Uma opção marcável (dia da semana ou hora) com o valor que ela grava.</summary>
public sealed partial class WeekdayOption : ObservableObject
{
    public WeekdayOption(int value, string label)
    {
        Value = value;
        Label = label;
    }

    public int Value { get; }

    public string Label { get; }

    [ObservableProperty]
    private bool isSelected;
}
