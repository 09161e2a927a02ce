using System.Reflection;
using RadioAutomation.Core.Events;
using RadioAutomation.Core.Interfaces;

namespace RadioAutomation.Tests.Reporting;

/// <summary>
/// An IAudioEngine that only keeps its event subscriptions, so a test can raise TrackStarted/TrackEnded
/// as the engine does when an item plays.
/// </summary>
public class EngineEvents : DispatchProxy
{
    private readonly Dictionary<string, Delegate?> _handlers = new();

    public static IAudioEngine Create() => DispatchProxy.Create<IAudioEngine, EngineEvents>();

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var name = method!.Name;
        if (name.StartsWith("add_"))
            _handlers[name[4..]] = Delegate.Combine(_handlers.GetValueOrDefault(name[4..]), (Delegate)args![0]!);
        else if (name.StartsWith("remove_"))
            _handlers[name[7..]] = Delegate.Remove(_handlers.GetValueOrDefault(name[7..]), (Delegate)args![0]!);
        else
            throw new NotSupportedException(name);
        return null;
    }

    public static void Play(IAudioEngine engine, int playlistItemId, string title, TimeSpan duration, bool completedNormally)
    {
        var events = (EngineEvents)(object)engine;
        events._handlers.GetValueOrDefault("TrackStarted")?.DynamicInvoke(engine, new TrackStartedEventArgs
        {
            Item = new() { PlaylistItemId = playlistItemId, Title = title, Duration = duration }
        });
        events._handlers.GetValueOrDefault("TrackEnded")?.DynamicInvoke(engine, new TrackEndedEventArgs
        {
            PlaylistItemId = playlistItemId, CompletedNormally = completedNormally
        });
    }
}
