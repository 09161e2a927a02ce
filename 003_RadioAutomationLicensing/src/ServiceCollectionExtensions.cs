/*
 * Registers the licensing services and the update checker as singletons, so each service provider
 * shares one instance of each.
 */
using Microsoft.Extensions.DependencyInjection;
using RadioAutomation.Core.Interfaces;

namespace RadioAutomation.Licensing;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddRadioAutomationLicensing(this IServiceCollection services)
    {
        services.AddSingleton<InstallationIdProvider>();
        services.AddSingleton<LicenseApiClient>();
        services.AddSingleton<LicenseService>();
        // The interface is forwarded to the concrete registration, so both resolve to the same
        // object instead of two instances.
        services.AddSingleton<ILicenseService>(sp => sp.GetRequiredService<LicenseService>());
        services.AddSingleton<UpdateCheckService>();
        services.AddSingleton<IUpdateCheckService>(sp => sp.GetRequiredService<UpdateCheckService>());
        return services;
    }
}
