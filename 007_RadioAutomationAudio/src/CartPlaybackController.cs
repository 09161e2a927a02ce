using RadioAutomation.Core.Events;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Audio.Internal;
using RadioAutomation.Core.Models;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace RadioAutomation.Audio;

/// <summary>
/// Toca cartuchos (jingles/vinhetas) em disparo simultâneo. Cada cartucho ganha a sua própria
/// voz, com um <see cref="AudioFileReader"/> próprio, mixada no mesmo <see cref="MasterBus"/>.
///
/// Cada voz também tem o seu próprio <see cref="VolumeSampleProvider"/>. O tick de 100ms rampa o
/// volume de cada voz até o volume do cartucho (fade in) ou até zero (fade out). Ele também
/// detecta o fim do arquivo e reinicia as vozes em loop.
/// </summary>
public sealed class CartPlaybackController : ICartPlaybackController, IDisposable
{
    private const int TickIntervalMs = 100;

    private readonly MasterBus _masterBus;
    private readonly Timer _tickTimer;

    private readonly object _lock = new();
    private readonly Dictionary<int, CartVoice> _activeVoices = new(); // chave: Cart.Id

    public event EventHandler<CartPlaybackEventArgs>? CartStateChanged;

    public CartPlaybackController(MasterBus masterBus)
    {
        _masterBus = masterBus;
        _tickTimer = new Timer(OnTick, null, TickIntervalMs, TickIntervalMs);
    }

