using System.Text.Json;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Scheduler;

/// <summary>
/// Ordenação de blocos comerciais na emissão: evita exibir o mesmo ramo (ou o mesmo cliente)
/// em sequência.
/// </summary>
public static class CommercialBlockOrder
{
    /// <summary>Um item comercial de um break: usado para decidir a ordem de exibição.</summary>
    /// <param name="OccurrenceId">Id da ocorrência que será emitida.</param>
    /// <param name="Ramo">Ramo de atividade do comercial (normalizado no chamador).</param>
    /// <param name="ClientId">Cliente/anunciante — usado como segunda barreira de proximidade.</param>
    /// <param name="Priority">Prioridade (0 = mais alta, 100 = mais baixa).</param>
    public sealed record SlotItem(int OccurrenceId, string? Ramo, int? ClientId, int Priority);

    /// <summary>
    /// Reordena cada sequência contígua de comerciais dentro da lista de ocorrências,
    /// mantendo as demais ocorrências nas suas posições.
    /// </summary>
    public static IReadOnlyList<SchedulerOccurrence> ReorderBlock(IReadOnlyList<SchedulerOccurrence> due)
    {
        if (due.Count <= 1) return due;
        var result = due.ToList();

        int i = 0;
        while (i < result.Count)
        {
            // A null Definition counts as non-commercial, so it breaks a run and stays where it
            // is.
            if (result[i].Definition?.ItemType != RadioAutomation.Core.Enums.SchedulerItemType.Comercial)
            {
                i++;
                continue;
            }

            int j = i;
            while (j < result.Count
                   && result[j].Definition?.ItemType == RadioAutomation.Core.Enums.SchedulerItemType.Comercial)
            {
                j++;
            }

            // Only runs of two or more commercials are reordered; a single commercial keeps its
            // slot.
            if (j - i > 1)
            {
                var items = result.Skip(i).Take(j - i)
                    .Select(o => new SlotItem(
                        o.Id,
                        ExtractRamo(o.Definition?.TargetPayload),
                        ExtractClientId(o.Definition?.TargetPayload),
                        o.Definition?.Priority ?? 100))
                    .ToList();

                var reordered = OrderForBlock(items);
                // The run is mapped back by Id, so occurrence Ids must be unique within a run or
                // ToDictionary throws.
                var byId = result.Skip(i).Take(j - i).ToDictionary(o => o.Id);
                for (int k = 0; k < reordered.Count; k++)
                    result[i + k] = byId[reordered[k].OccurrenceId];
            }
            // The scan resumes after the run; j is never less than i + 1 here, so the loop always
            // advances.
            i = j;
        }
        return result;
    }

    /// <summary>
    /// Ordena os comerciais de um único break para que:
    ///  1) o mesmo <see cref="SlotItem.Ramo"/> (ou o mesmo <see cref="SlotItem.ClientId"/>)
    ///     não fique colado no slot seguinte, salvo se não houver alternativa;
    ///  2) entre candidatos possíveis, vence quem tem MAIOR prioridade (menor valor)
    ///     e, em empate, o menor <see cref="SlotItem.OccurrenceId"/>.
    /// O algoritmo é guloso por design: a prioridade em jogo é a proximidade entre o mesmo ramo,
    /// enquanto o total do bloco é invariante à ordem (soma das durações).
    /// </summary>
    public static IReadOnlyList<SlotItem> OrderForBlock(IReadOnlyList<SlotItem> items)
    {
        if (items.Count <= 1) return items;
        // Candidates are sorted once by priority and then Id, so each FirstOrDefault picks the
        // best allowed item. Example: priorities 0, 0, 50 with Ids 7, 3, 1 give the order 3, 7, 1.
        var remaining = items
            .OrderBy(x => x.Priority)
            .ThenBy(x => x.OccurrenceId)
            .ToList();
        var ordered = new List<SlotItem>(items.Count);

        while (remaining.Count > 0)
        {
            var lastRamo = ordered.Count > 0 ? ordered[^1].Ramo : null;
            var lastClient = ordered.Count > 0 ? ordered[^1].ClientId : null;

            // The fallbacks go from strictest to loosest: avoid both ramo and client, then ramo
            // only, then client only, then take the head. An item is always chosen, so each pass
            // removes exactly one.
            var next =
                remaining.FirstOrDefault(x =>
                    !SameRamo(x.Ramo, lastRamo) && x.ClientId != lastClient)
                ?? remaining.FirstOrDefault(x => !SameRamo(x.Ramo, lastRamo))
                // Nada novo para alternar com o ramo: não quebrar o cliente pelo menos.
                ?? remaining.FirstOrDefault(x => x.ClientId != lastClient)
                ?? remaining[0];

            ordered.Add(next);
            remaining.Remove(next);
        }

        return ordered;
    }

    private static bool SameRamo(string? a, string? b)
    {
        // A missing or blank ramo never matches anything, so items without a ramo never count as
        // adjacent by sector.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return false;
        return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static string? ExtractRamo(string? payload) =>
        ExtractString(payload, "ramo");

    private static int? ExtractClientId(string? payload) =>
        int.TryParse(ExtractString(payload, "clientId"), out var id) ? id : null;

    private static string? ExtractString(string? payload, string key)
    {
        if (string.IsNullOrWhiteSpace(payload))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(payload);
            return doc.RootElement.TryGetProperty(key, out var e)
                ? (e.ValueKind == JsonValueKind.String ? e.GetString() : e.ToString())
                : null;
        }
        catch
        {
            // Malformed or non-object payloads yield null instead of failing the whole reorder.
            return null;
        }
    }
}
