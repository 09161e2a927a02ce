/*
 * Web radio relay contract: starts a URL under a name with a bool result, and stops. It exposes
 * state, last error, planned end, volume and DTMF listening, and raises state, drop and DTMF-digit
 * events.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface IWebRadioService
{
    bool IsActive { get; }
    string? CurrentName { get; }
    string? CurrentUrl { get; }
    string? LastError { get; }
    DateTime? PlannedEnd { get; set; }
    bool DtmfListening { get; set; }
    float Volume { get; set; }
    Task<bool> StartAsync(string url, string name);
    void Stop();
    event EventHandler? StateChanged;
    event EventHandler? Dropped;
    event EventHandler<char>? DtmfDigitDetected;
}
