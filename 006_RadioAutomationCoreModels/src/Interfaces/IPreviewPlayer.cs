/*
 * Preview player contract: plays a file under a given title on a selectable device, stops, and
 * raises StateChanged.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface IPreviewPlayer
{
    bool IsPlaying { get; }
    string? CurrentTitle { get; }
    string? DeviceId { get; }
    float Volume { get; set; }
    void SetDevice(string? deviceId);
    void Play(string filePath, string title);
    void Stop();
    event EventHandler? StateChanged;
}
