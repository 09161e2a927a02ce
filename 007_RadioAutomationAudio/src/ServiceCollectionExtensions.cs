using Microsoft.Extensions.DependencyInjection;
using RadioAutomation.Core.Interfaces;

namespace RadioAutomation.Audio;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddRadioAutomationAudio(this IServiceCollection services)
    {
        // Singleton: o áudio precisa ser uno e único durante toda a sessão.
        services.AddSingleton<MasterBus>();
        services.AddSingleton<LoudnessService>();

        // O PlaybackEngine é registrado uma única vez e também exposto como IAudioEngine.
        services.AddSingleton<PlaybackEngine>();
        // Resolving IAudioEngine returns the same PlaybackEngine singleton. Registering it with a
        // type mapping would create a second engine.
        services.AddSingleton<IAudioEngine>(sp => sp.GetRequiredService<PlaybackEngine>());
        services.AddSingleton<ICartPlaybackController, CartPlaybackController>();

        services.AddSingleton<AudioWatchdogService>();

        // A mesma instância atende pela classe concreta e pela interface.
        services.AddSingleton<StreamingOutputService>();
        // Both registrations share one instance, so status and the ffmpeg process are the same
        // whichever type is injected.
        services.AddSingleton<IStreamingOutputService>(sp => sp.GetRequiredService<StreamingOutputService>());

        // Pré-escuta de músicas e comerciais nos cards — independente do MasterBus.
        services.AddSingleton<IPreviewPlayer, PreviewPlayer>();

        // Mesa de ir ao ar: players auxiliares (linha, microfone, retransmissão).
        services.AddSingleton<AuxiliaryPlayers>();
        // These line, microphone and relay services are singletons, so each source enters the mix
        // only once per session.
        services.AddSingleton<ILineInputService, LineInputService>();
        services.AddSingleton<ILiveMicService, LiveMicService>();
        services.AddSingleton<IWebRadioService, WebRadioService>();

        // Publicação do "Agora no Ar".
        services.AddSingleton<NowPlayingPublisher>();

        // Página HTML local com a temperatura atual.
        services.AddSingleton<WeatherHtmlWriter>();

        return services;
    }
}
