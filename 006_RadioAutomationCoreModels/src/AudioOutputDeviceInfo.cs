namespace RadioAutomation.Core.Models;

/// <summary>Dispositivo de áudio (saída ou entrada) como a placa o apresenta.</summary>
public class AudioOutputDeviceInfo
{
    public string DeviceId { get; init; } = string.Empty;
    public string FriendlyName { get; init; } = string.Empty;
    public bool IsDefault { get; init; }
}
