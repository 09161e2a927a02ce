using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.PadPro;

namespace RadioAutomation.Api;

/// <summary>Registers the local LAN <see cref="ApiHostService"/>, exposing the app's core services over HTTP.</summary>
public static class ServiceCollectionExtensions
{
    /// <param name="port">Port the LAN API listens on (default 5280).</param>
    /// <param name="mediaDirectory">
    /// Audio root directory handed to the API host. Null leaves it unset.
    /// </param>
    public static IServiceCollection AddRadioAutomationApi(
        this IServiceCollection services,
        int port = 5280,
        string? mediaDirectory = null)
    {
        // Port is passed separately to ApiHostService, so changing one without the other diverges.
        services.AddSingleton(new ApiOptions(port));
        // ProgrammerAuth requires an ISettingsStore registration; resolution fails at first use
        // otherwise.
        services.AddSingleton(sp => new ProgrammerAuth(sp.GetRequiredService<ISettingsStore>()));
        services.AddSingleton(sp => new ApiHostService(sp, port, mediaDirectory));
        // Resolves the singleton registered above, so the hosted service and anyone injecting
        // ApiHostService share one instance; registering the type directly as a hosted service
        // would create a second host.
        services.AddHostedService(sp => sp.GetRequiredService<ApiHostService>());
        return services;
    }
}

/// <summary>The local LAN API's own options.</summary>
public record ApiOptions(int Port);
