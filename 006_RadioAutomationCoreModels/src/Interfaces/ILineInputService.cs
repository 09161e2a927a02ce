/*
 * Contract for the line input: device listing and selection, start, stop, monitoring and volume.
 * It exposes flags for stream and scheduler-signal use, plus events for state changes and each
 * DTMF digit detected, as a char.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface ILineInputService
{
    bool IsActive { get; }
    bool Monitoring { get; }
    string? DeviceId { get; }
    bool UsesStream { get; }
    bool UsesSchedulerSignal { get; }
    float Volume { get; set; }
    IReadOnlyList<AudioOutputDeviceInfo> GetInputDevices();
    void SetDevice(string? deviceId);
    void Start();
    void Stop();
    void SetMonitoring(bool on);
    event EventHandler? StateChanged;
    event EventHandler<char>? DtmfDigitDetected;
}
