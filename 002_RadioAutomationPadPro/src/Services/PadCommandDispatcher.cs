using Microsoft.Extensions.Logging;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.PadPro.Data;
using RadioAutomation.PadPro.Protocol;
using RadioAutomation.PadPro.WebSocket;

namespace RadioAutomation.PadPro.Services;

/// <summary>
/// Turns commands from pad tablets into calls on the audio engine, cart controller, scheduler and
/// repositories, and reports results as events queued on the WebSocket hub. Button presses resolve
/// logical profile, bank and button IDs through the published pad database, so the tablet never
/// handles cart, track or playlist GUIDs.
/// </summary>
public sealed class PadCommandDispatcher
{
    private readonly IAudioEngine      _engine;
    private readonly ICartPlaybackController _cartController;
    private readonly ICartRepository   _cartRepo;
    private readonly IScheduler        _scheduler;
    private readonly IPlaylistRepository _playlistRepo;
    private readonly ITrackRepository  _trackRepo;
    /// <summary>
    /// Holds the published pad layouts, button bindings, layout revisions and FADERPRO channel
    /// settings that button and mixer commands read and update.
    /// </summary>
    private readonly PadRepository     _padRepo;
    private readonly PadWebSocketHub   _hub;
    private readonly PadStateBuilder   _stateBuilder;
    private readonly ILogger<PadCommandDispatcher> _logger;

    /// <summary>
    /// Stores each dependency as given and calls none of them during construction.
    /// </summary>
    public PadCommandDispatcher(
        IAudioEngine        engine,
        ICartPlaybackController cartController,
        ICartRepository     cartRepo,
        IScheduler          scheduler,
        IPlaylistRepository playlistRepo,
        ITrackRepository    trackRepo,
        PadRepository       padRepo,
        PadWebSocketHub     hub,
        PadStateBuilder     stateBuilder,
        ILogger<PadCommandDispatcher> logger)
    {
        _engine          = engine;
        _cartController  = cartController;
        _cartRepo        = cartRepo;
        _scheduler       = scheduler;
        _playlistRepo    = playlistRepo;
        _trackRepo       = trackRepo;
        _padRepo         = padRepo;
        _hub             = hub;
        _stateBuilder    = stateBuilder;
        _logger          = logger;
    }

