/*
 * Registers the RemotePad PRO services in dependency injection, then exposes the tablet WebSocket
 * endpoint at /pad/ws and migrates the SQLite database at startup. Every service is a singleton
 * except PadMeterService, which is registered as a hosted service. AddPadPro must run before
 * either UsePadPro overload, because both resolve PadRepository and PadWebSocketHub from the
 * container. The WebApplication overload gets the hub through handler injection, while the
 * IApplicationBuilder overload resolves it from the provider it is given.
 */
using RadioAutomation.PadPro.Data;
using RadioAutomation.PadPro.Services;
using RadioAutomation.PadPro.WebSocket;

namespace RadioAutomation.PadPro;

public static class PadServiceExtensions
{
    /// <summary>
    /// Registra todos os serviços e endpoints do módulo RemotePad PRO.
    /// </summary>
    public static IServiceCollection AddPadPro(this IServiceCollection services, string sqliteConnectionString)
    {
        // The repository is built here from the connection string, so the migration in UsePadPro
        // runs on this same instance.
        services.AddSingleton(new PadRepository(sqliteConnectionString));
        services.AddSingleton<PadWebSocketHub>();
        services.AddSingleton<PadDeviceService>();
        services.AddSingleton<PadStateBuilder>();
        services.AddSingleton<PadCommandDispatcher>();
        services.AddHostedService<PadMeterService>();
        return services;
    }

    /// <summary>
    /// Habilita o WebSocket para tablets e migra o banco SQLite.
    /// </summary>
    public static WebApplication UsePadPro(this WebApplication app)
    {
        // WebSocket para tablets
        app.UseWebSockets(new Microsoft.AspNetCore.Builder.WebSocketOptions
        {
            KeepAliveInterval = TimeSpan.FromSeconds(30)
        });

        // The hub is injected into the handler from the container, so every connection reaches the
        // same singleton instance.
        app.Map("/pad/ws", async (HttpContext context, PadWebSocketHub hub) =>
        {
            // A plain HTTP request to this path gets a 400 response and never reaches the hub's
            // token check.
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                await context.Response.WriteAsync("Requisição WebSocket esperada.");
                return;
            }

            await hub.AcceptAsync(context);
        });

        // Migra banco RemotePad PRO
        var repo = app.Services.GetRequiredService<PadRepository>();
        // Blocks until the migration finishes, so the schema exists before UsePadPro returns.
        repo.MigrateAsync().GetAwaiter().GetResult();

        return app;
    }

    /// <summary>
    /// Mesmo que UsePadPro mas aceita IApplicationBuilder.
    /// </summary>
    public static IApplicationBuilder UsePadPro(this IApplicationBuilder app, IServiceProvider services)
    {
        app.UseWebSockets(new Microsoft.AspNetCore.Builder.WebSocketOptions
        {
            KeepAliveInterval = TimeSpan.FromSeconds(30)
        });

        // Requests under /pad/ws go to this branch, and Run makes it terminal, so later middleware
        // never sees them.
        app.Map("/pad/ws", branch =>
        {
            branch.Run(async context =>
            {
                if (!context.WebSockets.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    await context.Response.WriteAsync("Requisição WebSocket esperada.");
                    return;
                }
                // The hub is resolved for each request, but as a singleton it is the same instance
                // every time.
                var hub = services.GetRequiredService<PadWebSocketHub>();
                await hub.AcceptAsync(context);
            });
        });

        var repo = services.GetRequiredService<PadRepository>();
        repo.MigrateAsync().GetAwaiter().GetResult();

        return app;
    }

    /// <summary>
    /// Registra os endpoints REST do PadPro no roteador.
    /// </summary>
    public static IEndpointRouteBuilder MapPadEndpoints(this IEndpointRouteBuilder endpoints)
    {
        Endpoints.PadEndpoints.MapPadEndpoints(endpoints);
        return endpoints;
    }
}
