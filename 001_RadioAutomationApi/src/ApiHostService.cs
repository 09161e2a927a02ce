using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.PadPro;

namespace RadioAutomation.Api;

/// <summary>
/// Hospeda o servidor HTTP do Programador dentro do processo da aplicação.
/// Reaproveita os serviços já registrados no host da aplicação.
/// </summary>
public sealed class ApiHostService : IHostedService, IDisposable
{
    /// <summary>Chave das configurações que decide se o servidor atende a rede.</summary>
    public const string LanEnabledKey = "programmer.lan_enabled";

    /// <summary>
    /// Inner web host; null before the first start, after a stop, and after a start that failed
    /// inside StartAsync.
    /// </summary>
    private IHost? _webHost;
    private readonly IServiceProvider _rootProvider;
    private readonly int _port;
    private readonly string _mediaDirectory;
    /// <summary>
    /// Allows one holder at a time, so start, stop and restart never touch _webHost concurrently.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ApiHostService(IServiceProvider rootProvider, int port = 5280, string? mediaDirectory = null)
    {
        _rootProvider = rootProvider;
        _port = port;
        // When no folder is given, media goes to a fixed subfolder of the machine-wide common
        // application data folder; the path is handed to MapProgrammerApi.
        _mediaDirectory = mediaDirectory
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "ObriTec", "Midia");
    }

    /// <summary>Se o servidor está atendendo a rede local.</summary>
    public bool IsLanEnabled { get; private set; }

    /// <summary>Motivo da última falha ao iniciar (ex.: porta em uso); null se ok.</summary>
    public string? StartError { get; private set; }

    /// <summary>Sobe o servidor, na rede local ou só em localhost conforme a configuração.</summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // StartError is cleared only after a successful start; any failure other than
        // cancellation, such as the port already in use, is recorded and the half-built host is
        // disposed so the next start begins from null. Cancellation propagates to the caller
        // instead.
        try { await StartCoreAsync(cancellationToken).ConfigureAwait(false); StartError = null; }
        catch (Exception ex) when (ex is not OperationCanceledException) { StartError = ex.Message; _webHost?.Dispose(); _webHost = null; }
        finally { _gate.Release(); }
    }

    /// <summary>Reinicia o servidor aplicando as configurações atuais (muda a interface de escuta).</summary>
    public async Task RestartAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Stopping first frees the port so the new host can bind it on the newly chosen
            // interface; unlike StartAsync nothing is caught here, so an exception from either
            // step reaches the caller and StartError is left as it was.
            await StopCoreAsync(CancellationToken.None).ConfigureAwait(false);
            await StartCoreAsync(CancellationToken.None).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    private async Task StartCoreAsync(CancellationToken ct)
    {
        // Liga na LAN se estiver habilitado (em 0.0.0.0); senão só em localhost.
        var settings = _rootProvider.GetRequiredService<ISettingsStore>();
        var lanRaw = await settings.GetAsync(LanEnabledKey).ConfigureAwait(false);
        // Only the exact string "1" enables LAN listening; a missing value, null or anything else
        // such as "true" keeps the server on localhost.
        IsLanEnabled = lanRaw == "1";
        // Registered below as this exact instance, so the guard middleware and endpoints of the
        // inner host share this object's sessions and lockout counters.
        var auth = _rootProvider.GetRequiredService<ProgrammerAuth>();

        // Interface web do Programador: se existir a pasta programador junto da
        // .exe, é servida em /programador.
        var webRoot = Path.Combine(AppContext.BaseDirectory, "programador");

        var lan = IsLanEnabled;
        _webHost = Host.CreateDefaultBuilder()
            .ConfigureWebHostDefaults(web =>
            {
                web.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null); // upload de áudio sem teto
                web.UseUrls(lan ? $"http://0.0.0.0:{_port}" : $"http://localhost:{_port}");
                web.ConfigureServices(services =>
                {
                    services.AddRouting();
                    // Enums are written and read as their names in JSON rather than as numbers.
                    services.Configure<JsonOptions>(o =>
                        o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
                    // Both Kestrel's request body limit above and this multipart limit have to be
                    // lifted, otherwise a large audio upload is rejected by whichever limit is
                    // lower.
                    services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(o =>
                        o.MultipartBodyLengthLimit = long.MaxValue); // upload sem teto

                    // Each service is resolved from the root provider now and registered as that
                    // instance, so the inner host never builds its own copies; if any one is
                    // missing from the root, GetRequiredService throws and the start fails.
                    services.AddSingleton(auth);
                    services.AddSingleton(_rootProvider.GetRequiredService<IAudioEngine>());
                    services.AddSingleton(_rootProvider.GetRequiredService<IPlaylistRepository>());
                    services.AddSingleton(_rootProvider.GetRequiredService<IScheduler>());
                    services.AddSingleton(_rootProvider.GetRequiredService<ISettingsStore>());
                    services.AddSingleton(_rootProvider.GetRequiredService<ITrackRepository>());
                    services.AddSingleton(_rootProvider.GetRequiredService<ICategoryRepository>());
                    services.AddSingleton(_rootProvider.GetRequiredService<ITrackImportService>());
                    services.AddSingleton(_rootProvider.GetRequiredService<IProgrammingRepository>());
                    services.AddSingleton(_rootProvider.GetRequiredService<ISeqListService>());
                    services.AddSingleton(_rootProvider.GetRequiredService<IProgrammingService>());
                    services.AddSingleton(_rootProvider.GetRequiredService<IPlayLogRepository>());
                    services.AddSingleton(_rootProvider.GetRequiredService<IClientRepository>());
                    services.AddSingleton(_rootProvider.GetRequiredService<ICampaignRepository>());
                    services.AddSingleton(_rootProvider.GetRequiredService<ICartPlaybackController>());
                    services.AddSingleton(_rootProvider.GetRequiredService<ICartRepository>());
                    services.AddSingleton(_rootProvider.GetRequiredService<IListCommandService>());

                    // Central de Controle (Pad Pro) no mesmo host e no mesmo banco.
                    var dataDir = Environment.GetEnvironmentVariable("RADIOAUTOMATION_DATA_DIR");
                    // An unset or empty environment variable falls back to a RadioAutomation
                    // folder under the roaming application data folder; either way the file name
                    // is radioautomation.db.
                    if (string.IsNullOrEmpty(dataDir))
                        dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RadioAutomation");
                    services.AddPadPro($"Data Source={Path.Combine(dataDir, "radioautomation.db")}");
                });
                web.Configure(app =>
                {
                    // The folder is checked once per start, so a folder added later is only served
                    // at /programador after a restart.
                    if (Directory.Exists(webRoot))
                    {
                        var fileProvider = new PhysicalFileProvider(webRoot);
                        // Has to come before UseStaticFiles: it rewrites a request for
                        // /programador/ to the folder's default document, which the static file
                        // middleware then serves.
                        app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = fileProvider, RequestPath = "/programador" });
                        // no-store makes browsers fetch the interface files again on every load; a
                        // file found here is answered before the guard runs, so these pages need
                        // no session.
                        app.UseStaticFiles(new StaticFileOptions
                        {
                            FileProvider = fileProvider,
                            RequestPath = "/programador",
                            OnPrepareResponse = ctx => ctx.Context.Response.Headers.CacheControl = "no-store, max-age=0",
                        });
                    }
                    app.UsePadPro(app.ApplicationServices);

                    // Placed before routing and endpoints, so a request the guard rejects never
                    // reaches any mapped handler.
                    app.UseMiddleware<ProgrammerGuardMiddleware>();
                    app.UseRouting();
                    app.UseEndpoints(endpoints =>
                    {
                        endpoints.MapRadioAutomationApi();
                        endpoints.MapProgrammerApi(_mediaDirectory);
                        endpoints.MapPadEndpoints();
                    });
                });
            })
            .Build();

        await _webHost.StartAsync(ct).ConfigureAwait(false);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await StopCoreAsync(cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private async Task StopCoreAsync(CancellationToken ct)
    {
        // With no host running this returns at once, so repeated stops do nothing.
        if (_webHost is null) return;
        await _webHost.StopAsync(ct).ConfigureAwait(false);
        _webHost.Dispose();
        _webHost = null;
    }

    /// <summary>
    /// Disposes the host without stopping it first and without waiting on the gate.
    /// </summary>
    public void Dispose() => _webHost?.Dispose();
}

