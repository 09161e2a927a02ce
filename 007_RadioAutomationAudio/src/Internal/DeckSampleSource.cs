/*
 * Opens a track's file and builds its playback chain: reader, fixed level, crossfade volume,
 * pause/end wrapper, then conversion to the master format for the mixer. The deck starts paused
 * and muted, so a caller must unpause it and raise VolumeProvider before anything is heard.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Audio.Internal;

internal sealed class DeckSampleSource : IDisposable
{
    public Track Track { get; }

    public int? PlaylistItemId { get; }

    public AudioFileReader Reader { get; }

    /// <summary>Nó de nível fixo da faixa, separado do volume de crossfade.</summary>
    public VolumeSampleProvider LevelProvider { get; }

    public VolumeSampleProvider VolumeProvider { get; }

    public DeckOutputProvider Output { get; }

    public ISampleProvider MixerInput { get; }

    public TimeSpan Position => Reader.CurrentTime;

    public TimeSpan Duration => Reader.TotalTime;

    public DeckSampleSource(Track track, int? playlistItemId, float levelGain = 1f)
    {
        Track = track;
        PlaylistItemId = playlistItemId;
        Reader = new AudioFileReader(track.FilePath);

        // Posiciona no CueIn quando ele cai dentro da duração do arquivo.
        var cueIn = TimeSpan.FromMilliseconds(track.CueInMs);
        // A CueIn at or beyond the file length is ignored, leaving the reader at its start.
        if (cueIn > TimeSpan.Zero && cueIn < Reader.TotalTime)
            Reader.CurrentTime = cueIn;

        // LevelProvider aplica o nível fixo da faixa; VolumeProvider controla
        // o volume de crossfade e começa mudo.
        LevelProvider = new VolumeSampleProvider(Reader) { Volume = levelGain };
        VolumeProvider = new VolumeSampleProvider(LevelProvider) { Volume = 0f };
        Output = new DeckOutputProvider(VolumeProvider) { IsPaused = true };
        MixerInput = SampleProviderConversion.ToMasterFormat(Output);
    }

    /// <summary>
    /// Measured to CueOut when set, otherwise to the file end; the value goes negative once
    /// playback passes that point.
    /// </summary>
    public double RemainingMs => ((Track.CueOutMs.HasValue
        ? TimeSpan.FromMilliseconds(Track.CueOutMs.Value)
        : Reader.TotalTime) - Reader.CurrentTime).TotalMilliseconds;

    public bool HasReachedEnd
    {
        get
        {
            var end = Track.CueOutMs.HasValue
                ? TimeSpan.FromMilliseconds(Track.CueOutMs.Value)
                : Reader.TotalTime;
            // True at the cue-out point or when the file runs short, whichever comes first.
            return Reader.CurrentTime >= end || Output.ReachedEndOfStream;
        }
    }

    public void Dispose()
    {
        Reader.Dispose();
    }
}
