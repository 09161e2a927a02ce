/*
 * Live microphone contract: input device listing and selection, volume, start and stop, and an
 * active flag.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface ILiveMicService
{
    bool IsActive { get; }
    string? DeviceId { get; }
    float Volume { get; set; }
    IReadOnlyList<AudioOutputDeviceInfo> GetInputDevices();
    void SetDevice(string? deviceId);
    void Start();
    void Stop();
}
