using System.Text.Json;

namespace RadioAutomation.Core.Models;

/// <summary>Ação disparada por uma sequência DTMF recebida pela entrada de aviso.</summary>
public sealed class DtmfRule
{
    /// <summary>Dígitos que disparam a ação: 0-9, *, # ou A-D.</summary>
    public string Code { get; set; } = "1";

    public DtmfAction Action { get; set; }

    /// <summary>
    /// Ação condicional: a regra só dispara nos dias marcados — 0 dom … 6 sáb. Vazio = todos os dias.
    /// </summary>
    public List<int> Days { get; set; } = [];

    /// <summary>Janela "de" do dia (HH:mm). Vazio/igual ao "até" = dia inteiro.</summary>
    public string TimeFrom { get; set; } = string.Empty;

    /// <summary>Janela "até" do dia (HH:mm). Um "até" menor que o "de" vira a virada de meia-noite.</summary>
    public string TimeTo { get; set; } = string.Empty;

    /// <summary>
    /// Quantidade de itens tocados pela ação (apelos comerciais ou comerciais por bloco).
    /// </summary>
    public int Count { get; set; } = 4;

    /// <summary>Apelos comerciais: retornar à satélite ao fim.</summary>
    public bool ReturnToSatellite { get; set; } = true;

    /// <summary>Bloco comercial: incluir vinheta de abertura no bloco.</summary>
    public bool OpeningVinheta { get; set; }

    /// <summary>Bloco comercial: incluir a vinheta de encerramento ao fim (pasta Vinheta).</summary>
    public bool ClosingVinheta { get; set; } = true;

    /// <summary>Pasta de apelos do retorno (modo apelos comerciais).</summary>
    public string Folder { get; set; } = string.Empty;

    /// <summary>Banco de carts (slot) tocado como bump ao programa (modo bump de programa).</summary>
    public string CartBank { get; set; } = string.Empty;
    /// <summary>
    /// The slot number inside CartBank that plays as the bump.
    /// </summary>
    public int CartSlot { get; set; } = 1;

    /// <summary>Regra ligada; desligada não dispara nem conta como início de sequência mais longa.</summary>
    public bool Enabled { get; set; } = true;

    public string Note { get; set; } = string.Empty;

    /// <summary>Regra disparável agora? Sem dia/horário definidos vale sempre; "até" ≤ "de" vira a virada de meia-noite.</summary>
    public bool IsActiveAt(DateTime now)
    {
        // Day numbers follow DayOfWeek, with 0 for Sunday; an empty list allows every day.
        if (Days.Count > 0 && !Days.Contains((int)now.DayOfWeek))
        {
            return false;
        }
        // A time that does not parse, or a window where "from" equals "to", means the whole day.
        // In a crossing window such as 22:00 to 02:00, 23:00 and 01:00 both match. The start is
        // included and the end is not.
        return !TimeSpan.TryParse(TimeFrom, out var from)
            || !TimeSpan.TryParse(TimeTo, out var to)
            || from == to
            || (from < to
                ? now.TimeOfDay >= from && now.TimeOfDay < to
                : now.TimeOfDay >= from || now.TimeOfDay < to);
    }

    /// <summary>Resumo legível da condição horária ("dom, seg, sex, 08:00 às 22:00" / "todos os dias, o dia todo").</summary>
    public string WhenText()
    {
        // Listing all seven days is shown the same as an empty list. Out-of-range day numbers are
        // clamped to dom or sáb only for display.
        var days = Days.Count == 0 || Days.Count == 7
            ? "todos os dias"
            : string.Join(", ", Days.OrderBy(d => d).Select(d =>
                new[] { "dom", "seg", "ter", "qua", "qui", "sex", "sáb" }[Math.Clamp(d, 0, 6)]));

        var time = TimeSpan.TryParse(TimeFrom, out var from)
                   && TimeSpan.TryParse(TimeTo, out var to)
                   && from != to
            ? from.ToString("hh\\:mm") + " às " + to.ToString("hh\\:mm")
            : "o dia todo";
        return $"{days}, {time}";
    }
}

/// <summary>
/// Configuração de DTMF da entrada de aviso: quanto tempo o programador pode demorar entre dígitos,
/// o intervalo de silêncio até o sinal voltar ao normal, e as regras sequência→ação.
/// </summary>
public sealed class DtmfConfig
{
    /// <summary>
    /// The settings key under which ToJson output is stored and read back by Parse.
    /// </summary>
    public const string SettingsKey = "satellite.dtmf_config";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true,
    };

    public bool Enabled { get; set; }

    /// <summary>Segundos sem digitar antes de cancelar a sequência em curso.</summary>
    public int SequenceTimeoutSeconds { get; set; } = 3;

    /// <summary>Segundos de silêncio DTMF sobre a rede para considerar o sinal normalizado.</summary>
    public int CooldownSeconds { get; set; } = 8;

    /// <summary>
    /// The default config has one rule: code "1" starts a commercial block.
    /// </summary>
    public List<DtmfRule> Rules { get; set; } =
    [
        new DtmfRule { Code = "1", Action = DtmfAction.BlocoComercial, Note = "Início do intervalo comercial da rede" },
    ];

    /// <summary>
    /// Blank, "null" or malformed JSON gives the defaults, including the default rule. Property
    /// names are matched without regard to case.
    /// </summary>
    public static DtmfConfig Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new DtmfConfig();
        }
        try
        {
            return JsonSerializer.Deserialize<DtmfConfig>(json, Json) ?? new DtmfConfig();
        }
        catch (JsonException)
        {
            return new DtmfConfig();
        }
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Normaliza um código digitado: só 0-9, *, #, A-D, em maiúsculas.</summary>
    public static string NormalizeCode(string code) => new(
        (code ?? string.Empty).ToUpperInvariant().Where(c => "0123456789*#ABCD".Contains(c)).ToArray());

    /// <summary>Regra que casa exatamente com a sequência (pulada se estiver fora do dia/horário);
    /// null se não houver ou não passar pelo filtro.</summary>
    public DtmfRule? Match(string sequence, DateTime? at = null) => Rules.FirstOrDefault(r =>
        r.Enabled
        && sequence.Length > 0
        && NormalizeCode(r.Code) == sequence
        && (at is null || r.IsActiveAt(at.Value)));

    /// <summary>Há alguma regra habilitada com código mais longo que começa por esta sequência?</summary>
    public bool HasLongerRule(string sequence) => Rules.Any(r =>
    {
        if (!r.Enabled)
        {
            return false;
        }
        // Codes that normalise to empty never count. An empty sequence matches every non-empty
        // code, because every string starts with "".
        var code = NormalizeCode(r.Code);
        return code.Length > 0 && code.Length > sequence.Length
            && code.StartsWith(sequence, StringComparison.Ordinal);
    });
}
