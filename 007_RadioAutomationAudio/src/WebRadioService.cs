using System.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using RadioAutomation.Audio.Internal;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using Serilog;

namespace RadioAutomation.Audio;

/// <summary>
/// Retransmissão de rádio pela mesa: toca uma rádio de internet (stream HTTP/Icecast) e a injeta na
/// MasterBus como uma entrada, igual ao player de músicas. O DJ pode retransmitir parte da programação e
/// voltar a narrar por cima.
///
/// O decodificador do NAudio lê o fluxo em uma thread dedicada que enche um buffer. O buffer é escoado em
/// ritmo de tempo real pelo próprio mixer da MasterBus.
/// Rádio que cai é reconectada algumas vezes; se não voltar, avisa e sai.
/// </summary>
public sealed class WebRadioService : IWebRadioService, IDisposable
{
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(20);
    // Quanto áudio manter à frente no buffer antes de segurar a leitura.
    private static readonly TimeSpan TargetBuffer = TimeSpan.FromSeconds(4);
    private const int ReconnectAttempts = 5;

    private readonly MasterBus _masterBus;
    private readonly object _lock = new();

    private CancellationTokenSource? _cts;
    private Thread? _thread;
    private ISampleProvider? _mixerInput;
    private VolumeSampleProvider? _volume;
    private float _volumeValue = 1f;
    // Incrementado a cada StartAsync; só a chamada mais recente pode ligar a retransmissão.
    private int _startGeneration;

    // Monitoramento de sinais (DTMF) no áudio da rádio; o flag é volátil porque é lido
    // na thread de áudio do mixer.
    private volatile bool dtmfListening;

    public WebRadioService(MasterBus masterBus)
    {
        _masterBus = masterBus;
    }

    public bool IsActive { get; private set; }

    public string? CurrentName { get; private set; }

    public string? CurrentUrl { get; private set; }

    /// <summary>Último motivo de falha (conexão ou queda), para o AuxiliaryPlayers avisar o operador.</summary>
    public string? LastError { get; private set; }

    /// <summary>Horário previsto para encerrar a transmissão; nulo sem previsão.</summary>
    public DateTime? PlannedEnd { get; set; }

    public float Volume
    {
        get => _volumeValue;
        set
        {
            // Range 0..2, so the relay can be boosted up to twice its level.
            _volumeValue = Math.Clamp(value, 0f, 2f);
            if (_volume != null)
            {
                _volume.Volume = _volumeValue;
            }
        }
    }

    /// <summary>Levantado quando a retransmissão sobe, cai ou fica fora do ar.</summary>
    public event EventHandler? StateChanged;

    /// <summary>Levantado quando a rádio cai e não volta depois das tentativas.</summary>
    public event EventHandler? Dropped;

    /// <summary>
    /// Dígito DTMF detectado no áudio da rádio. Disparado na thread de áudio do mixer —
    /// o consumidor deve repassar para a thread da UI.
    /// </summary>
    public event EventHandler<char>? DtmfDigitDetected;

    /// <summary>
    /// Quando true, o áudio da rádio é escutado por DTMF e DtmfDigitDetected é emitido.
    /// Não afeta o mixer nem a reprodução (que o operador também escuta ao fundo).
    /// </summary>
    public bool DtmfListening
    {
        get => dtmfListening;
        set => dtmfListening = value;
    }

