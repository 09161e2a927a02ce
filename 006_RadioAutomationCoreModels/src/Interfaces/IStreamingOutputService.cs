/*
 * Starts streaming for a source id, stops it, exposes the current status and raises StatusChanged.
 */
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Events;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface IStreamingOutputService
{
    StreamingStatus CurrentStatus { get; }
    Task StartAsync(int streamingSourceId);
    Task StopAsync();
    event EventHandler<StreamingStatusChangedEventArgs>? StatusChanged;
}
