using Microsoft.Extensions.DependencyInjection;

namespace RadioAutomation.Reporting;

/// <summary>Registro dos servicos da camada Reporting no container de DI do app.</summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddRadioAutomationReporting(this IServiceCollection services)
    {
        // PlaybackLoggingService must be resolved at least once to subscribe; as a singleton, the
        // container disposes it, which unsubscribes it, on shutdown.
        services.AddSingleton<PlaybackLoggingService>();
        services.AddSingleton<PlayLogQueryService>();
        services.AddSingleton<CommercialForecastService>();
        return services;
    }
}
