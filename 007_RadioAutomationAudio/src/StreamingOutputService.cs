/*
 * Streams the mixing bus to an Icecast-style server by running ffmpeg as a child process and
 * writing raw float PCM into its standard input. ffmpeg does the encoding and the upload.
 * StartAsync loads the destination and clears any earlier session. ConnectAsync then launches
 * ffmpeg, attaches a bus tap, and starts a pump task that copies tap blocks to the pipe. When
 * ffmpeg exits without being asked, OnFfmpegExitedAsync and HandleDisconnectAsync count the
 * attempt, wait, and call ConnectAsync again, until the destination's retry budget runs out. The
 * shared lifetime token, the stopping flag and the locked process field let StopAsync halt every
 * one of these paths.
 */
using System.Diagnostics;
using System.Threading.Channels;
using NAudio.Wave;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Events;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using Serilog;

namespace RadioAutomation.Audio;

/// <summary>
/// Transmite o audio da mesa de mixagem para um servidor Icecast/Shoutcast.
///
/// Como funciona: em vez de implementar um codificador MP3/AAC em C#, o servico inicia o ffmpeg como
/// processo externo e grava PCM bruto (f32le, no formato do MasterBus) no stdin dele. O
/// ffmpeg codifica e envia direto para o servidor de streaming.
///
/// A pump de audio (_pumpTask) le os blocos do MasterBus por um Channel.
/// </summary>
public class StreamingOutputService : IStreamingOutputService, IDisposable
{
    private const string FfmpegPathSettingKey = "streaming.ffmpeg_path";

    private readonly MasterBus _masterBus;
    private readonly IStreamingSourceRepository _sourceRepository;
    private readonly IWatchdogEventRepository _watchdogEventRepository;
    private readonly ISettingsStore _settingsStore;

    private readonly object _lock = new();

    /// <summary>
    /// One token per StartAsync session; it cancels the pump, the reconnect delay and the
    /// disconnect handling together.
    /// </summary>
    private CancellationTokenSource? _lifetimeCts;
    private Process? _ffmpegProcess;
    private Task? _pumpTask;

    private StreamingSource? _activeSource;
    /// <summary>
    /// Consecutive failed connections; compared against the destination's ReconnectAttempts in
    /// HandleDisconnectAsync.
    /// </summary>
    private int _reconnectAttemptsUsed;
    private DateTime _onlineSinceUtc;
    private bool _stoppingIntentionally;

    public event EventHandler<StreamingStatusChangedEventArgs>? StatusChanged;

    public StreamingStatus CurrentStatus { get; private set; }

    public StreamingOutputService(
        MasterBus masterBus,
        IStreamingSourceRepository sourceRepository,
        IWatchdogEventRepository watchdogEventRepository,
        ISettingsStore settingsStore)
    {
        _masterBus = masterBus;
        _sourceRepository = sourceRepository;
        _watchdogEventRepository = watchdogEventRepository;
        _settingsStore = settingsStore;
    }

    public async Task StartAsync(int streamingSourceId)
    {
        var source = await _sourceRepository.GetByIdAsync(streamingSourceId)
            ?? throw new InvalidOperationException($"Destino de streaming {streamingSourceId} não encontrado.");

        // This must run before the new source is stored, because StopAsync nulls _activeSource and
        // raises the stopping flag, which the next lines reset.
        await StopAsync();

        _activeSource = source;
        _reconnectAttemptsUsed = 0;
        _stoppingIntentionally = false;
        _lifetimeCts = new CancellationTokenSource();

        await ConnectAsync();
    }