    /// <summary>Valida um endereço de rádio antes de tentar conectar.</summary>
    public static bool IsValidUrl(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// Conecta e começa a tocar. Retorna falso se não for possível conectar (sem exceção para a tela
    /// tratar); a causa fica em LastError e no log.
    /// </summary>
    public async Task<bool> StartAsync(string url, string name)
    {
        // Any running relay is removed from the mix first, so only one relay input exists.
        int generation = Interlocked.Increment(ref _startGeneration);
        Stop();
        LastError = null;

        if (!IsValidUrl(url))
        {
            LastError = "Endereço da rádio inválido (use http:// ou https://).";
            return false;
        }

        MediaFoundationReader reader;
        try
        {
            reader = await OpenReaderAsync(url);
        }
        catch (Exception ex)
        {
            LastError = "Não foi possível conectar na rádio: " + ex.Message;
            Log.Warning(ex, "Retransmissão: falha ao abrir {Url}", url);
            return false;
        }

        var buffer = new BufferedWaveProvider(reader.WaveFormat)
        {
            BufferDuration = TimeSpan.FromSeconds(10),
            DiscardOnBufferOverflow = true,
            ReadFully = true
        };

        lock (_lock)
        {
            if (generation != Volatile.Read(ref _startGeneration))
            {
                // Outra StartAsync começou durante a abertura; esta desiste.
                reader.Dispose();
                return false;
            }
            // Converted to the master format before the DTMF tap, so the detector's sample rate
            // matches the samples it receives.
            var atMasterFormat = buffer.ToSampleProvider().ToMasterFormat();
            _volume = new VolumeSampleProvider(new DtmfTap(atMasterFormat, this)) { Volume = _volumeValue }; // DTMF detector
            _mixerInput = _volume;
            _masterBus.AddInput(_mixerInput);

            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _thread = new Thread(() => DecodeLoop(url, reader, buffer, token))
            {
                IsBackground = true,
                Name = "WebRadio"
            };
            IsActive = true;
            CurrentName = name;
            CurrentUrl = url;
            // The thread starts only after the input is in the mix and the state is set, all under
            // the lock, so a concurrent Stop sees a consistent state.
            _thread.Start();
        }

        Log.Information("Retransmissão ligada: {Name} ({Url})", name, url);
        StateChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void Stop()
    {
        StopInternal(dropped: false);
    }

    private void StopInternal(bool dropped)
    {
        bool wasActive;
        CancellationTokenSource? cts;
        lock (_lock)
        {
            wasActive = IsActive;
            cts = _cts;
            // _cts is cleared under the lock, so a second StopInternal, such as Stop racing a
            // drop, cancels nothing twice and returns early.
            _cts = null;
            IsActive = false;
            PlannedEnd = null;
            if (_mixerInput != null)
            {
                _masterBus.RemoveInput(_mixerInput);
                _mixerInput = null;
            }
            _volume = null;
        }

        cts?.Cancel();
        // A thread do decodificador sai sozinha pelo cancelamento (inclusive das esperas de reconexão)
        // e libera o fluxo HTTP no finally.

        if (!wasActive)
        {
            return;
        }

        Log.Information("Retransmissão desligada: {Name}", CurrentName);
        StateChanged?.Invoke(this, EventArgs.Empty);
        if (dropped)
        {
            Dropped?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Abre o fluxo com tempo limite, para não travar a conexão com um endereço mudo.</summary>
    private static async Task<MediaFoundationReader> OpenReaderAsync(string url)
    {
        var open = Task.Run(() => new MediaFoundationReader(url));
        // If the open does not finish within 20 s, the caller gives up, but the construction keeps
        // running in the background.
        if (await Task.WhenAny(open, Task.Delay(OpenTimeout)) != open)
        {
            // Se abrir depois, o leitor fica sem dono: descarta sem estourar exceção.
            open.ContinueWith(static t =>
            {
                if (t.IsCompletedSuccessfully)
                {
                    t.Result.Dispose();
                }
            }, TaskScheduler.Default);
            throw new TimeoutException("a rádio não respondeu a tempo");
        }
        return await open;
    }

    private void DecodeLoop(string url, MediaFoundationReader reader, BufferedWaveProvider buffer, CancellationToken token)
    {
        var chunk = new byte[16384];
        int attempts = 0;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Segura o fluxo quando o buffer está cheio: leitura solta em rádio ao vivo enche o buffer e
                // estoura pouco depois. Buffer pleno não é queda, então não zera as tentativas.
                if (buffer.BufferedDuration >= TargetBuffer)
                {
                    Thread.Sleep(30);
                    continue;
                }

                int read;
                try
                {
                    read = reader.Read(chunk, 0, chunk.Length);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Warning(ex, "Retransmissão: erro de leitura");
                    read = 0;
                }

                if (read > 0)
                {
                    // Any successful read restores the full budget of 5 reconnect attempts.
                    attempts = 0;
                    buffer.AddSamples(chunk, 0, read);
                    continue;
                }

                // O fluxo acabou sem ser pedido: a rádio caiu. Tenta reconectar.
                reader.Dispose();
                bool recovered = false;
                while (!token.IsCancellationRequested && attempts < ReconnectAttempts)
                {
                    attempts++;
                    // WaitOne returns true when cancelled, so a stop during the 5 s wait exits
                    // without reopening.
                    if (token.WaitHandle.WaitOne(ReconnectDelay))
                    {
                        break;
                    }
                    try
                    {
                        // Blocks this background thread for up to the 20 s open timeout on each
                        // attempt.
                        reader = OpenReaderAsync(url).GetAwaiter().GetResult();
                        recovered = true;
                        Log.Information("Retransmissão: reconectou ({Attempt})", attempts);
                        break;
                    }
                    catch (Exception ex)
                    {
                        LastError = ex.Message;
                    }
                }

                if (!recovered)
                {
                    if (!token.IsCancellationRequested)
                    {
                        LastError = "A rádio parou de transmitir e não voltou.";
                        // Called from the decode thread: the input is removed and Dropped is
                        // raised here, on this thread.
                        StopInternal(dropped: true);
                    }
                    return;
                }
            }
        }
        finally
        {
            // Libera o fluxo HTTP ao sair, inclusive por cancelamento.
            try
            {
                reader.Dispose();
            }
            catch (Exception)
            {
                // O fluxo já está fechado (queda detectada na leitura).
            }
        }
    }

    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// Intercepta o áudio da rádio e alimenta o DtmfDetector quando DtmfListening está ligado.
    /// Não modifica os samples — a reprodução continua intacta.
    /// </summary>
    private sealed class DtmfTap : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly WebRadioService _owner;
        private readonly DtmfDetector _detector;
        /// <summary>
        /// The buffer grows to the largest frame count seen and is reused, so steady reads allocate
        /// nothing.
        /// </summary>
        private float[] _mono = new float[4096];

        public DtmfTap(ISampleProvider source, WebRadioService owner)
        {
            _source = source;
            _owner = owner;
            _detector = new DtmfDetector(source.WaveFormat.SampleRate);
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            int read = _source.Read(buffer, offset, count);
            if (read > 0 && _owner.dtmfListening)
            {
                try
                {
                    // Usa o primeiro canal como mono e alimenta o detector.
                    int channels = Math.Max(1, WaveFormat.Channels);
                    // Only the first channel of each interleaved frame is used. With 2 channels
                    // and 960 samples, 480 mono samples reach the detector.
                    int frames = read / channels;
                    if (_mono.Length < frames)
                    {
                        _mono = new float[frames];
                    }
                    for (int i = 0; i < frames; i++)
                    {
                        _mono[i] = buffer[offset + i * channels];
                    }
                    // The callback runs on the mixer thread, so handlers must be quick and must
                    // marshal to the UI themselves.
                    _detector.Process(_mono.AsSpan(0, frames), digit =>
                    {
                        Log.Information("DTMF detectado na retransmissão: {Digit}", digit);
                        _owner.DtmfDigitDetected?.Invoke(_owner, digit);
                    });
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "DTMF: erro ao escutar a retransmissão");
                }
            }
            return read;
        }
    }
}
