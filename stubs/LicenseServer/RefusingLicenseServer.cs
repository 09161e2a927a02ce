// Stand-in for the licence server, which cannot be had here. It speaks the wire format of
// RadioAutomation.Licensing (LicenseApiClient, UpdateCheckService) on 127.0.0.1 and refuses every
// activation and validation with an {"error": ...} body, and answers that no update exists. It signs
// nothing and makes no key, so nothing it says can pass the program's licence check.
// A run points setting license.server_url at Url.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace LicenseServer;

public sealed class RefusingLicenseServer : IDisposable
{
    public const string ActivationRefused = "Chave de licença não reconhecida por este servidor.";
    public const string ValidationRefused = "Nenhuma licença ativa para esta instalação.";

    private readonly HttpListener _listener = new();
    private readonly TextWriter? _log;
    private readonly Task _loop;

    /// <param name="port">0 takes a free port.</param>
    public RefusingLicenseServer(int port = 0, TextWriter? log = null)
    {
        _log = log;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _loop = Task.Run(LoopAsync);
    }

    /// <summary>The value for setting license.server_url.</summary>
    public string Url { get; }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            catch (HttpListenerException)
            {
                return;
            }

            var request = context.Request;
            var path = request.Url?.AbsolutePath ?? "";
            var (status, body) = (request.HttpMethod, path) switch
            {
                ("POST", "/api/activate") => (403, (object)new { error = ActivationRefused }),
                ("POST", "/api/validate") => (403, new { error = ValidationRefused }),
                ("GET", "/api/updates/manifest") => (200, new { updateAvailable = false }),
                _ => (404, new { error = "Rota desconhecida." })
            };
            _log?.WriteLine($"{request.HttpMethod} {path} -> {status}");

            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        try
        {
            _loop.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
        }
    }
}