    /// <summary>
    /// Handles one command per call. Validation failures in the button and channel handlers throw
    /// out of this method, while unknown command types, missing search or playlist payloads and
    /// unparsable binding actions are only logged or skipped.
    /// </summary>
    public async Task DispatchAsync(PadCommand cmd, string deviceId)
    {
        switch (cmd.Type)
        {
            // ——— snapshot ———
            case PadCommandType.GET_STATE:
            {
                var device  = await _padRepo.GetProfileByDeviceAsync(deviceId);
                // A device with no stored profile gets the snapshot built for the "default"
                // profile.
                var payload = await _stateBuilder.BuildAsync(deviceId, device?.ProfileId ?? "default");
                // The hub call receives no deviceId, so the snapshot is queued like any other hub
                // event.
                _hub.EnqueueEvent(PadEvent.Ok(PadEventType.SNAPSHOT, payload));
                break;
            }

            // ——— botpad ———
            case PadCommandType.TRIGGER_BUTTON:
                await TriggerButtonAsync(cmd, deviceId);
                break;

            // ——— mixer ———
            case PadCommandType.SET_CHANNEL_GAIN:
            // All six channel commands share one handler: the fields that change come from
            // ChannelPayload, not from which command type was sent.
            case PadCommandType.SET_CHANNEL_EQ:
            case PadCommandType.SET_CHANNEL_VOLUME:
            case PadCommandType.SET_CHANNEL_PAN:
            case PadCommandType.SET_CHANNEL_MUTE:
            case PadCommandType.SET_CHANNEL_ON:
                await SetChannelAsync(cmd);
                break;

            case PadCommandType.START_VOICE_FADE:
                // Ducks to 0.2 volume with a 300 ms fade down and a 500 ms release; the
                // MIXER_CHANGED event lets tablets show the voice state.
                _engine.RequestDuck(targetVolume: 0.2f, fadeToMs: 300, releaseMs: 500);
                _hub.EnqueueEvent(PadEvent.Ok(PadEventType.MIXER_CHANGED, new { VoiceActive = true }));
                break;

            case PadCommandType.STOP_VOICE_FADE:
                _engine.ReleaseDuck();
                _hub.EnqueueEvent(PadEvent.Ok(PadEventType.MIXER_CHANGED, new { VoiceActive = false }));
                break;

            // ——— transport ———
            case PadCommandType.PLAY:
                await _engine.PlayAsync();
                break;

            case PadCommandType.PAUSE:
                await _engine.PauseAsync();
                break;

            case PadCommandType.STOP:
                await _engine.StopAsync();
                break;

            case PadCommandType.NEXT:
                await _engine.NextAsync();
                break;

            case PadCommandType.FADE_OUT:
                // Called without an argument, so the engine's own fade length applies, unlike the
                // FadeOut binding, which passes FadeMs or 3000.
                _engine.RequestFadeOut();
                break;

            // ——— biblioteca ———
            case PadCommandType.SEARCH_LIBRARY:
                // A search without SearchPayload is dropped without any event, and
                // SearchLibraryAsync relies on this check for its non-null assertion.
                if (cmd.SearchPayload is not null)
                    await SearchLibraryAsync(cmd, deviceId);
                break;

            case PadCommandType.LOAD_PLAYLIST:
                if (cmd.PlaylistPayload is not null)
                    await LoadPlaylistAsync(cmd.PlaylistPayload);
                break;

            // Behaves the same as NEXT.
            case PadCommandType.PLAY_NEXT:
                await _engine.NextAsync();
                break;

            case PadCommandType.START_PFL:
                // Pré-escuta indisponível — notificar tablet sem crash
                _logger.LogWarning("START_PFL recebido mas IPadPreviewPlayer ainda não implementado.");
                _hub.EnqueueEvent(PadEvent.Ok(PadEventType.PFL_CHANGED, new { Active = false, Reason = "Pré-escuta não disponível nesta versão." }));
                break;

            case PadCommandType.STOP_PFL:
                // Only reports PFL as inactive and makes no engine call.
                _hub.EnqueueEvent(PadEvent.Ok(PadEventType.PFL_CHANGED, new { Active = false }));
                break;

            // ——— operador ———
            case PadCommandType.ENABLE_AUTOMATION:
                // The tablet receives the mode as the strings "Auto" and "AoVivo" rather than the
                // OperationMode enum names.
                await _scheduler.SetModeAsync(OperationMode.Automation);
                _hub.EnqueueEvent(PadEvent.Ok(PadEventType.AUTOMATION_CHANGED, new { Mode = "Auto" }));
                break;

            case PadCommandType.DISABLE_AUTOMATION:
                await _scheduler.SetModeAsync(OperationMode.Live);
                _hub.EnqueueEvent(PadEvent.Ok(PadEventType.AUTOMATION_CHANGED, new { Mode = "AoVivo" }));
                break;

            case PadCommandType.ADD_TO_QUEUE:
                break;

            default:
                // Unknown types produce a log entry but no exception and no event for the tablet.
                _logger.LogWarning("Tipo de comando desconhecido: {Type}", cmd.Type);
                break;
        }
    }

    /// <summary>
    /// TRIGGER_BUTTON: consulta o banco de dados publicado pelo desktop para saber
    /// qual ação executar. O tablet NÃO sabe GUIDs de carts, tracks ou playlists —
    /// apenas IDs lógicos (profileId, bankId, buttonId).
    /// </summary>
    private async Task TriggerButtonAsync(PadCommand cmd, string deviceId)
    {
        // Throws before any repository access if any of the three logical IDs is null or empty.
        if (string.IsNullOrEmpty(cmd.ProfileId) ||
            string.IsNullOrEmpty(cmd.BankId)    ||
            string.IsNullOrEmpty(cmd.ButtonId))
            throw new ArgumentException("TRIGGER_BUTTON requer profileId, bankId e buttonId.");

        // Verificar se o tablet está com layout atualizado
        int currentRevision = await _padRepo.GetCurrentRevisionAsync(cmd.ProfileId);
        // A LayoutRevision of zero or less skips the check. For example, published revision 7 with
        // tablet revision 5 throws, while tablet revision 0 proceeds.
        if (cmd.LayoutRevision > 0 && cmd.LayoutRevision != currentRevision)
            throw new InvalidOperationException(
                $"Layout desatualizado. Publicado: {currentRevision}, tablet: {cmd.LayoutRevision}.");

        // The binding is looked up only after the revision check, so a tablet with an outdated
        // layout cannot trigger a button whose meaning has changed.
        var binding = await _padRepo.GetButtonBindingAsync(cmd.ProfileId, cmd.BankId, cmd.ButtonId);
        if (binding is null)
            throw new InvalidOperationException(
                $"Botão {cmd.ButtonId} não encontrado no banco {cmd.BankId}.");

        // Confirmar envio ao tablet antes de executar
        _hub.EnqueueEvent(PadEvent.Ok(PadEventType.BUTTON_STATE_CHANGED,
            new { ButtonId = cmd.ButtonId, State = "sent" }));

        _logger.LogInformation("TRIGGER_BUTTON: {Profile}/{Bank}/{Button} → {Action}",
            cmd.ProfileId, cmd.BankId, cmd.ButtonId, binding.ActionType);

        // ExecuteBindingAsync returns normally for unknown actions, missing targets and missing
        // carts or tracks, so "confirmed" follows "sent" in those cases too. Only an exception
        // from the action leaves the button at "sent".
        await ExecuteBindingAsync(binding);

        _hub.EnqueueEvent(PadEvent.Ok(PadEventType.BUTTON_STATE_CHANGED,
            new { ButtonId = cmd.ButtonId, State = "confirmed" }));
    }

