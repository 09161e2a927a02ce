namespace RadioAutomation.Core.Models;

/// <summary>Composição pura da fila "a tocar" com a injeção de eventos DTMF.</summary>
public static class EventInjection
{
    /// <summary>
    /// Lista-base para montar o deck da injeção: o programa inteiro como está, menos itens com o
    /// mesmo Id de algum da injeção; os injetados entram logo após a âncora (ou após o índice de reserva).
    /// </summary>
    public static List<PlaylistItem> Compose(
        IReadOnlyList<PlaylistItem> main,
        IReadOnlyList<PlaylistItem> injected,
        int? anchorId,
        int fallbackIndex)
    {
        // Any main item whose Id also appears in the injection is dropped, so the injected copy
        // replaces it.
        var result = main.Where(m => injected.All(i => i.Id != m.Id)).ToList();
        if (injected.Count == 0)
        {
            return result;
        }

        // If the anchor was itself removed as a duplicate, this falls back to fallbackIndex.
        var insertAt = anchorId is null ? -1 : result.FindIndex(i => i.Id == anchorId);
        if (insertAt < 0)
        {
            // An index of -1 inserts at the front. The clamp keeps the insert within the list, and
            // an empty result gives -1.
            insertAt = Math.Clamp(fallbackIndex, -1, result.Count - 1);
        }
        result.InsertRange(insertAt + 1, injected);
        return result;
    }
}
