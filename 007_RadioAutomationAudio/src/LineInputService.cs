/*
 * Keeps two flags, _onAir and _monitoring, over one shared WASAPI capture. The capture opens when
 * either flag needs it and closes only when neither does, and its audio reaches the master bus
 * only through the VolumeSampleProvider that AddToBus adds while on air. When UsesStream is true,
 * Start and Stop skip the capture and drive the web radio service instead, and OnWebStateChanged
 * clears _onAir if that stream stops playing by itself. The scheduler-signal source opens nothing
 * and leaves _onAir false. Every method that raises StateChanged does so after releasing _lock.
 */
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Audio.Internal;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Serilog;

namespace RadioAutomation.Audio;

/// <summary>
/// A "Entrada de linha" do Satélite. A fonte pode ser uma placa de entrada (captura WASAPI), um
/// stream de web rádio (DeviceId de stream, tocado pelo <see cref="IWebRadioService"/>) ou o
/// sinal do agendador. Enquanto está no ar, a captura entra no barramento master.
///
/// <see cref="SetMonitoring"/> abre a captura sem colocá-la no barramento. Nesse modo os dígitos
/// DTMF detectados saem pelo evento <see cref="DtmfDigitDetected"/>, na própria thread de captura.
/// </summary>
public sealed class LineInputService : ILineInputService, IDisposable
{
    private readonly MasterBus _masterBus;
    private readonly object _lock = new();
    /// <summary>
    /// When null, UsesStream is always false.
    /// </summary>
    private readonly IWebRadioService? _web;

    // Enquanto o stream conecta, mudanças de estado do web rádio não contam como queda.
    private bool _connecting;

    private WasapiCapture? _capture;
    private ISampleProvider? _mixerInput;
    private VolumeSampleProvider? _volume;
    private bool _onAir;
    private bool _monitoring; // escuta sem barramento (DTMF)
    private DtmfDetector? _dtmf;

    /// <summary>
    /// Passed to the web service as the stream name and compared with its CurrentName, to tell this
    /// service's stream apart from any other the web player may run.
    /// </summary>
    public const string StreamRelayName = "Satélite (rádio da internet)";

    public LineInputService(MasterBus masterBus, IWebRadioService? webRadio = null)
    {
        _masterBus = masterBus;
        _web = webRadio;
        if (_web is not null)
        {
            _web.StateChanged += OnWebStateChanged;
        }
    }

    public bool UsesStream => LineInputOptions.IsStream(DeviceId) && _web is not null;

    private string StreamUrl => LineInputOptions.StreamUrlOf(DeviceId);

    private float _volumeValue = 1f; // guardado mesmo antes do VolumeSampleProvider existir - a captura herda

    public event EventHandler? StateChanged;
    public event EventHandler<char>? DtmfDigitDetected;

    public bool IsActive => _onAir;
    public bool Monitoring => _monitoring;

    /// <summary>Device da Entrada de linha. null = o padrão atual do Windows.</summary>
    public string? DeviceId { get; private set; }

    /// <summary>A entrada está no sinal do agendador — sem placa de entrada.</summary>
    public bool UsesSchedulerSignal => string.Equals(DeviceId, "scheduler-relay", StringComparison.Ordinal);

