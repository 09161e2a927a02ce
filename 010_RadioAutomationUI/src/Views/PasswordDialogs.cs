using System.Windows;
using System.Windows.Controls;
using RadioAutomation.Core.Models;

namespace RadioAutomation.UI.Views;

/// <summary>
/// Pedido de senha. Só interrompe quando há senha registrada — sem senha, entra direto.
/// </summary>
public static class PasswordDialogs
{
    /// <summary>Caixa mínima com OK/Cancelar que devolve a senha digitada (null = cancelou).</summary>
    public static string? Ask(Window? owner, string title, string label)
    {
        var box = new PasswordBox { Margin = new Thickness(0, 6, 0, 14), MinWidth = 320 };
        var row = InputDialog.Buttons(out var ok);

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = label, TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 360 });
        panel.Children.Add(box);
        panel.Children.Add(row);

        var window = InputDialog.Shell(owner, title, panel);
        window.Loaded += (_, _) => box.Focus();
        // Cancel closes through IsCancel, which leaves DialogResult false, so the method returns
        // null and not an empty password.
        ok.Click += (_, _) => { window.DialogResult = true; };

        // The password is read only after OK; any other way of closing counts as a cancel.
        return window.ShowDialog() == true ? box.Password : null;
    }

    /// <summary>Confere uma senha com no máximo 3 tentativas. Sem senha registrada, aprova.</summary>
    public static bool Verify(Window? owner, string? stored, string what)
    {
        // With no stored password (null or empty) access is granted without asking.
        if (string.IsNullOrEmpty(stored)) return true;
        for (var tentativa = 0; tentativa < 3; tentativa++)
        {
            var typed = Ask(owner, "Senha", $"Digite a senha para abrir {what}.");
            // Cancel stops at once and does not use up the remaining attempts.
            if (typed == null) return false;
            if (PasswordProtection.Verify(typed, stored)) return true;
            MessageBox.Show(owner, "Senha incorreta.", "Senha", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Three wrong passwords in a row deny access.
        return false;
    }
}