    /// <summary>Traduz o binding em chamada ao AudioEngine/ControllerService.</summary>
    private async Task ExecuteBindingAsync(PadButtonBinding binding)
    {
        // Parsing ignores case, so "playcart" maps to PlayCart. Enum.TryParse also accepts numeric
        // strings, and a number with no matching member falls through to the default branch.
        if (!Enum.TryParse<PadActionType>(binding.ActionType, ignoreCase: true,
                out var action))
        {
            _logger.LogWarning("ActionType desconhecido no binding: {Type}", binding.ActionType);
            return;
        }

        switch (action)
        {
            case PadActionType.PlayCart:
                // A binding without TargetId does nothing for this action, and a TargetId whose
                // cart is missing is only logged.
                if (binding.TargetId is { } cartId)
                {
                    var cart = await _cartRepo.GetCartAsync(cartId);
                    if (cart is null)
                        _logger.LogWarning("Cartucho {Id} não encontrado ao tentar disparar.", cartId);
                    else
                        await _cartController.TriggerAsync(cart);
                }
                break;

            case PadActionType.StopAllCarts:
                await _cartController.StopAllAsync();
                break;

            case PadActionType.PlayTrack:
                if (binding.TargetId is { } trackId)
                {
                    // Encontrar o item na playlist 1 (PLAYBACK) e tocar imediatamente
                    var queueItems = await _playlistRepo.GetItemsAsync(1);
                    // Only tracks already in playback playlist 1 can be played; if the same track
                    // appears several times, the first queue item is played.
                    var item = queueItems.FirstOrDefault(i => i.TrackId == trackId);
                    if (item is not null)
                    {
                        await _engine.PlayItemNowAsync(item.Id);
                    }
                    else
                    {
                        _logger.LogWarning("Track {TrackId} não encontrada na fila de reprodução (playlist 1). Para disparar uma faixa direta, ela precisa estar na fila.", trackId);
                    }
                }
                break;

            case PadActionType.PlayPlaylist:
                if (binding.TargetId is { } playlistId)
                {
                    // Reuses the LOAD_PLAYLIST path with PlayNow forced on, so the button replaces
                    // playlist 1 and starts playback at once.
                    var payload = new LoadPlaylistPayload
                    {
                        PlaylistId = playlistId,
                        PlayNow    = true
                    };
                    await LoadPlaylistAsync(payload);
                }
                break;

            case PadActionType.TriggerSchedulerCommand:
                _logger.LogWarning("TriggerSchedulerCommand não implementado na fase atual: {Payload}", binding.TargetPayload);
                break;

            case PadActionType.FadeOut:
                // A FadeMs of null falls back to 3000 ms.
                _engine.RequestFadeOut(binding.FadeMs ?? 3000);
                break;

            case PadActionType.Duck:
                // GainDb is divided by 100 to form the target volume. For example, 35 gives 0.35,
                // and a missing GainDb gives 0.2. No fade or release times are passed here.
                _engine.RequestDuck(targetVolume: binding.GainDb.HasValue ? binding.GainDb.Value / 100f : 0.2f);
                break;

            case PadActionType.ReleaseDuck:
                _engine.ReleaseDuck();
                break;

            case PadActionType.PlayNext:
                await _engine.NextAsync();
                break;

            case PadActionType.Stop:
                await _engine.StopAsync();
                break;

            default:
                _logger.LogWarning("ActionType não implementado: {Type}", binding.ActionType);
                break;
        }
    }

