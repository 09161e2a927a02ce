using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RadioAutomation.UI.Converters;

/// <summary>Mostra o elemento só quando o texto ligado não está vazio (avisos que somem sozinhos).</summary>
public class NonEmptyToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
