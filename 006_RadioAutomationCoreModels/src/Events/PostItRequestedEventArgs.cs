/*
 * Event payload carrying a title and a text, both empty by default.
 */
namespace RadioAutomation.Core.Events;

public class PostItRequestedEventArgs : EventArgs
{
    public string Title { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
}
