/*
 * Processor presets for AudioProcessor.Configure; Desligado selects the bypass settings.
 */
namespace RadioAutomation.Audio.Internal;

public enum ProcessorPreset
{
    Desligado = 0,
    Suave = 1,
    RadioFm = 2,
    Forte = 3,
}
