/*
 * Runs as a hosted background loop that samples the audio engine's master peak and RMS levels and
 * broadcasts a METERS event to connected tablets. When no tablet is connected, it only rechecks
 * every 500 ms. Otherwise it reads levels every 40 ms plus processing time, and sends an event
 * only when a level has moved past a small threshold since the last send. The last-sent levels are
 * the only state kept between passes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.PadPro.Protocol;
using RadioAutomation.PadPro.WebSocket;

namespace RadioAutomation.PadPro.Services;

/// <summary>
/// Background service that polls audio engine meters at ~25 fps and pushes
/// EVT.METERS to all connected iPad clients via WebSocket broadcast.
/// </summary>
public sealed class PadMeterService : BackgroundService
{
    private readonly IAudioEngine _engine;
    private readonly PadWebSocketHub _hub;
    private const int NormalIntervalMs = 40; // 25 fps
    private const int IdleIntervalMs = 500;
    private const float PeakThreshold = 0.003f;
    private const float RmsThreshold = 0.003f;
    /// <summary>
    /// These hold the values last broadcast, not the values last read. A slow drift from 0.500 to
    /// 0.502 to 0.504 sends nothing until 0.504, when the gap from 0.500 exceeds 0.003. The values
    /// persist across idle periods.
    /// </summary>
    private float _lastPeakL, _lastPeakR, _lastRmsL, _lastRmsR;

    public PadMeterService(IAudioEngine engine, PadWebSocketHub hub)
    {
        _engine = engine;
        _hub = hub;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            if (!_hub.HasConnectedTablets)
            {
                await Task.Delay(IdleIntervalMs, stoppingToken).ConfigureAwait(false);
                continue;
            }

            try
            {
                var (peakL, peakR, rmsL, rmsR) = ReadLevels();

                // Only broadcast if meter changed by more than threshold
                bool peakChanged = Math.Abs(peakL - _lastPeakL) > PeakThreshold
                                || Math.Abs(peakR - _lastPeakR) > PeakThreshold;
                bool rmsChanged = Math.Abs(rmsL - _lastRmsL) > RmsThreshold
                               || Math.Abs(rmsR - _lastRmsR) > RmsThreshold;

                if (peakChanged || rmsChanged)
                {
                    _lastPeakL = peakL; _lastPeakR = peakR;
                    _lastRmsL = rmsL;   _lastRmsR = rmsR;

                    var evt = PadEvent.Meters(peakL, peakR, rmsL, rmsR);
                    await _hub.BroadcastAsync(evt, stoppingToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception) { }

            // This delay sits outside the try block, so on a stop request its cancellation
            // exception leaves ExecuteAsync and ends the loop.
            await Task.Delay(NormalIntervalMs, stoppingToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// If an engine read throws, that pair stays at 0. Every value is clamped to the 0 to 1 range
    /// before the caller compares it.
    /// </summary>
    private (float PeakL, float PeakR, float RmsL, float RmsR) ReadLevels()
    {
        float peakL = 0f, peakR = 0f, rmsL = 0f, rmsR = 0f;

        try
        {
            (peakL, peakR) = _engine.ReadPeakLevels();
        }
        catch { }

        try
        {
            (rmsL, rmsR) = _engine.ReadRmsLevels();
        }
        catch { }

        return (Math.Clamp(peakL, 0f, 1f), Math.Clamp(peakR, 0f, 1f),
                Math.Clamp(rmsL, 0f, 1f), Math.Clamp(rmsR, 0f, 1f));
    }
}
