using RadioAutomation.Core.Models.MidiaScheduler;

namespace RadioAutomation.Core.Services.MidiaScheduler;

/// <summary>
/// Indice do inventario ja filtrado por fonte (genero SOM ou JINGLE), com acesso rapido por
/// (template, fonte).
/// </summary>
public class MsPools
{
    /// <summary>Pool global por fonte (SOM / JINGLE) — usado quando o modelo nao define pool proprio.</summary>
    public Dictionary<MsSourceKind, List<MsInventoryItem>> General { get; } = new();

    /// <summary>Pool restrito de um modelo (template), tambem por fonte — sobrepoe o pool geral quando existe.</summary>
    public Dictionary<(int TemplateId, MsSourceKind Kind), List<MsInventoryItem>> ByTemplate { get; } = new();

    /// <summary>
    /// Escolhe o pool (e seu rotulo) para um modelo numa fonte:
    /// pool restrito do modelo, se houver; caso contrario o pool geral daquela fonte.
    /// </summary>
    public (string Label, IReadOnlyList<MsInventoryItem> Items) Resolve(MsBlockTemplate template, MsSourceKind kind)
    {
        // An empty template list counts as absent and falls through to the general pool. The label
        // carries the template id, e.g. template 7 with kind Som gives "som:modelo7", and the
        // stored list itself is returned.
        if (ByTemplate.TryGetValue((template.Id, kind), out var specific) && specific.Count > 0)
            return ($"{kind.ToString().ToLowerInvariant()}:modelo{template.Id}", specific);

        var label = kind.ToString().ToLowerInvariant();
        // A kind with no general entry yields an empty array, never null, so callers only need a
        // count check.
        return General.TryGetValue(kind, out var generic)
            ? (label, generic)
            : (label, Array.Empty<MsInventoryItem>());
    }
}
