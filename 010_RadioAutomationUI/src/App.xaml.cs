using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RadioAutomation.Api;
using RadioAutomation.Audio;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Data;
using RadioAutomation.Infrastructure;
using RadioAutomation.Licensing;
using RadioAutomation.Reporting;
using RadioAutomation.Scheduler;
using RadioAutomation.Scheduler.MidiaScheduler;
using RadioAutomation.UI.ViewModels;
using RadioAutomation.UI.Views;
using Serilog;

namespace RadioAutomation.UI;

/// <summary>
/// Início do programa: monta todas as partes num host, liga os serviços que precisam de partida
/// e abre a tela do ar.
/// </summary>
public partial class App : Application
{
    private IHost? _host;
    private Mutex? _singleInstance;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Log.Logger = LoggingSetup.CreateLogger();
        AppPaths.EnsureDirectoriesExist();

        // Uma janela só, a não ser que as Configurações liberem várias (arquivo na pasta de dados).
        if (!File.Exists(Path.Combine(AppPaths.DataDirectory, SettingsViewModel.MultiInstanceFlag)))
        {
            _singleInstance = new Mutex(true, "RadioAutomation.UI.SingleInstance", out var first);
            if (!first)
            {
                MessageBox.Show("O programa já está aberto neste computador.", "RadioAutomation",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }
        }

        try
        {
            var builder = Host.CreateApplicationBuilder();
            ConfigureServices(builder.Services);
            _host = builder.Build();
            await StartServicesAsync(_host);

            var main = _host.Services.GetRequiredService<MainWindow>();
            MainWindow = main;
            main.Show();
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "O programa não conseguiu abrir");
            MessageBox.Show("O programa não conseguiu abrir: " + ex.Message, "RadioAutomation",
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>As partes do programa e o que nenhuma delas registra.</summary>
    private static void ConfigureServices(IServiceCollection services)
    {
        services.AddRadioAutomationData(AppPaths.DatabasePath,
            Path.Combine(AppPaths.DataDirectory, "capas"), AppPaths.BackupsDirectory);
        services.AddRadioAutomationAudio();
        services.AddRadioAutomationScheduler();
        services.AddRadioAutomationLicensing();
        services.AddRadioAutomationReporting();
        services.AddRadioAutomationApi(mediaDirectory: MediaFolders.DefaultRoot);

        services.AddSingleton<IListCommandService>(sp => new ListCommandService(
            sp.GetRequiredService<IAudioEngine>(),
            sp.GetRequiredService<IPlaylistRepository>(),
            sp.GetRequiredService<ITrackRepository>(),
            sp.GetRequiredService<ITrackImportService>(),
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<ISeqListService>(),
            sp.GetRequiredService<ILineInputService>(),
            sp.GetRequiredService<SchedulerEngine>(),
            Path.Combine(AppPaths.DataDirectory, "comandos"))
        {
            PlayLogs = sp.GetRequiredService<IPlayLogRepository>(),
        });
        services.AddSingleton<IAnnouncementSource, SchedulerAnnouncements>();
        services.AddSingleton<SweeperService>();
        services.AddSingleton<DailyBackupScheduler>();

        services.AddSingleton<DashboardViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<SchedulerViewModel>();
        services.AddTransient<CommercialViewModel>();
        services.AddTransient<LibraryViewModel>();
        services.AddTransient<ProgrammingViewModel>();
        services.AddTransient<ReportsViewModel>();

        services.AddSingleton<MainWindow>();
        services.AddTransient<SettingsWindow>();
        services.AddTransient<LibraryWindow>();
        services.AddTransient<CommercialWindow>();
        services.AddTransient<ProgrammingWindow>();
        services.AddTransient<ReportsWindow>();
        services.AddTransient<RelayWindow>();
        services.AddTransient<SchedulerWindow>();
        services.AddTransient<ProgrammerWindow>();
    }

    /// <summary>Liga, na ordem, o que precisa de partida antes da tela do ar.</summary>
    private static async Task StartServicesAsync(IHost host)
    {
        var sp = host.Services;

        // Estes se inscrevem nos eventos do motor ao nascer: basta criá-los.
        sp.GetRequiredService<PlaybackLoggingService>();
        sp.GetRequiredService<AudioWatchdogService>();
        sp.GetRequiredService<NowPlayingPublisher>();
        var dtmf = sp.GetRequiredService<DtmfTriggerService>();
        sp.GetRequiredService<SweeperService>();
        sp.GetRequiredService<IListCommandService>();

        var scheduler = sp.GetRequiredService<SchedulerEngine>();
        scheduler.MidiaScheduler = sp.GetRequiredService<MidiaSchedulerBridge>();

        // Saída de áudio e dispositivos guardados nas Configurações, depois a mixagem.
        var store = sp.GetRequiredService<ISettingsStore>();
        var engine = sp.GetRequiredService<IAudioEngine>();
        if (await store.GetAsync("audio.output_device_id") is { Length: > 0 } output)
            engine.SetOutputDevice(output);
        if (await store.GetAsync(SettingsViewModel.PreviewDeviceSettingKey) is { } preview)
            sp.GetRequiredService<IPreviewPlayer>().SetDevice(preview);
        var lineInput = sp.GetRequiredService<ILineInputService>();
        if (await store.GetAsync(SettingsViewModel.LineInputDeviceSettingKey) is { } line)
            lineInput.SetDevice(line);
        if (int.TryParse(await store.GetAsync(SettingsViewModel.LineInputVolumeSettingKey), out var lineVolume))
            lineInput.Volume = lineVolume / 100f;
        var mic = sp.GetRequiredService<ILiveMicService>();
        if (await store.GetAsync(SettingsViewModel.MicDeviceSettingKey) is { } micDevice)
            mic.SetDevice(micDevice);
        if (int.TryParse(await store.GetAsync(SettingsViewModel.MicVolumeSettingKey), out var micVolume))
            mic.Volume = micVolume / 100f;
        sp.GetRequiredService<AuxiliaryPlayers>().Configure(AuxPlayerSlots.Parse(await store.GetAsync(AuxPlayerSlots.SettingKey)));
        SettingsViewModel.ApplyMixing(store, engine);

        // Servidor da rede local (ApiHostService é um serviço hospedado).
        await host.StartAsync();
        await dtmf.LoadAsync();
        // The list's DTMF on/off commands switch the listening as the DTMF window does.
        var listCommands = (ListCommandService)sp.GetRequiredService<IListCommandService>();
        listCommands.DtmfChanged += async (_, _) =>
        {
            // Turning it on needs the licence's "scheduler" feature, as OpenDtmf does; turning it off does not.
            if (listCommands.DtmfEnabled && !sp.GetRequiredService<ILicenseService>().HasFeature("scheduler")) return;
            dtmf.Config.Enabled = listCommands.DtmfEnabled;
            await dtmf.SaveAsync(dtmf.Config);
        };

        var license = sp.GetRequiredService<LicenseService>();
        await license.InitializeAsync();
        license.Start();
        // The main window (its DashboardViewModel) hears the scheduler and the update check from its
        // constructor and reads the licence loaded above: it is made before those two start.
        sp.GetRequiredService<MainWindow>();
        scheduler.Start();
        sp.GetRequiredService<UpdateCheckService>().Start();
        await sp.GetRequiredService<WeatherHtmlWriter>().StartAsync();
        sp.GetRequiredService<DailyBackupScheduler>();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_host != null)
        {
            try
            {
                // Off the UI thread, so no continuation waits for the dispatcher that is blocked here.
                Task.Run(() => _host.StopAsync(TimeSpan.FromSeconds(5))).GetAwaiter().GetResult();
            }
            finally
            {
                _host.Dispose();
            }
        }
        _singleInstance?.Dispose();
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
