/*
 * Event payload carrying one error message, empty by default.
 */
namespace RadioAutomation.Core.Events;

public class AudioEngineErrorEventArgs : EventArgs
{
    public string Message { get; init; } = string.Empty;
}
