using System.Text.Json;
using System.Text.Json.Serialization;

namespace RadioAutomation.Core.Models;

/// <summary>
/// Vinheta aplicada a uma faixa-alvo: hora certa (Hora), temperatura (Temperatura),
/// umidade (Umidade) ou um arquivo próprio (demais tipos).
/// </summary>
public sealed record Sweeper(string Target, SweeperKind Kind, string SweeperFile, double OffsetSeconds)
{
    /// <summary>
    /// Nome de arquivo (NatureSounds.mp3) ou caminho inteiro da faixa a carimbar
    /// (caminho vale só para aquela faixa; só o nome acerta qualquer faixa de mesmo nome).
    /// </summary>
    public string Target { get; init; } = Target;
    public SweeperKind Kind { get; init; } = Kind;
    public string SweeperFile { get; init; } = SweeperFile;

    /// <summary>Segundos de antecedência da vinheta (nunca negativo).</summary>
    public double OffsetSeconds { get; init; } = OffsetSeconds;

    public bool AppliesTo(string trackPath)
    {
        if (string.IsNullOrWhiteSpace(trackPath) || string.IsNullOrWhiteSpace(Target)) return false;
        // Any slash, either kind, makes the target a full path; otherwise only the file name is
        // compared.
        bool pathTarget = Target.Contains('\\') || Target.Contains('/');
        return pathTarget
            ? string.Equals(Normalize(Target), Normalize(trackPath), StringComparison.OrdinalIgnoreCase)
            : string.Equals(Target, Path.GetFileName(trackPath), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Folds forward slashes to backslashes so "C:/a/x.mp3" and "C:\a\x.mp3" compare equal.
    /// </summary>
    private static string Normalize(string path) => path.Replace('/', '\\').Trim();

    public string KindLabel => Kind switch
    {
        SweeperKind.Hora => "Hora certa",
        SweeperKind.Temperatura => "Temperatura",
        SweeperKind.Umidade => "Umidade",
        _ => SweeperFile is { Length: > 0 } ? Path.GetFileName(SweeperFile) : "(sem arquivo)",
    };
}

public static class SweeperList
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Writes a list copy, so a lazy sequence is evaluated once.
    /// </summary>
    public static string Serialize(IEnumerable<Sweeper> sweepers) =>
        JsonSerializer.Serialize(sweepers.ToList(), Options);

    /// <summary>Lê a lista; json nulo/vazio ou malformado devolve lista vazia (sem ruído).</summary>
    public static List<Sweeper> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            // Rules with a blank target or a negative offset are dropped on load; so are Outros
            // rules with no file.
            return (JsonSerializer.Deserialize<List<Sweeper>>(json, Options) ?? [])
                .Where(s => !string.IsNullOrWhiteSpace(s.Target)
                    && s.OffsetSeconds >= 0
                    && (s.Kind != SweeperKind.Outros || !string.IsNullOrWhiteSpace(s.SweeperFile)))
                .ToList();
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Substitui a regra se já existe a mesma faixa-alvo (independente de maiúsc./minúsc.);
    /// senão anexa. Retorna true se substituiu.
    /// </summary>
    public static bool AddOrReplace(List<Sweeper> list, Sweeper sweeper)
    {
        // Matching is by the raw target text, so a path with "/" and the same path with "\" count
        // as two rules.
        int index = list.FindIndex(s => string.Equals(
            s.Target, sweeper.Target, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            list[index] = sweeper;
            return true;
        }

        list.Add(sweeper);
        return false;
    }
}
