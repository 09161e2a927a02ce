using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using Serilog;

namespace RadioAutomation.Scheduler;

/// <summary>
/// Escuta os tons (DTMF) que a mesacão recebe pela entrada do satélite e, quando reconhece a
/// sequência cadastrada, executa a ação: tocar um bloco comercial, tocar uma pasta de músicas
/// ou dar o play num cartão da cartucheira.
///
/// O bloco comercial é o caso do COE/monitoria: o comutador técnico derruba o satélite na hora,
/// toca os comerciais da pasta "Comerciais" e, depois, o satélite volta ao ar sozinho.
/// </summary>
public sealed class DtmfTriggerService : IDisposable
{
    private readonly ILineInputService _line;
    private readonly SchedulerEngine _engine;
    private readonly ISettingsStore _settings;
    private readonly Core.Interfaces.IWebRadioService? _web;
    private readonly ICartRepository? _carts;
    private readonly ICartPlaybackController? _cartPlayer;
    private readonly Core.Interfaces.IPlayLogRepository? _playLog;
    private Timer? _sequenceTimer;
    private CancellationTokenSource? _returnCts;
    private readonly object _lock = new();

    private string _sequence = string.Empty;
    private DateTime _cooldownUntil = DateTime.MinValue;
    private readonly List<string> _history = new();

    public DtmfConfig Config { get; private set; } = new();
    public string LastEvent { get; private set; } = "Nenhum tom recebido ainda.";
    public event EventHandler? Changed;

    public DtmfTriggerService(ILineInputService line, SchedulerEngine engine, ISettingsStore settings,
        ICartRepository? carts = null, ICartPlaybackController? cartPlayer = null,
        Core.Interfaces.IPlayLogRepository? playLog = null, Core.Interfaces.IWebRadioService? webRadio = null)
    {
        _web = webRadio;
        _line = line;
        _engine = engine;
        _settings = settings;
        _carts = carts;
        _cartPlayer = cartPlayer;
        _playLog = playLog;
        _line.DtmfDigitDetected += OnDigit;
        // O relay escuta os tons pela caixinha; o que ele encostar chega por aqui.
        if (_web is not null)
        {
            _web.DtmfDigitDetected += OnDigit;
            // Line state changes can alter those two flags, so relay listening is reapplied on
            // each change.
            _line.StateChanged += (_, _) => ApplyRelayListening();
        }
    }

    /// <summary>
    /// Returns a copy taken under the lock so callers can enumerate it while digits keep arriving.
    /// </summary>
    public IReadOnlyList<string> History { get { lock (_lock) return _history.ToList(); } }

    public async Task LoadAsync()
    {
        Config = DtmfConfig.Parse(await _settings.GetAsync("satellite.dtmf_config"));
        ApplyMonitoring();
    }

    /// <summary>Salva a configuração que veio da tela e já aplica (liga/desliga a escuta).</summary>
    public async Task SaveAsync(DtmfConfig config)
    {
        // Codes are normalized before saving, and rules whose code normalizes to empty are
        // discarded so they can never match.
        foreach (var rule in config.Rules) rule.Code = DtmfConfig.NormalizeCode(rule.Code);
        config.Rules.RemoveAll(r => r.Code.Length == 0);
        // Timeout stays between 1 and 15 s and cooldown between 0 and 120 s; a zero cooldown lets
        // rules fire back to back.
        config.SequenceTimeoutSeconds = Math.Clamp(config.SequenceTimeoutSeconds, 1, 15);
        config.CooldownSeconds = Math.Clamp(config.CooldownSeconds, 0, 120);
        Config = config;
        await _settings.SetAsync("satellite.dtmf_config", config.ToJson());
        ApplyMonitoring();
    }

    /// <summary>A mixagem com o stream ao vivo vale com a escuta ligada: o relay precisa da entrada de tom do satélite e do áudio do stream.</summary>
    private void ApplyRelayListening()
    {
        // The relay only listens when monitoring is on and the line input is using the scheduler
        // signal or the stream.
        if (_web is not null) _web.DtmfListening = Config.Enabled && (_line.UsesSchedulerSignal || _line.UsesStream);
    }