    /// <summary>
    /// Um segundo disparo do mesmo cartucho (<c>Cart.Id</c> já em <c>_activeVoices</c>) descarta a
    /// voz antiga e cria outra. Nunca ficam duas vozes com a mesma Id.
    /// </summary>
    /// <exception cref="FileNotFoundException">O arquivo do cartucho não existe mais no disco.</exception>
    public Task TriggerAsync(Cart cart)
    {
        if (cart.Track is null)
        {
            return Task.CompletedTask;
        }

        if (!File.Exists(cart.Track.FilePath))
        {
            throw new FileNotFoundException($"O arquivo do cartucho \"{cart.Name}\" não foi encontrado: {cart.Track.FilePath}", cart.Track.FilePath);
        }

        lock (_lock)
        {
            // Retriggering restarts from the beginning instead of layering a second copy.
            if (_activeVoices.TryGetValue(cart.Id, out var previous))
            {
                RemoveVoice(cart.Id, previous);
            }

            var reader = new AudioFileReader(cart.Track.FilePath);
            // For example −6 dB gives 10^(−6/20) ≈ 0.5, 0 dB gives 1.0.
            var targetVolume = (float)DbToLinear(cart.VolumeDb);
            var fadeInMs = Math.Max(0, cart.FadeInMs);

            var volumeProvider = new VolumeSampleProvider(reader)
            {
                Volume = fadeInMs > 0 ? 0f : targetVolume
            };

            // Wrapped so the tick can see end of stream even when reader time misses TotalTime.
            var cartOutput = new DeckOutputProvider(volumeProvider); // captura EOS
            var mixerInput = cartOutput.ToMasterFormat();

            _masterBus.AddInput(mixerInput);
            _activeVoices[cart.Id] = new CartVoice(reader, cartOutput, volumeProvider, mixerInput, cart.LoopEnabled, targetVolume, fadeInMs, Math.Max(0, cart.FadeOutMs));
        }

        CartStateChanged?.Invoke(this, new CartPlaybackEventArgs { CartId = cart.Id, State = CartPlaybackState.Started });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Com fade out configurado, retorna na hora e o tick faz o resto. Sem ele, interrompe de
    /// imediato.
    /// </summary>
    public Task StopAsync(int cartId)
    {
        lock (_lock)
        {
            if (!_activeVoices.TryGetValue(cartId, out var voice))
            {
                return Task.CompletedTask;
            }

            // A second stop during a fade out falls through and cuts the voice at once.
            if (voice.FadeOutMs > 0 && !voice.IsFadingOut)
            {
                voice.IsFadingOut = true;
                voice.FadeOutStartedAtUtc = DateTime.UtcNow;
                return Task.CompletedTask;
            }

            RemoveVoice(cartId, voice);
        }

        CartStateChanged?.Invoke(this, new CartPlaybackEventArgs { CartId = cartId, State = CartPlaybackState.Stopped });
        return Task.CompletedTask;
    }

    public Task StopAllAsync()
    {
        List<int> stopped;
        lock (_lock)
        {
            // Keys are copied first because RemoveVoice deletes from the dictionary being walked.
            stopped = _activeVoices.Keys.ToList();
            foreach (var cartId in stopped)
            {
                RemoveVoice(cartId, _activeVoices[cartId]);
            }
        }

        // Events fire outside the lock so handlers can call back into this controller without
        // deadlock.
        foreach (var cartId in stopped)
        {
            CartStateChanged?.Invoke(this, new CartPlaybackEventArgs { CartId = cartId, State = CartPlaybackState.Stopped });
        }

        return Task.CompletedTask;
    }

    public bool IsPlaying(int cartId)
    {
        lock (_lock)
        {
            return _activeVoices.ContainsKey(cartId);
        }
    }

    /// <summary>
    /// Roda na thread do timer. Quem mexe em controle de UI no handler de
    /// <see cref="CartStateChanged"/> precisa despachar pra sua própria thread.
    /// </summary>
    private void OnTick(object? state)
    {
        var finished = new List<int>();

        lock (_lock)
        {
            foreach (var (cartId, voice) in _activeVoices)
            {
                if (voice.IsFadingOut)
                {
                    // FadeOutStartedAtUtc is set whenever IsFadingOut is, so the value is present
                    // here.
                    var elapsedMs = (DateTime.UtcNow - voice.FadeOutStartedAtUtc!.Value).TotalMilliseconds;
                    if (elapsedMs >= voice.FadeOutMs)
                    {
                        finished.Add(cartId);
                    }
                    else
                    {
                        // For example, 300ms into a 1000ms fade, volume is 0.7 of target.
                        var progress = 1f - (float)(elapsedMs / voice.FadeOutMs);
                        voice.VolumeProvider.Volume = voice.TargetVolume * Math.Clamp(progress, 0f, 1f);
                    }
                    // A fading voice skips fade-in and end checks; it leaves only when its fade
                    // completes.
                    continue;
                }

                // Fade in: rampa linear do volume de 0 até o alvo em FadeInMs.
                if (voice.FadeInMs > 0 && voice.VolumeProvider.Volume < voice.TargetVolume)
                {
                    var elapsedMs = (DateTime.UtcNow - voice.StartedAtUtc).TotalMilliseconds;
                    // Progress is measured from voice creation, so a slow first tick jumps
                    // straight to the right level.
                    var progress = elapsedMs >= voice.FadeInMs ? 1f : (float)(elapsedMs / voice.FadeInMs);
                    voice.VolumeProvider.Volume = voice.TargetVolume * Math.Clamp(progress, 0f, 1f);
                }

                // Fim: o leitor chegou ao fim do arquivo ou a saída sinalizou fim de stream. A
                // marca de fim de stream não se apaga, então a volta do loop olha só o leitor.
                var readerFinished = voice.Reader.CurrentTime >= voice.Reader.TotalTime;
                if (readerFinished || (!voice.Loop && voice.Output.ReachedEndOfStream))
                {
                    if (voice.Loop)
                    {
                        // Rewinding the reader keeps the same mixer input, so the loop needs no
                        // new bus input.
                        voice.Reader.CurrentTime = TimeSpan.Zero;
                    }
                    else
                    {
                        finished.Add(cartId);
                    }
                }
            }

            // Removal waits until after the loop because the dictionary cannot change while
            // enumerated.
            foreach (var cartId in finished)
            {
                RemoveVoice(cartId, _activeVoices[cartId]);
            }
        }

        foreach (var cartId in finished)
        {
            CartStateChanged?.Invoke(this, new CartPlaybackEventArgs { CartId = cartId, State = CartPlaybackState.Stopped });
        }
    }

    private void RemoveVoice(int cartId, CartVoice voice)
    {
        // Removed from the bus before disposal so the mixer never reads a disposed reader.
        _masterBus.RemoveInput(voice.MixerInput);
        voice.Reader.Dispose();
        _activeVoices.Remove(cartId);
    }

    private static double DbToLinear(double db) => Math.Pow(10, db / 20.0);

    public void Dispose()
    {
        _tickTimer.Dispose();
        foreach (var voice in _activeVoices.Values)
        {
            voice.Reader.Dispose();
        }
    }

    private sealed class CartVoice(AudioFileReader reader, DeckOutputProvider output, VolumeSampleProvider volumeProvider, ISampleProvider mixerInput, bool loop, float targetVolume, int fadeInMs, int fadeOutMs)
    {
        public AudioFileReader Reader { get; } = reader;
        public DeckOutputProvider Output { get; } = output;
        public VolumeSampleProvider VolumeProvider { get; } = volumeProvider;
        public ISampleProvider MixerInput { get; } = mixerInput;
        public bool Loop { get; } = loop;
        public float TargetVolume { get; } = targetVolume;
        public int FadeInMs { get; } = fadeInMs;
        public int FadeOutMs { get; } = fadeOutMs;
        public DateTime StartedAtUtc { get; } = DateTime.UtcNow;
        public bool IsFadingOut { get; set; }
        public DateTime? FadeOutStartedAtUtc { get; set; }
    }

}