public sealed class ProgrammerGuardMiddleware
{
    private readonly RequestDelegate _next;

    public ProgrammerGuardMiddleware(RequestDelegate next) => _next = next;

    /// <summary>
    /// ProgrammerAuth is injected per request from the inner host's container, which holds the
    /// single instance registered by ApiHostService.
    /// </summary>
    public async Task InvokeAsync(HttpContext ctx, ProgrammerAuth auth)
    {
        var path = ctx.Request.Path.Value ?? "/";
        // Passes through without checks: every path outside /api, the exact ping and login paths,
        // and anything under the two Pad Pro pairing prefixes.
        if (!path.StartsWith("/api", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/api/v1/ping", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/api/v1/login", StringComparison.OrdinalIgnoreCase)
            // Callback do agente do Pad Pro: público.
            || path.StartsWith("/api/v1/pad/pairing/exchange", StringComparison.OrdinalIgnoreCase)
            // Página pública do QR de pareamento.
            || path.StartsWith("/api/v1/pad/pairing/qr", StringComparison.OrdinalIgnoreCase))
        {
            await _next(ctx);
            return;
        }

        var loopback = ProgrammerAuth.IsLoopback(ctx);

        // acesso local liberado sem PIN cadastrado; fora disso exige sessão válida
        var legacy = !path.StartsWith("/api/v1", StringComparison.OrdinalIgnoreCase);
        // The settings store is read on every guarded request, so a newly set PIN takes effect on
        // the next call.
        var hasPin = await auth.HasPinAsync();
        var haveSession = auth.IsSessionValid(ctx.Request.Cookies[ProgrammerAuth.CookieName]);
        if (!haveSession && !(loopback && legacy) && !(loopback && !hasPin))
        {
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await ctx.Response.WriteAsJsonAsync(new { error = "Entre com o PIN." });
            return;
        }

        await _next(ctx);
    }
}