    public IReadOnlyList<AudioOutputDeviceInfo> GetInputDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        string? defaultId = null;
        try
        {
            defaultId = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia).ID;
        }
        catch (Exception)
        {
            // sem dispositivo de entrada padrão — nenhum fica marcado como padrão.
        }

        // Only endpoints in the Active state are listed, and the default is matched by exact id.
        return enumerator
            .EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
            .Select(d => new AudioOutputDeviceInfo
            {
                DeviceId = d.ID,
                FriendlyName = d.FriendlyName,
                IsDefault = d.ID == defaultId
            })
            .ToList();
    }

    public void SetDevice(string? deviceId)
    {
        // Both flags are read before StopInternal clears them, so the previous mode can be
        // restored on the new device.
        var onAir = _onAir;
        var monitoring = _monitoring;
        lock (_lock)
        {
            StopInternal();
        }

        DeviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId;
        // A stream or capture source is reopened through Start, which raises its own StateChanged;
        // the scheduler signal is never started, since Start would only log.
        if (onAir && !UsesSchedulerSignal)
        {
            Start();
            if (monitoring)
            {
                SetMonitoring(true);
            }
        }
        else if (monitoring)
        {
            SetMonitoring(true);
        }
        else if (onAir)
        {
            // Estava no ar e a nova fonte é o sinal do agendador: Start não notificaria nada.
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        // Runs after whichever branch above was taken, so the scheduler-signal and monitoring
        // cases raise StateChanged here in addition to any event raised above.
        if (UsesSchedulerSignal || monitoring)
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Volume da Entrada de linha, de 0 a 2 — aplicado na hora se a captura estiver aberta.</summary>
    public float Volume
    {
        get => _volumeValue;
        set
        {
            // Out-of-range values are clamped, e.g. 2.5 becomes 2 and -1 becomes 0; 1 leaves the
            // captured level unchanged.
            _volumeValue = Math.Clamp(value, 0f, 2f);
            if (_volume is not null)
            {
                _volume.Volume = _volumeValue;
            }
        }
    }

    public void Start()
    {
        if (UsesStream)
        {
            StartStream();
            return;
        }

        // The scheduler source leaves _onAir false, so IsActive stays false and no StateChanged is
        // raised.
        if (UsesSchedulerSignal)
        {
            Log.Information("Satélite: a entrada está em \"Evento do agendador\"; o sinal entra pelos eventos de retransmissão, não por placa de entrada.");
            return;
        }
        lock (_lock)
        {
            // A repeated Start while already on air returns without raising StateChanged.
            if (_onAir)
            {
                return;
            }

            // EnsureCapture can throw if the device cannot be opened; _onAir is set only after it
            // and AddToBus have run.
            EnsureCapture();
            AddToBus();
            _onAir = true;
            Log.Information("Entrada de linha/satélite ligada");
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
        if (UsesStream)
        {
            StopStream();
            return;
        }

        bool wasOnAir;
        lock (_lock)
        {
            wasOnAir = _onAir;
            RemoveFromBus();
            _onAir = false;
            // The capture stays open while DTMF monitoring still reads from it; only the bus input
            // is removed.
            if (!_monitoring)
            {
                CloseCapture();
            }
        }
        if (wasOnAir)
        {
            Log.Information("Entrada de linha/satélite desligada");
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Liga/desliga a escuta (detecção de DTMF) sem colocar a linha no barramento.</summary>
    public void SetMonitoring(bool on)
    {
        lock (_lock)
        {
            if (_monitoring == on)
            {
                return;
            }

            _monitoring = on;
            if (on)
            {
                try
                {
                    EnsureCapture();
                }
                catch (Exception error)
                {
                    // A failed open turns monitoring back off before the exception propagates.
                    _monitoring = false;
                    Log.Warning(error, "DTMF: não consegui abrir a entrada de áudio");
                    throw;
                }
            }
            else if (!_onAir)
            {
                // Reached only when the line is not on air, since the on-air path still reads from
                // the same capture.
                CloseCapture();
            }
        }
        Log.Information("Escuta de DTMF {State}", on ? "ligada" : "desligada");
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Dispara DtmfDigitDetected como se o dígito tivesse sido detectado (teste).</summary>
    public void SimulateDtmf(char digit)
    {
        // Raised on the caller's thread, unlike real detections, which come from the capture
        // callback.
        DtmfDigitDetected?.Invoke(this, digit);
    }

    private void EnsureCapture()
    {
        // Returning when a capture exists makes on-air and monitoring share one capture and one
        // detector; stream and scheduler sources open nothing here.
        if (_capture is not null || UsesSchedulerSignal || UsesStream)
        {
            return;
        }

        using var enumerator = new MMDeviceEnumerator();
        var device = DeviceId is null
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia)
            : enumerator.GetDevice(DeviceId);

        // Event-driven capture with a 50 ms buffer; the rest of the chain follows whatever wave
        // format the device reports.
        var capture = new WasapiCapture(device, true, 50);
        var format = capture.WaveFormat;
        // Holds up to two seconds, dropping overflow instead of throwing; ReadFully makes reads
        // always return the full count, padded with silence when capture falls behind.
        var buffer = new BufferedWaveProvider(format)
        {
            DiscardOnBufferOverflow = true,
            BufferDuration = TimeSpan.FromSeconds(2),
            ReadFully = true
        };

        var detector = new DtmfDetector(format.SampleRate);
        _dtmf = detector;
        // Samples reach the bus buffer only while on air, so monitoring alone never fills it; the
        // same callback feeds DTMF while monitoring.
        capture.DataAvailable += (_, e) =>
        {
            if (_onAir)
            {
                buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
            }

            if (_monitoring)
            {
                FeedDtmf(detector, format, e.Buffer, e.BytesRecorded);
            }
        };
        capture.RecordingStopped += OnRecordingStopped;
        // Built here but joined to the bus only by AddToBus; it starts at the stored volume.
        _volume = new VolumeSampleProvider(buffer.ToSampleProvider().ToMasterFormat()) { Volume = _volumeValue };
        _capture = capture;
        capture.StartRecording();
        Log.Information("Entrada de linha aberta: {Device}", device.FriendlyName);
    }

    private void FeedDtmf(DtmfDetector detector, WaveFormat format, byte[] data, int count)
    {
        // Only the first channel of each frame is used, because each read starts at a whole-frame
        // offset. For example, stereo 32-bit float has frameBytes 8, so 3840 bytes become 480 mono
        // samples.
        var channels = Math.Max(1, format.Channels);
        float[] samples;
        if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
        {
            var frameBytes = 4 * channels;
            var frames = count / frameBytes;
            samples = new float[frames];
            for (var i = 0; i < frames; i++)
            {
                samples[i] = BitConverter.ToSingle(data, i * frameBytes);
            }
        }
        else if (format.BitsPerSample == 16)
        {
            var frameBytes = 2 * channels;
            var frames = count / frameBytes;
            samples = new float[frames];
            for (var i = 0; i < frames; i++)
            {
                // Scales 16-bit values into about -1..1; -32768 maps to exactly -1.
                samples[i] = BitConverter.ToInt16(data, i * frameBytes) / 32768f;
            }
        }
        else
        {
            // Any other format, such as 24-bit, is skipped, and no digits are detected.
            return;
        }

        detector.Process(samples, digit =>
        {
            Log.Information("DTMF detectado: {Digit}", digit);
            DtmfDigitDetected?.Invoke(this, digit);
        });
    }

    private void AddToBus()
    {
        // Does nothing when the input is already on the bus or no capture is open, so the same
        // input is not added twice.
        if (_mixerInput is not null || _volume is null)
        {
            return;
        }

        _mixerInput = _volume;
        _masterBus.AddInput(_mixerInput);
    }

    private void RemoveFromBus()
    {
        if (_mixerInput is not null)
        {
            _masterBus.RemoveInput(_mixerInput);
        }

        _mixerInput = null;
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is not null)
        {
            Log.Warning(e.Exception, "Entrada de linha parou com erro");
        }

        lock (_lock)
        {
            // Só trata a parada da captura atual — uma captura já trocada ou fechada é ignorada.
            if (!ReferenceEquals(sender, _capture))
            {
                return;
            }

            // StopInternal clears both flags, so a capture that stops by itself ends both the
            // on-air and the monitoring modes.
            StopInternal();
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void CloseCapture()
    {
        // After this, AddToBus does nothing until EnsureCapture builds a new chain.
        _volume = null;
        _dtmf = null;
        if (_capture is not null)
        {
            // Unsubscribing before StopRecording keeps a deliberate close from running
            // OnRecordingStopped, which would reset both modes.
            _capture.RecordingStopped -= OnRecordingStopped;
            try
            {
                _capture.StopRecording();
            }
            catch (Exception)
            {
                // a captura pode já ter parado; descarta mesmo assim.
            }

            _capture.Dispose();
            _capture = null;
        }
    }

    /// <summary>Fonte de satélite por stream: liga pelo leitor de web rádio, não pela placa de
    /// entrada.</summary>
    private void StartStream()
    {
        var url = StreamUrl;
        lock (_lock)
        {
            if (_onAir)
            {
                return;
            }

            // _onAir is set before the connection exists, so IsActive reports true while
            // connecting, and _connecting stops OnWebStateChanged from undoing that during the
            // attempt.
            _onAir = true;
            _connecting = true;
        }

        Log.Information("Satélite por stream: conectando em {Url}", url);
        // Raised at once so listeners see the connecting state; Start returns without waiting for
        // the connection.
        StateChanged?.Invoke(this, EventArgs.Empty);

        // A conexão corre fora da thread de quem chamou.
        Task.Run(async () =>
        {
            bool connected;
            try
            {
                connected = await _web!.StartAsync(url, StreamRelayName);
            }
            catch (Exception error)
            {
                Log.Warning(error, "Satélite por stream: falhou ao conectar");
                connected = false;
            }

            lock (_lock)
            {
                _connecting = false;
            }

            // A StopStream during the attempt clears _onAir but may find the stream not yet
            // playing, so the stream is stopped here once the connection completes.
            if (connected && !_onAir)
            {
                // Desligado enquanto conectava: o stream não fica tocando.
                _web!.Stop();
                return;
            }

            if (connected)
            {
                // Stream de satélite não tem fim programado.
                _web!.PlannedEnd = null;
            }
            else
            {
                // On failure the line drops off air and listeners are told, since they already saw
                // the connecting state.
                Log.Warning("Satélite por stream: não conectou em {Url} ({Error})", url, _web!.LastError);
                lock (_lock)
                {
                    _onAir = false;
                }
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
        });
    }

    private void StopStream()
    {
        bool wasOnAir;
        lock (_lock)
        {
            wasOnAir = _onAir;
            _onAir = false;
        }

        // Stops the web player only while it runs this service's stream, leaving any other stream
        // alone.
        if (IsOurStreamPlaying())
        {
            _web!.Stop();
        }

        if (wasOnAir)
        {
            Log.Information("Satélite por stream desligado");
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private bool IsOurStreamPlaying() =>
        _web is { IsActive: true } && string.Equals(_web.CurrentName, StreamRelayName, StringComparison.Ordinal);

    private void OnWebStateChanged(object? sender, EventArgs e)
    {
        lock (_lock)
        {
            // The line goes off air only when, after connecting, its own stream is no longer
            // playing, e.g. the web player stopped or started a stream with another name.
            if (!UsesStream || !_onAir || _connecting || IsOurStreamPlaying())
            {
                return;
            }

            _onAir = false;
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void StopInternal()
    {
        // Expects _lock to be held by the caller and raises no event. The stream check needs
        // _onAir, so it runs before the flag is cleared.
        var wasStream = UsesStream && _onAir && IsOurStreamPlaying();
        // Clearing _onAir before _web.Stop means any web StateChanged reaching OnWebStateChanged
        // afterwards finds the line already off and returns.
        _onAir = false;

        if (wasStream)
        {
            _web!.Stop();
        }

        RemoveFromBus();
        CloseCapture();
        _onAir = false;
        _monitoring = false;
    }

    public void Dispose()
    {
        // Releases the capture and any stream of its own without raising StateChanged.
        lock (_lock)
        {
            StopInternal();
        }
    }
}
