/*
 * Converts ListCommand records to and from one-line JSON. Build serializes with shared options,
 * and Parse reverses it, returning null instead of throwing on bad JSON. ExpandsToTracks and
 * IsOnceLine classify commands, and Label renders display text per kind through FolderName and
 * Duration. OpenListAsync relies on Parse returning null to drop bad command lines.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RadioAutomation.Core.Models;

/// <summary>
/// Texto de um comando da lista: o que vai em PlaylistItem.CommandPayload e, depois de <c>#MRS-CMD:</c>,
/// nas linhas dos arquivos de lista (JSON de uma linha).
/// </summary>
public static class ListCommandPayload
{
    /// <summary>
    /// Build and Parse share these options so both sides agree. Names are camelCase and matched
    /// ignoring case on read, and enums are written as names. Default values such as Seconds 0, a
    /// null Path or a false Once are omitted on write.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Build(ListCommand command) => JsonSerializer.Serialize(command, Options);

    /// <summary>Vazio, malformado ou de tipo desconhecido dá null.</summary>
    public static ListCommand? Parse(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }
        try
        {
            // Surrounding whitespace is trimmed first; the JSON literal null deserializes to null
            // and is returned as null.
            var command = JsonSerializer.Deserialize<ListCommand>(payload.Trim(), Options);
            // IsDefined rejects numeric kinds outside the enum, such as "kind":999. An unknown
            // kind name throws instead and lands in the catch below.
            return command is not null && Enum.IsDefined(command.Kind) ? command : null;
        }
        catch (JsonException)
        {
            // Only JsonException is caught here; other exception types propagate to the caller.
            return null;
        }
    }

    /// <summary>Comandos que a lista troca por faixas (locuções, pasta, categoria, lista sequencial).</summary>
    public static bool ExpandsToTracks(ListCommandKind kind) => kind is
        ListCommandKind.HoraCerta or ListCommandKind.Temperatura or ListCommandKind.Umidade
        or ListCommandKind.PlayFolder or ListCommandKind.PlayCategory
        or ListCommandKind.PlayList or ListCommandKind.PlayListOnce;

    /// <summary>Linha operada uma vez: fica na lista e não executa nada ao tocar.</summary>
    public static bool IsOnceLine(ListCommand command) => command.Once;

    /// <summary>
    /// Kinds not listed below fall back to the enum member's name.
    /// </summary>
    public static string Label(ListCommand command) => command.Kind switch
    {
        ListCommandKind.HoraCerta => "Hora certa",
        ListCommandKind.Temperatura => "Temperatura",
        ListCommandKind.Umidade => "Umidade",
        ListCommandKind.PlayFolder => $"Pasta aleatória: {FolderName(command.Path)}",
        ListCommandKind.PlayCategory => $"Categoria: {command.Name}",
        ListCommandKind.PlayList => $"Rotação: {command.Name}",
        ListCommandKind.PlayListOnce => $"Sequência: {command.Name}",
        ListCommandKind.PauseProgram => "Parar",
        ListCommandKind.ResumeProgram => "Continuar a programação",
        ListCommandKind.Hold => $"Pausa de {command.Seconds} s",
        ListCommandKind.Satellite => $"Satélite por {Duration(command.Seconds)}",
        ListCommandKind.LineInputStart => "Ligar o satélite",
        ListCommandKind.LineInputStop => "Desligar o satélite",
        ListCommandKind.RelayInternet => $"Rádio web: {command.Name} por {Duration(command.Seconds)}",
        ListCommandKind.DtmfOn => "Ligar DTMF",
        ListCommandKind.DtmfOff => "Desligar DTMF",
        ListCommandKind.PostIt => $"Aviso: {System.IO.Path.GetFileName(command.Path)}",
        ListCommandKind.RunProgram => $"Executar: {System.IO.Path.GetFileName(command.Path)}",
        ListCommandKind.LoadList => $"Carregar lista: {System.IO.Path.GetFileName(command.Path)}",
        ListCommandKind.LoadEvents => $"Carregar eventos: {System.IO.Path.GetFileName(command.Path)}",
        _ => command.Kind.ToString(),
    };

    /// <summary>
    /// Trailing separators are trimmed first, so a path ending in a slash, such as
    /// C:\Musicas\Rock\, still yields Rock.
    /// </summary>
    private static string FolderName(string? path) =>
        System.IO.Path.GetFileName((path ?? string.Empty).TrimEnd('\\', '/'));

    /// <summary>
    /// Whole minutes print as minutes: 120 gives 2 min, 90 gives 90 s, and 0 gives 0 min.
    /// </summary>
    private static string Duration(int seconds) =>
        seconds % 60 == 0 ? $"{seconds / 60} min" : $"{seconds} s";
}
