// STAND-IN FOR THE SOUND CARD. Machines with no WASAPI output device (Linux always) have no sound
// card to play the master bus on. This output takes its place: a thread pulls the master chain in
// real time (buffer-sized chunks at the wave format's rate) and discards the samples, so the meters,
// the encoder tap and the watchdog keep running as they would with a device. Nothing is heard.
using System.Diagnostics;
using NAudio.Wave;

namespace RadioAutomation.Audio.Internal;

internal sealed class NullSoundOutput : IWavePlayer
{
    private const int ChunkMs = 10;

    private IWaveProvider? _source;
    private Thread? _thread;
    private volatile PlaybackState _state = PlaybackState.Stopped;

    public float Volume { get; set; } = 1f;

    public PlaybackState PlaybackState => _state;

    public WaveFormat OutputWaveFormat => _source?.WaveFormat ?? throw new InvalidOperationException("Not initialized.");

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider) => _source = waveProvider;

    public void Play()
    {
        if (_source is null)
            throw new InvalidOperationException("Not initialized.");
        if (_state == PlaybackState.Playing)
            return;
        var resume = _state == PlaybackState.Paused;
        _state = PlaybackState.Playing;
        if (resume)
            return;
        _thread = new Thread(Run) { IsBackground = true, Name = "NullSoundOutput" };
        _thread.Start();
    }

    public void Pause()
    {
        if (_state == PlaybackState.Playing)
            _state = PlaybackState.Paused;
    }

    public void Stop()
    {
        _state = PlaybackState.Stopped;
        var thread = _thread;
        _thread = null;
        if (thread is not null && thread != Thread.CurrentThread)
            thread.Join();
    }

    private void Run()
    {
        var source = _source!;
        var format = source.WaveFormat;
        var chunk = Math.Max(format.BlockAlign, format.AverageBytesPerSecond * ChunkMs / 1000 / format.BlockAlign * format.BlockAlign);
        var buffer = new byte[chunk];
        var clock = Stopwatch.StartNew();
        long played = 0; // bytes pulled since the clock last started
        Exception? error = null;
        try
        {
            while (_state != PlaybackState.Stopped)
            {
                if (_state == PlaybackState.Paused)
                {
                    Thread.Sleep(ChunkMs);
                    clock.Restart();
                    played = 0;
                    continue;
                }

                var due = (long)(clock.Elapsed.TotalSeconds * format.AverageBytesPerSecond);
                while (played + chunk <= due && _state == PlaybackState.Playing)
                {
                    source.Read(buffer, 0, chunk);
                    played += chunk;
                }
                Thread.Sleep(ChunkMs / 2);
            }
        }
        catch (Exception ex)
        {
            error = ex;
            _state = PlaybackState.Stopped;
        }
        PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    public void Dispose() => Stop();
}
