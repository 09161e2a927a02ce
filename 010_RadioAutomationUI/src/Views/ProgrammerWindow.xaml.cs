/*
 * Lets the operator open the local programmer web page, allow or block network access to it, and
 * set its PIN. RefreshAsync repaints the PIN text, the LAN checkbox and the address list from the
 * auth service and the API host. Toggling LAN saves the setting and restarts the host. If the
 * restart fails, the setting is turned back off and the host restarted again. When enabling, the
 * window also tries to add an inbound firewall rule for the port.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using RadioAutomation.Api;
using RadioAutomation.Core.Interfaces;

namespace RadioAutomation.UI.Views;

/// <summary>
/// Tela do Programador: abrir, liberar na rede e definir o PIN.
/// </summary>
public partial class ProgrammerWindow : Window
{
    /// <summary>Regra criada quando o acesso é liberado pela rede.</summary>
    private const string FirewallRuleName = "Midia Radio Studio - Programador";

    private readonly ApiHostService _host;
    private readonly ProgrammerAuth _auth;
    private readonly ISettingsStore _settings;
    /// <summary>
    /// Taken once from the options; every URL and the firewall rule use this port.
    /// </summary>
    private readonly int _port;
    /// <summary>
    /// Set while RefreshAsync writes LanCheck, so OnLanClick ignores changes made by the repaint
    /// itself.
    /// </summary>
    private bool _loading;

    public ProgrammerWindow(ApiHostService host, ProgrammerAuth auth, ISettingsStore settings, ApiOptions options)
    {
        InitializeComponent();
        _host = host;
        _auth = auth;
        _settings = settings;
        _port = options.Port;

        SourceInitialized += (_, _) => DarkTitleBarHelper.Apply(this);
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        _loading = true;
        var hasPin = await _auth.HasPinAsync();
        PinInfo.Text = hasPin ? "PIN definido. Digite outro abaixo para trocar." : "Nenhum PIN definido ainda.";

        LanCheck.IsChecked = _host.IsLanEnabled;
        LanInfo.Text = _host.IsLanEnabled
            ? "Nos outros computadores, abra no navegador o endereço abaixo e digite o PIN:"
            : "Desligado: só este computador acessa.";

        var addresses = LocalAddresses().Select(ip => $"http://{ip}:{_port}/programador").ToList();
        // Addresses are shown only when LAN access is on and at least one address was found.
        AddressBox.Visibility = _host.IsLanEnabled && addresses.Count > 0
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        AddressBox.Text = string.Join("   ou   ", addresses);
        _loading = false;
    }

    /// <summary>
    /// Keeps only IPv4 unicast addresses on interfaces that are up and not loopback, with
    /// duplicates removed.
    /// </summary>
    private static IEnumerable<string> LocalAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(a.Address))
            .Select(a => a.Address.ToString())
            .Distinct();

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        // Dentro do aplicativo da casa (sem barra de endereço); navegador comum se o Edge não abrir.
        var url = $"http://localhost:{_port}/programador";
        // Any failure starting the app-mode launch falls back to opening the URL through the
        // shell's default handler.
        try { Process.Start(new ProcessStartInfo("msedge.exe", "--app=" + url) { UseShellExecute = true }); }
        catch (Exception) { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
    }

    private async void OnLanClick(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // When Click fires, IsChecked already holds the state the user just chose.
        var enable = LanCheck.IsChecked == true;

        // Network access requires a PIN; without one, the checkbox is reverted and nothing is
        // saved.
        if (enable && !await _auth.HasPinAsync())
        {
            MessageBox.Show(this, "Crie um PIN antes de liberar o acesso pela rede.",
                "Programador", MessageBoxButton.OK, MessageBoxImage.Information);
            LanCheck.IsChecked = false;
            return;
        }

        await _settings.SetAsync("programmer.lan_enabled", enable ? "1" : "0");
        try
        {
            await _host.RestartAsync();
        }
        catch (Exception ex)
        {
            // Porta ocupada ou faltou permissão: volta para o local (que já está de pé).
            await _settings.SetAsync("programmer.lan_enabled", "0");
            // This second restart runs with the flag at "0", returning the host to local-only
            // mode.
            await _host.RestartAsync();
            MessageBox.Show(this, "Não foi possível liberar a rede: " + ex.Message,
                "Programador", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        if (enable) TryAllowFirewall();

        // Repaints from the host's actual state, so after the fallback the checkbox shows off
        // again.
        await RefreshAsync();
    }

    /// <summary>
    /// Libera a porta no Firewall do Windows — sem isso o computador fica invisível aos outros
    /// mesmo com o Programador pronto. Exige elevar: se o usuário recusar ou a conta não for
    /// administradora, avisa e o operador libera a porta manualmente.
    /// </summary>
    private void TryAllowFirewall()
    {
        try
        {
            // Adds an inbound TCP allow rule for the API port, limited to the private and domain
            // profiles.
            var args = $"advfirewall firewall add rule name=\"{FirewallRuleName}\" dir=in action=allow protocol=TCP localport={_port} profile=private,domain";
            // The "runas" verb requests elevation and needs UseShellExecute; declining the prompt
            // throws and lands in the catch below.
            var psi = new ProcessStartInfo("netsh", args) { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
            using var process = Process.Start(psi);
            // Waits at most 15 seconds for the rule to be added; Start may return null, which the
            // null check covers.
            process?.WaitForExit(15_000);
        }
        catch (Exception)
        {
            MessageBox.Show(this,
                "Sem a permissão de administrador o Firewall do Windows pode bloquear os outros computadores."
                + $"\nReinstale com o instalador ou libere a porta {_port} manualmente.",
                "Programador", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void OnSavePin(object sender, RoutedEventArgs e)
    {
        // Validation is left to ProgrammerAuth.IsValidPin; the message states its 4 to 32
        // character range.
        if (!ProgrammerAuth.IsValidPin(PinBox.Password))
        {
            MessageBox.Show(this, "O PIN precisa ter de 4 a 32 caracteres.",
                "Programador", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        await _auth.SetPinAsync(PinBox.Password);
        // The box is cleared once the PIN is stored, so the PIN does not stay in the window.
        PinBox.Clear();
        await RefreshAsync();
        MessageBox.Show(this, "PIN salvo. Quem estava conectado precisará entrar de novo.",
            "Programador", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
