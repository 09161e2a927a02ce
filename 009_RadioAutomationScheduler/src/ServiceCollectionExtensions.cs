/*
 * Registers the scheduler's services in a dependency injection container, each as a single
 * instance shared for the container's lifetime.
 */
using Microsoft.Extensions.DependencyInjection;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Data.MidiaScheduler;
using RadioAutomation.Scheduler.MidiaScheduler;
using RadioAutomation.Scheduler.Programming;

namespace RadioAutomation.Scheduler;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Returns the same collection it was given, so further registrations can be chained after this
    /// call.
    /// </summary>
    public static IServiceCollection AddRadioAutomationScheduler(this IServiceCollection services)
    {
        services.AddSingleton<ITemperatureService, TemperatureService>();
        services.AddSingleton<IProgrammingService, ProgrammingEngine>();
        services.AddSingleton<SchedulerEngine>();
        services.AddSingleton<MsExchangeStore>();
        services.AddSingleton<MidiaSchedulerBridge>();
        services.AddSingleton<DtmfTriggerService>();
        // The factory resolves the SchedulerEngine registered above, so asking for IScheduler
        // yields that same single engine instead of a second one.
        services.AddSingleton<IScheduler>(sp => sp.GetRequiredService<SchedulerEngine>());
        return services;
    }
}