    private void ApplyMonitoring()
    {
        try
        {
            ApplyRelayListening();
            _line.SetMonitoring(Config.Enabled);
        }
        catch (Exception ex)
        {
            LastEvent = $"Não consegui abrir a entrada de áudio para escutar os tons: {ex.Message}";
            // If the audio input cannot open, monitoring is switched off in memory only; the saved
            // settings still say enabled.
            Config.Enabled = false;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Teste manual pelo botão "Simular": entra como se fosse um tom de verdade.</summary>
    public void Simulate(string sequence)
    {
        foreach (var digit in DtmfConfig.NormalizeCode(sequence)) OnDigit(this, digit);
    }

    private void OnDigit(object? sender, char digit)
    {
        DtmfRule? firing = null;
        lock (_lock)
        {
            // Com a escuta desligada, só os tons do simulador passam.
            if (!Config.Enabled && sender is not DtmfTriggerService) return;

            _history.Add($"{DateTime.Now:HH:mm:ss}  {digit}");
            // The history keeps only the last 30 digits.
            if (_history.Count > 30) _history.RemoveAt(0);

            // During cooldown digits are recorded in the history but are not appended to the
            // sequence.
            if (DateTime.Now < _cooldownUntil)
            {
                LastEvent = $"Tom {digit} ignorado (aguardando {Config.CooldownSeconds} s depois do último disparo).";
                RaiseChanged();
                return;
            }

            _sequence += digit;
            // Sequência que não faz parte de nenhuma regra: recomeça (mas guarda o tom,
            // por si ele for o primeiro de outra regra).
            if (!StartsAnyRule(_sequence)) _sequence = StartsAnyRule(digit.ToString()) ? digit.ToString() : string.Empty;

            if (_sequence.Length == 0)
            {
                LastEvent = $"Tom {digit} recebido, mas nenhuma regra usa esse tom.";
                _sequenceTimer?.Dispose();
                RaiseChanged();
                return;
            }

            var match = Config.Match(_sequence, DateTime.Now);
            if (match is null)
            {
                // Casou uma regra, mas ela está fora do horário cadastrado de propósito? Então
                // o tom não serve para nada.
                if (Config.Match(_sequence, null) is not null && !Config.HasLongerRule(_sequence))
                {
                    LastEvent = $"Tom {_sequence} recebido, mas a regra dele não vale agora (fora do dia/horário cadastrado).";
                    _sequence = string.Empty;
                    _sequenceTimer?.Dispose();
                    RaiseChanged();
                    return;
                }
            }

            // A match fires immediately only when no longer rule shares this prefix; otherwise the
            // timer waits so that "12" does not fire before "123" can arrive. If the timeout
            // expires on "12", the shorter rule fires then.
            if (match is not null && !Config.HasLongerRule(_sequence))
            {
                // Não precisa de mais nada: dispara já, sem esperar o timeout.
                firing = match;
                _sequence = string.Empty;
                _sequenceTimer?.Dispose();
            }
            else
            {
                LastEvent = $"Recebi {_sequence}… esperando o resto da sequência.";
                _sequenceTimer?.Dispose();
                // Each digit replaces the timer, so the timeout counts from the last digit
                // received, not from the first.
                _sequenceTimer = new Timer(_ => OnSequenceTimeout(), null,
                    TimeSpan.FromSeconds(Config.SequenceTimeoutSeconds), Timeout.InfiniteTimeSpan);
            }
        }

        // The action runs outside the lock because ExecuteAsync and Report take the same lock.
        if (firing is not null) _ = ExecuteAsync(firing);
        else RaiseChanged();
    }

    private bool StartsAnyRule(string sequence)
        => Config.Rules.Any(r => r.Enabled && DtmfConfig.NormalizeCode(r.Code).StartsWith(sequence, StringComparison.Ordinal));

    private void OnSequenceTimeout()
    {
        DtmfRule? match;
        lock (_lock)
        {
            match = Config.Match(_sequence, DateTime.Now);
            _sequence = string.Empty;
        }
        if (match is not null) _ = ExecuteAsync(match);
    }

    // ---- Execução ---------------------------------------------------------------------

    private async Task ExecuteAsync(DtmfRule rule)
    {
        // Cooldown starts when the action starts, not when it ends, so a long ad block does not
        // extend it.
        lock (_lock) _cooldownUntil = DateTime.Now.AddSeconds(Config.CooldownSeconds);
        var code = DtmfConfig.NormalizeCode(rule.Code);

        try
        {
            switch (rule.Action)
            {
                case DtmfAction.CommercialBlock:
                    await RunCommercialBlockAsync(rule, code);
                    break;

                case DtmfAction.StartSatellite:
                    CancelReturn();
                    await _engine.StartSatelliteNowAsync(TimeSpan.FromHours(8));
                    Report($"Tom {code} → satélite no ar.");
                    break;

                case DtmfAction.StopSatellite:
                    CancelReturn();
                    _engine.StopSatelliteNow(resume: true);
                    Report($"Tom {code} → satélite fora do ar, programação da rádio de volta.");
                    break;

                case DtmfAction.SkipNext:
                    await _engine.SkipToNextAsync();
                    Report($"Tom {code} → próxima faixa.");
                    break;

                case DtmfAction.PlayFolder:
                    await RunFolderAsync(rule, code);
                    break;

                case DtmfAction.PlayCart:
                    await RunCartAsync(rule, code);
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "DTMF: falha ao executar a regra {Code}", code);
            Report($"Tom {code}: não consegui executar ({ex.Message}).", ok: false);
        }
    }

    /// <summary>Toca uma pasta do acervo. O satélite no ar sai do ar na hora (tem prioridade), como nas outras ações de tom.</summary>
    private async Task RunFolderAsync(DtmfRule rule, string code)
    {
        CancelReturn();

        if (string.IsNullOrWhiteSpace(rule.Folder) || !Directory.Exists(rule.Folder))
        {
            Report($"Tom {code}: a pasta \"{rule.Folder}\" não existe. Nada foi tocado.", ok: false);
            return;
        }
        if (_engine.PlayFolderHandler is null)
        {
            Report($"Tom {code}: o programa ainda não está pronto para tocar pastas.", ok: false);
            return;
        }

        // Folder playback has priority over a satellite on air and does not schedule any return.
        if (_line.IsActive) _engine.StopSatelliteNow(resume: false);
        var played = await _engine.PlayFolderHandler(rule.Folder);
        Report(played
            ? $"Tom {code} → tocando a pasta {Path.GetFileName(rule.Folder.TrimEnd('\\', '/'))}."
            : $"Tom {code}: a pasta {rule.Folder} não tem músicas que eu consiga tocar.",
            ok: played);
    }

    /// <summary>Dá o play no cartão da cartucheira (o conteúdo dele linka com uma faixa do acervo).</summary>
    private async Task RunCartAsync(DtmfRule rule, string code)
    {
        if (_carts is null || _cartPlayer is null)
        {
            Report($"Tom {code}: a cartucheira não está disponível.", ok: false);
            return;
        }
        var bank = (await _carts.GetBanksAsync()).FirstOrDefault(b =>
            string.Equals(b.Name, rule.CartBank, StringComparison.OrdinalIgnoreCase));
        var cart = bank is null ? null : (await _carts.GetCartsByBankAsync(bank.Id)).FirstOrDefault(c => c.SlotNumber == rule.CartSlot);
        // A missing bank, a missing slot and an empty cart all end up here as a null TrackId.
        if (cart?.TrackId is null)
        {
            Report($"Tom {code}: não achei o cartucho {rule.CartSlot} da aba \"{rule.CartBank}\" (ou ele está vazio).", ok: false);
            return;
        }
        await _cartPlayer.TriggerAsync(cart);
        Report($"Tom {code} → cartucho {cart.SlotNumber} ({cart.Name}) disparado.");
    }

    private async Task RunCommercialBlockAsync(DtmfRule rule, string code)
    {
        CancelReturn();

        var pick = _engine.PickFolderTracksHandler;
        var folder = MediaFolders.PathOf("Comerciais", null);
        // Zero or negative counts fall back to 4; anything else is held between 1 and 50.
        var count = Math.Clamp(rule.Count <= 0 ? 4 : rule.Count, 1, 50);
        var tracks = pick is null ? new List<Track>() : await pick(folder, count);
        if (tracks.Count == 0)
        {
            Report($"Tom {code}: a pasta Comerciais está vazia ou não existe ({folder}). Nada foi tocado e o satélite continua.", ok: false);
            return;
        }

        // Prioridade total ao comutador: o satélite atual sai do ar na hora, sem voltar.
        var satelliteWasOn = _line.IsActive;
        var relayWas = _engine.CurrentRelay();
        // Stopped without resume, so the engine does not bring the satellite back by itself;
        // the delayed task below decides that.
        if (satelliteWasOn) _engine.StopSatelliteNow(resume: false);

        var vinheta = _engine.VinhetasFolderProvider();
        if (vinheta is not null)
        {
            // pick is non-null here because an empty track list, which is what a null pick gives,
            // already returned above.
            if (rule.OpeningVinheta) tracks.InsertRange(0, await pick!(vinheta, 1));
            if (rule.ClosingVinheta) tracks.AddRange(await pick!(vinheta, 1));
        }

        var duration = await _engine.PlayBlockNowAsync(tracks);
        // Returning needs something to return to: either the satellite was on before the block, or
        // a network relay was.
        var returns = rule.ReturnToSatellite && (satelliteWasOn || relayWas is not null);
        Report($"Tom {code} → bloco comercial no ar ({tracks.Count} faixas, {duration:mm\\:ss})" +
               (returns ? (satelliteWasOn ? "; depois volta ao satélite." : "; depois volta ao stream da rede.") : "."),
               durationMs: (int)duration.TotalMilliseconds);

        if (returns)
        {
            var cts = new CancellationTokenSource();
            // Stored under the lock so any later action calling CancelReturn cancels this pending
            // return, which ends in OperationCanceledException.
            lock (_lock) _returnCts = cts;

            _ = Task.Run(async () =>
            {
                try
                {
                    // The extra two seconds let the block finish before the satellite or stream is
                    // switched back.
                    await Task.Delay(duration + TimeSpan.FromSeconds(2), cts.Token);
                    if (satelliteWasOn)
                    {
                        await _engine.StartSatelliteNowAsync(TimeSpan.FromHours(8));
                        Report("Fim do bloco comercial: satélite de volta ao ar.");
                    }
                    else if (relayWas is { } relay)
                    {
                        // A janela de rede pode ter terminado enquanto o bloco tocava: só
                        // volta se ainda houver tempo de transmissão.
                        if (_engine.IsRelayActive || _engine.IsSatelliteActive)
                        {
                            Report($"Fim do bloco comercial: outra transmissão já está no ar, não troquei.");
                            return;
                        }
                        // A relay with no end time gets eight hours. Example: end time 14:00 and
                        // now 13:59:57 leaves 3 s, below the 5 s floor, so the network stream is
                        // not reopened.
                        var duracao = relay.PlannedEnd is { } until ? until - DateTime.Now : TimeSpan.FromHours(8);
                        if (duracao <= TimeSpan.FromSeconds(5))
                        {
                            Report("Fim do bloco comercial: o horário da transmissão da rede já tinha acabado, a programação da rádio continua.");
                            return;
                        }
                        var ok = await _engine.StartRelayNowAsync(relay.Name, relay.Url, duracao);
                        Report(ok ? $"Fim do bloco comercial: stream \"{relay.Name}\" de volta ao ar."
                                  : $"Fim do bloco comercial: não consegui reconectar o stream \"{relay.Name}\"; a programação da rádio continua.", ok: ok);
                    }
                }
                catch (OperationCanceledException) { /* apareceu outro comando no meio */ }
                catch (Exception ex) { Log.Warning(ex, "DTMF: falha ao devolver o satélite ao ar"); }
            });
        }
    }

    private void CancelReturn()
    {
        lock (_lock)
        {
            _returnCts?.Cancel();
            _returnCts = null;
        }
    }

    private void Report(string text, bool ok = true, int? durationMs = null)
    {
        lock (_lock) LastEvent = $"{DateTime.Now:HH:mm:ss}  {text}";
        Log.Information("DTMF: {Text}", text);
        RaiseChanged();
        // The play log write is not awaited, and its failures are only logged, so a slow
        // repository does not delay the action.
        _ = WriteLogAsync(text, ok, durationMs);
    }

    /// <summary>O disparo vai para o "Relatório de músicas tocadas" como as demais entradas de tom.</summary>
    private async Task WriteLogAsync(string text, bool ok, int? durationMs)
    {
        if (_playLog is null) return;
        try
        {
            await _playLog.AddAsync(new PlayLogEntry
            {
                PlayedAt = DateTime.Now, ItemType = "dtmf", TitleSnapshot = "Disparo DTMF: " + text,
                ArtistSnapshot = "Satélite", DurationMs = durationMs, Source = "scheduler",
                Status = ok ? "tocado" : "falhou",
            });
        }
        catch (Exception ex) { Log.Warning(ex, "DTMF: não consegui gravar o disparo no relatório"); }
    }

    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        // Both digit sources are unhooked, the pending sequence timer is dropped and any scheduled
        // return is cancelled.
        _line.DtmfDigitDetected -= OnDigit;
        if (_web is not null) _web.DtmfDigitDetected -= OnDigit;
        _sequenceTimer?.Dispose();
        CancelReturn();
    }
}
