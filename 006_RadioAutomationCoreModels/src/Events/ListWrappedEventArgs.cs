namespace RadioAutomation.Core.Events;

/// <summary>A lista chegou ao fim e recomeçou; embaralhada, traz a nova ordem dos itens.</summary>
public class ListWrappedEventArgs : EventArgs
{
    public bool Shuffled { get; init; }
    public IReadOnlyList<int> OrderedItemIds { get; init; } = [];
}
