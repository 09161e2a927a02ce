using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RadioAutomation.UI.Views;

/// <summary>Grava uma tecla de atalho: o operador aperta a tecla e ela vira o nome guardado.</summary>
public static class KeyCaptureDialog
{
    /// <summary>Nome da tecla para mostrar ao operador ("D1" → "1", "Escape" → "Esc").</summary>
    public static string DisplayName(string key)
    {
        if (string.IsNullOrEmpty(key)) return string.Empty;
        if (key.Length == 2 && key[0] is 'D' or 'd' && char.IsDigit(key[1])) return key[1..];
        if (key.StartsWith("NumPad", StringComparison.OrdinalIgnoreCase)) return "Num " + key[6..];
        return key.ToUpperInvariant() switch
        {
            "ESCAPE" => "Esc",
            "SPACE" => "Espaço",
            "RETURN" or "ENTER" => "Enter",
            "BACK" => "Backspace",
            "OEMPLUS" => "+",
            "OEMMINUS" => "-",
            _ => key,
        };
    }

    /// <summary>
    /// Nome da tecla no formato que o atalho compara (o mesmo que a janela principal passa ao
    /// disparo): o dígito das teclas de número, senão o nome do <see cref="Key"/>.
    /// </summary>
    public static string KeyName(Key key) => key switch
    {
        >= Key.D0 and <= Key.D9 => (key - Key.D0).ToString(),
        >= Key.NumPad0 and <= Key.NumPad9 => (key - Key.NumPad0).ToString(),
        _ => key.ToString(),
    };

    /// <summary>Espera uma tecla. Devolve o nome dela, "" para limpar o atalho, ou null se cancelou.</summary>
    public static string? Capture(Window? owner, string title)
    {
        string? result = null;
        var text = new TextBlock
        {
            Text = "Aperte a tecla do atalho.\nDelete limpa o atalho; Esc cancela.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(18),
            MinWidth = 300,
        };
        var window = InputDialog.Shell(owner, title, text);
        window.PreviewKeyDown += (_, e) =>
        {
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            e.Handled = true;
            if (key == Key.Escape)
            {
                window.DialogResult = false;
                return;
            }
            if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt)
                return;
            result = key == Key.Delete ? string.Empty : KeyName(key);
            window.DialogResult = true;
        };
        return window.ShowDialog() == true ? result : null;
    }
}
