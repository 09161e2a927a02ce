/*
 * Wires the data layer into dependency injection. Each method builds one connection factory for
 * its database path and migrates that database at once, before anything is registered. It then
 * registers the factory and the singletons that use it. AddRadioAutomationData covers the main
 * repositories and the list, import and backup services; AddMidiaSchedulerData covers a separate
 * database with its own scripts. Both register ISqliteConnectionFactory, so if both run on one
 * collection, resolving that single interface gives the last registration.
 */
using Microsoft.Extensions.DependencyInjection;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Data.Repositories;

namespace RadioAutomation.Data;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddRadioAutomationData(
        this IServiceCollection services,
        string databasePath,
        string coverArtCacheDirectory,
        string backupsDirectory)
    {
        var factory = new SqliteConnectionFactory(databasePath);
        // Migrations run synchronously during registration, so a failing script throws out of this
        // method and the container is never built.
        new MigrationRunner(factory).ApplyPendingMigrations();

        services.AddSingleton<ISqliteConnectionFactory>(factory);
        services.AddSingleton<ITrackRepository, TrackRepository>();
        services.AddSingleton<ICategoryRepository, CategoryRepository>();
        services.AddSingleton<IPlaylistRepository, PlaylistRepository>();
        services.AddSingleton<ICartRepository, CartRepository>();
        services.AddSingleton<ISettingsStore, SettingsRepository>();
        services.AddSingleton<ISchedulerRepository, SchedulerRepository>();
        services.AddSingleton<IClientRepository, ClientRepository>();
        services.AddSingleton<ICampaignRepository, CampaignRepository>();
        services.AddSingleton<IPlayLogRepository, PlayLogRepository>();
        services.AddSingleton<IWatchdogEventRepository, WatchdogEventRepository>();
        services.AddSingleton<ILicenseCacheRepository, LicenseCacheRepository>();
        services.AddSingleton<IStreamingSourceRepository, StreamingSourceRepository>();
        services.AddSingleton<IProgrammingRepository, ProgrammingRepository>();

        // Factory lambdas are used because these constructors also take plain strings that the
        // container cannot supply.
        services.AddSingleton<ITrackImportService>(sp =>
            new TrackImportService(sp.GetRequiredService<ITrackRepository>(), coverArtCacheDirectory));

        services.AddSingleton<ISeqListService>(sp =>
            new SeqListService(sp.GetRequiredService<ISqliteConnectionFactory>(),
                sp.GetRequiredService<ITrackImportService>(),
                System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(databasePath)) ?? ".", "Listas")));

        services.AddSingleton<IBackupService>(sp =>
            new BackupService(sp.GetRequiredService<ISqliteConnectionFactory>(), backupsDirectory));

        return services;
    }

    /// <summary>
    /// Banco próprio do Midia Scheduler, com migrações separadas
    /// (ver <see cref="MidiaScheduler.MsExchangeStore"/> e os demais serviços registrados aqui).
    /// </summary>
    public static IServiceCollection AddMidiaSchedulerData(this IServiceCollection services, string databasePath)
    {
        var factory = new SqliteConnectionFactory(databasePath);
        new MigrationRunner(factory, MigrationRunner.MidiaSchedulerMigrations).ApplyPendingMigrations();

        services.AddSingleton<ISqliteConnectionFactory>(factory);
        services.AddSingleton<IMidiaSchedulerRepository, MidiaSchedulerRepository>();

        services.AddSingleton<RadioAutomation.Data.MidiaScheduler.MsExchangeStore>();
        services.AddSingleton<RadioAutomation.Data.MidiaScheduler.MsGenerationStore>();
        services.AddSingleton<RadioAutomation.Data.MidiaScheduler.MsInventoryScanner>();
        services.AddSingleton<RadioAutomation.Data.MidiaScheduler.MsGenerationService>();
        // This instance gets this method's own factory directly, so it stays bound to the
        // scheduler database whatever factory the container resolves.
        services.AddSingleton(new RadioAutomation.Data.MidiaScheduler.MsBackupService(factory, null));
        services.AddSingleton<RadioAutomation.Data.MidiaScheduler.MsDiagnosticsService>();
        return services;
    }
}