    /// <summary>
    /// Missing ChannelId or ChannelPayload makes this return silently, but an unknown channel
    /// throws.
    /// </summary>
    private async Task SetChannelAsync(PadCommand cmd)
    {
        // Busca o canal do FADERPRO (via PadRepository) e aplica no AudioEngine
        if (string.IsNullOrEmpty(cmd.ChannelId) || cmd.ChannelPayload is null) return;

        // A command without ProfileId looks the channel up in the "default" profile.
        var channel = await _padRepo.GetChannelAsync(cmd.ProfileId ?? "default", cmd.ChannelId);
        if (channel is null)
            throw new InvalidOperationException($"Canal {cmd.ChannelId} não encontrado.");

        var payload = cmd.ChannelPayload;
        // Each field changes only when present, and values are clamped to fixed ranges. For
        // example, Volume 1.4 becomes 1, GainDb −30 becomes −24, and Pan 2 becomes 1.
        if (payload.Volume is not null)  channel.Volume = Math.Clamp(payload.Volume.Value, 0f, 1f);
        if (payload.GainDb is not null)  channel.GainDb = Math.Clamp(payload.GainDb.Value, -24f, 12f);
        if (payload.HighDb is not null)  channel.HighDb = Math.Clamp(payload.HighDb.Value, -12f, 12f);
        if (payload.MidDb  is not null)  channel.MidDb  = Math.Clamp(payload.MidDb.Value,  -12f, 12f);
        if (payload.LowDb  is not null)  channel.LowDb  = Math.Clamp(payload.LowDb.Value,  -12f, 12f);
        if (payload.Pan    is not null)  channel.Pan    = Math.Clamp(payload.Pan.Value,    -1f,  1f);
        if (payload.Mute   is not null)  channel.Muted  = payload.Mute.Value;
        if (payload.On     is not null)  channel.On     = payload.On.Value;

        // The clamped settings are saved before the engine and the tablets see them, so a later
        // snapshot matches what was broadcast.
        await _padRepo.UpdateChannelAsync(channel);

        // Aplica no motor de áudio imediatamente
        ApplyChannelToEngine(channel);

        // Notifica todos os tablets (desktop ControlPad incluso)
        _hub.EnqueueEvent(PadEvent.Ok(PadEventType.MIXER_CHANGED, new
        {
            channel.ChannelId,
            channel.Volume,
            channel.GainDb,
            channel.HighDb,
            channel.MidDb,
            channel.LowDb,
            channel.Pan,
            channel.Muted,
            channel.On
        }));
    }

    /// <summary>
    /// Only a channel whose SourceRef is exactly "master" reaches the engine. Other channels are
    /// only stored and broadcast.
    /// </summary>
    private void ApplyChannelToEngine(PadChannel channel)
    {
        // Mapeia canais do FADERPRO para IAudioEngine
        if (channel.SourceRef == "master")
            _engine.MasterVolume = channel.On ? channel.Volume : 0f;
    }

    private async Task SearchLibraryAsync(PadCommand cmd, string deviceId)
    {
        var payload = cmd.SearchPayload!;
        // Always asks for up to 300 results. Page is not used in the query and is only echoed back
        // with the results.
        var results = await _trackRepo.SearchAsync(
            payload.Query,
            payload.CategoryId,
            limit: 300);

        // Search results go out as a QUEUE_CHANGED event that carries the query and page, so the
        // tablet can match results to its request.
        _hub.EnqueueEvent(PadEvent.Ok(PadEventType.QUEUE_CHANGED, new
        {
            Items       = results,
            payload.Page,
            payload.Query
        }));
    }

    private async Task LoadPlaylistAsync(LoadPlaylistPayload payload)
    {
        // Reads the source playlist first, then overwrites playlist 1 in storage before handing
        // the same items to the engine. Storage and engine therefore hold the same list unless one
        // of the calls throws.
        var items = await _playlistRepo.GetItemsAsync(payload.PlaylistId);
        // Replace playlist 1 (PLAYBACK) with the requested list and start playing
        await _playlistRepo.ReplacePlaylistAsync(1, items);
        _engine.SetQueue(items);
        // With PlayNow false, the list is only loaded and the current transport state is left
        // alone.
        if (payload.PlayNow)
            await _engine.PlayAsync();

        // Tablets receive only the playlist ID and item count, not the items themselves.
        _hub.EnqueueEvent(PadEvent.Ok(PadEventType.QUEUE_CHANGED, new
        {
            PlaylistId = payload.PlaylistId,
            Count      = items.Count
        }));
    }
}