    public Task StopAsync()
    {
        // The flag is raised before the process is touched, so the Exited handler of the process
        // being closed returns instead of starting a reconnect.
        _stoppingIntentionally = true;
        _lifetimeCts?.Cancel();

        Process? processToStop;
        lock (_lock)
        {
            processToStop = _ffmpegProcess;
            _ffmpegProcess = null;
        }

        // The tap is detached first so the bus stops queueing blocks for a pipe that is about to
        // close.
        _masterBus.DetachEncoderTap();

        if (processToStop != null)
        {
            try
            {
                if (!processToStop.HasExited)
                {
                    // Fecha a entrada do ffmpeg para sinalizar fim do fluxo de audio e deixa o
                    // processo finalizar a codificacao/envio normalmente antes de forcar o kill.
                    processToStop.StandardInput.Close();

                    // ffmpeg gets three seconds to flush its encoder and finish the upload once
                    // stdin is closed, and only then is the whole process tree killed.
                    if (!processToStop.WaitForExit(3000))
                    {
                        processToStop.Kill(entireProcessTree: true);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Erro ao encerrar processo ffmpeg do streaming de saída.");
            }
            finally
            {
                processToStop.Dispose();
            }
        }

        SetStatus(StreamingStatus.Offline);
        _activeSource = null;
        return Task.CompletedTask;
    }

    private async Task ConnectAsync()
    {
        var source = _activeSource;
        if (source == null || _lifetimeCts == null)
        {
            return;
        }

        // The first try of a session shows Connecting; later tries, counted in
        // HandleDisconnectAsync, show Reconnecting.
        SetStatus(_reconnectAttemptsUsed == 0 ? StreamingStatus.Connecting : StreamingStatus.Reconnecting);

        var ffmpegPath = await _settingsStore.GetAsync(FfmpegPathSettingKey);
        if (string.IsNullOrWhiteSpace(ffmpegPath))
        {
            // A blank setting falls back to the bare program name, which is left to the operating
            // system to locate.
            ffmpegPath = "ffmpeg";
        }

        var arguments = BuildFfmpegArguments(source, _masterBus.EncoderFormat);

        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            RedirectStandardInput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList passes each entry as its own argument, so a URL or value with special
        // characters is not re-split or re-quoted by hand.
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        Process? process;
        try
        {
            process = Process.Start(startInfo) ?? throw new InvalidOperationException("Não foi possível iniciar o processo ffmpeg.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Falha ao iniciar ffmpeg para streaming ('{FfmpegPath}').", ffmpegPath);
            // A failed launch counts as a disconnect, so it uses the same retry delay and the same
            // give-up rule as a dropped stream.
            await HandleDisconnectAsync($"Não foi possível iniciar o ffmpeg: {ex.Message}");
            return;
        }

        lock (_lock)
        {
            _ffmpegProcess = process;
        }

        process.EnableRaisingEvents = true;
        // The handler captures this specific process, which lets OnFfmpegExitedAsync ignore exits
        // of processes that a reconnect has already replaced.
        process.Exited += (_, _) => _ = OnFfmpegExitedAsync(process);

        // Standard error is redirected, so it has to be read continuously, or a full pipe could
        // block ffmpeg when it writes warnings.
        _ = DrainStderrAsync(process);

        var channelReader = _masterBus.AttachEncoderTap();
        _pumpTask = PumpAudioAsync(channelReader, process, _lifetimeCts.Token);

        SetStatus(StreamingStatus.Online);
        // The start time is recorded, so a drop after the stream stayed up longer than the retry
        // interval gets the full retry budget again.
        _onlineSinceUtc = DateTime.UtcNow;
        Log.Information("Streaming de saída conectado a '{Name}' ({Host}:{Port}{Mount}).",
            source.Name, source.Host, source.Port, source.Mount);
    }

    private static List<string> BuildFfmpegArguments(StreamingSource source, WaveFormat format)
    {
        // Examples: an empty Mount gives "/stream", "live" gives "/live", and "/radio" is kept as
        // is.
        var mount = string.IsNullOrEmpty(source.Mount) ? "/stream" : source.Mount.StartsWith('/') ? source.Mount : "/" + source.Mount;
        // Escaping the user name and password keeps characters such as ':' or '@' from breaking
        // the userinfo part of the URL.
        var icecastUrl = $"icecast://{Uri.EscapeDataString(source.Username)}:{Uri.EscapeDataString(source.Password ?? string.Empty)}@{source.Host}:{source.Port}{mount}";

        string codecArgs;
        // Any value other than "ogg" or "aac", including "mp3", selects MP3. Ogg uses
        // quality-based Vorbis and ignores BitrateKbps; with BitrateKbps 128 the other two get
        // "-b:a 128k".
        switch (source.AudioFormat.ToLowerInvariant())
        {
            case "ogg":
                codecArgs = "-codec:a libvorbis -qscale:a 5 -content_type application/ogg -f ogg";
                break;
            case "aac":
                codecArgs = $"-codec:a aac -b:a {source.BitrateKbps}k -content_type audio/aac -f adts";
                break;
            default:
                codecArgs = $"-codec:a libmp3lame -b:a {source.BitrateKbps}k -content_type audio/mpeg -f mp3";
                break;
        }

        // PCM bruto do MasterBus chega pela entrada padrao do ffmpeg pipeando "f32le" para encodear audio.
        var arguments = new List<string>
        {
            "-hide_banner", "-loglevel", "warning", "-f", "f32le",
            "-ar", format.SampleRate.ToString(), "-ac", format.Channels.ToString(),
            "-i", "pipe:0", "-vn"
        };
        // None of the codec strings has an argument with an embedded space, so splitting on single
        // spaces yields the correct separate arguments.
        arguments.AddRange(codecArgs.Split(' '));
        arguments.Add(icecastUrl);
        return arguments;
    }

    /// <summary>
    /// Le os blocos PCM do canal da MasterBus e os grava na entrada padrao do ffmpeg.
    /// </summary>
    private static async Task PumpAudioAsync(ChannelReader<byte[]> reader, Process process, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var block in reader.ReadAllAsync(cancellationToken))
            {
                await process.StandardInput.BaseStream.WriteAsync(block, cancellationToken);
                // Each block is flushed as soon as it is written, so ffmpeg receives audio without
                // waiting for the pipe buffer to fill.
                await process.StandardInput.BaseStream.FlushAsync(cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Encerramento normal do streaming.
        }
        catch (Exception ex)
        {
            // A write failure only ends the pump. The reconnect is driven by the process Exited
            // event, not by this task.
            Log.Warning(ex, "Streaming de saída: erro ao escrever PCM na entrada do ffmpeg.");
        }
    }

    private static async Task DrainStderrAsync(Process process)
    {
        try
        {
            string? line;
            while ((line = await process.StandardError.ReadLineAsync()) != null)
            {
                Log.Debug("[ffmpeg streaming] {Line}", line);
            }
        }
        catch (Exception)
        {
            // Processo encerrado ou stream fechado durante a leitura.
        }
    }

    private async Task OnFfmpegExitedAsync(Process process)
    {
        // An exit caused by StopAsync or by a new StartAsync is expected, so it triggers no
        // reconnect.
        if (_stoppingIntentionally)
        {
            return;
        }

        lock (_lock)
        {
            if (_ffmpegProcess != process)
            {
                // Processo antigo ja substituido por uma reconexao.
                return;
            }
        }

        var source = _activeSource;
        // Example: with ReconnectIntervalSec 10, a stream that stayed up for a minute has its
        // counter zeroed, so this drop counts as attempt 1. A drop within 10 seconds of coming
        // online keeps the count running.
        if (source != null && DateTime.UtcNow - _onlineSinceUtc >= TimeSpan.FromSeconds(source.ReconnectIntervalSec))
        {
            _reconnectAttemptsUsed = 0;
        }
        await HandleDisconnectAsync($"Processo ffmpeg encerrou inesperadamente (código {process.ExitCode}).");
    }

    private async Task HandleDisconnectAsync(string detail)
    {
        var source = _activeSource;
        // A cancelled token means StopAsync has run, so a late disconnect must not revive the
        // stream.
        if (source == null || _lifetimeCts == null || _lifetimeCts.IsCancellationRequested)
        {
            return;
        }

        _masterBus.DetachEncoderTap();
        _reconnectAttemptsUsed++;

        // Example: with ReconnectAttempts 3, the first three drops retry, and the fourth
        // consecutive one (count 4) gives up and records a watchdog event.
        if (_reconnectAttemptsUsed > source.ReconnectAttempts)
        {
            SetStatus(StreamingStatus.Offline, detail);

            await _watchdogEventRepository.AddAsync(new WatchdogEvent
            {
                Kind = "streaming_offline",
                Detail = $"{source.Name}: {detail}",
                ActionTaken = $"Desistiu após {source.ReconnectAttempts} tentativa(s) de reconexão."
            });

            Log.Error("Streaming de saída '{Name}' desistiu após {Attempts} tentativas: {Detail}",
                source.Name, source.ReconnectAttempts, detail);
            return;
        }

        SetStatus(StreamingStatus.Reconnecting, detail);

        Log.Warning("Streaming de saída '{Name}' caiu ({Detail}); tentativa {Attempt}/{Max} em {Interval}s.",
            source.Name, detail, _reconnectAttemptsUsed, source.ReconnectAttempts, source.ReconnectIntervalSec);

        try
        {
            // Waiting on the lifetime token lets StopAsync abort a pending retry at once instead
            // of reconnecting after it.
            await Task.Delay(TimeSpan.FromSeconds(source.ReconnectIntervalSec), _lifetimeCts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        await ConnectAsync();
    }

    private void SetStatus(StreamingStatus status, string? detail = null)
    {
        CurrentStatus = status;
        StatusChanged?.Invoke(this, new StreamingStatusChangedEventArgs { Status = status, Detail = detail });
    }

    public void Dispose()
    {
        // Dispose sincrono: encerra o ffmpeg sem deixar nada pra tras.
        StopAsync().GetAwaiter().GetResult();
    }
}
