/*
 * Assembles a full SnapshotPayload for one profile by combining stored layout data from the
 * repository with live state read from the audio engine and scheduler. BuildAsync awaits the
 * channels, the single button bank and the current layout revision from the repository. It reads
 * now-playing, next track, transport state and master volume directly from the engine, and uses
 * the master peaks as meter values. Some fields are fixed rather than read: track positions are 0,
 * IsPaused is false, and OnAir mirrors IsPlaying.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.PadPro.Data;
using RadioAutomation.PadPro.Protocol;

namespace RadioAutomation.PadPro.Services;

/// <summary>
/// Builds SnapshotPayload from the current state of the desktop engine + PadPro database.
/// Called when a new iPad client connects or needs a full state refresh.
/// </summary>
public sealed class PadStateBuilder
{
    private readonly IAudioEngine _engine;
    private readonly IScheduler _scheduler;
    private readonly PadRepository _repo;

    public PadStateBuilder(IAudioEngine engine, IScheduler scheduler, PadRepository repo)
    {
        _engine    = engine;
        _scheduler = scheduler;
        _repo      = repo;
    }

    /// <summary>
    /// The repository calls run one after another. Engine properties are read after the channels
    /// and bank load but before the revision, so the snapshot mixes values taken at slightly
    /// different moments.
    /// </summary>
    public async Task<SnapshotPayload> BuildAsync(string deviceId, string profileId)
    {
        var channels = await _repo.GetChannelsAsync(profileId);
        var banks    = await BuildBanksAsync(profileId);
        var nowPlaying  = _engine.OnAir;
        var nextTrack   = _engine.Next;
        bool isPlaying  = _engine.IsPlaying;
        bool isDucked   = _engine.IsDucked;

        int revision = await _repo.GetCurrentRevisionAsync(profileId);
        var (peakL, peakR) = TryReadPeaks();

        var channelDtos = channels.Select(ch => BuildChannelDto(ch)).ToList();

        // Each track entry copies id, title, artist, duration (truncated to whole milliseconds)
        // and cover art path. PositionMs is always 0 here, while PLAYBACK_POSITION events carry
        // the live position.
        return new SnapshotPayload
        {
            ProfileId       = profileId,
            LayoutRevision  = revision,
            Channels        = channelDtos,
            Banks           = banks,
            NowPlaying      = nowPlaying is null ? null : new NowPlayingDto
            {
                TrackId    = nowPlaying.TrackId,
                Title      = nowPlaying.Title,
                Artist     = nowPlaying.Artist,
                DurationMs = (long)nowPlaying.Duration.TotalMilliseconds,
                PositionMs = 0,
                CoverArtUrl = nowPlaying.CoverArtPath,
            },
            NextTrack       = nextTrack is null ? null : new NowPlayingDto
            {
                TrackId    = nextTrack.TrackId,
                Title      = nextTrack.Title,
                Artist     = nextTrack.Artist,
                DurationMs = (long)nextTrack.Duration.TotalMilliseconds,
                PositionMs = 0,
                CoverArtUrl = nextTrack.CoverArtPath,
            },
            IsPlaying       = isPlaying,
            IsPaused        = false,
            IsDucked        = isDucked,
            MasterVolume    = _engine.MasterVolume,
            AutomationEnabled = _scheduler.Mode == Core.Enums.OperationMode.Automation,
            OnAir           = isPlaying,
            MeterL          = peakL,
            MeterR          = peakR,
            ServerTimeMs    = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
    }

    /// <summary>
    /// Copies a stored channel field by field, with no scaling or range checks.
    /// </summary>
    private static ChannelStateDto BuildChannelDto(PadChannel ch) => new()
    {
        ChannelId  = ch.ChannelId,
        Name       = ch.Name,
        SourceType = ch.SourceType,
        SourceRef  = ch.SourceRef,
        Volume     = ch.Volume,
        GainDb     = ch.GainDb,
        HighDb     = ch.HighDb,
        MidDb      = ch.MidDb,
        LowDb      = ch.LowDb,
        Pan        = ch.Pan,
        Muted      = ch.Muted,
        On         = ch.On,
        Available  = ch.Available,
    };

    /// <summary>
    /// Returns a list holding exactly one bank, "principal", in which every button is given the
    /// state "available".
    /// </summary>
    private async Task<List<ButtonBankDto>> BuildBanksAsync(string profileId)
    {
        var bindings = await _repo.GetBankBindingsAsync(profileId, "principal");
        var bank = new ButtonBankDto
        {
            BankId  = "principal",
            Name    = "Principal",
            Buttons = bindings.Select(b => new ButtonDto
            {
                ButtonId   = b.ButtonId,
                Label      = b.Label,
                Color      = b.Color,
                Icon       = b.Icon,
                ActionType = b.ActionType,
                State      = "available",
            }).ToList(),
        };
        return new List<ButtonBankDto> { bank };
    }

    /// <summary>
    /// Any exception from the engine yields (0, 0), so a meter failure does not abort the whole
    /// snapshot. The values are passed on unclamped.
    /// </summary>
    private (float PeakL, float PeakR) TryReadPeaks()
    {
        try { return _engine.ReadPeakLevels(); }
        catch { return (0f, 0f); }
    }
}
