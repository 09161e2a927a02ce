/*
 * Models one position of a predicted schedule and builds and reads the JSON command payloads
 * stored for scheduler definitions. PlannedItem pairs an absolute start time with the chosen
 * track, if any, plus data about the clock slot and program that produced it. The Build methods
 * write a JSON object with the command's enum name, a minutes value and any extra fields. The
 * Parse methods read those same property names back, returning empty, zero or HoraCerta defaults
 * when the payload is blank or is not valid JSON. Label turns a command into display text.
 */
using System;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;

namespace RadioAutomation.Core.Models;

/// <summary>Uma posição do roteiro com o horário absoluto e a faixa escolhida.</summary>
public class PlannedItem
{
    /// <summary>
    /// Absolute date and time at which this position is expected to start, not an offset within the
    /// hour.
    /// </summary>
    public DateTime PlannedStart { get; set; }
    public Track? Track { get; set; }
    /// <summary>
    /// Title, Artist and Duration are read from Track each time, so a null Track shows the
    /// placeholder title, an empty artist and a zero duration.
    /// </summary>
    public string Title => Track?.Title ?? "(nada encontrado para esta posição)";
    public string Artist => Track?.Artist ?? string.Empty;
    public TimeSpan Duration => Track?.Duration ?? TimeSpan.Zero;

    /// <summary>Tipo do slot do relógio que produziu esta posição (usado para colorir a linha).</summary>
    public ClockItemKind? SlotKind { get; set; }
    /// <summary>
    /// Copied from the producing slot: the category applies to category slots and the folder path
    /// to folder slots.
    /// </summary>
    public int? SlotCategoryId { get; set; }
    public string? SlotCategoryName { get; set; }
    public string? SlotFolderPath { get; set; }

    /// <summary>Programa da grade que deu origem a esta previsão (para a coluna "Programa").</summary>
    public string ProgramName { get; set; } = string.Empty;

    /// <summary>Rótulo do slot que produziu esta posição.</summary>
    public string SlotLabel { get; set; } = string.Empty;
}

/// <summary>
/// Serializa o conteúdo de comando de um SchedulerDefinition. Centralizado aqui para
/// o desk de agendamento e o agendador nunca divergirem sobre o formato.
/// </summary>
public static class SchedulerCommandPayload
{
    /// <summary>
    /// Writes lower-case property names as declared, with the enum name as text; for example,
    /// Build(SchedulerCommand.HoraCerta, 5) gives {"command":"HoraCerta","minutes":5}.
    /// </summary>
    public static string Build(SchedulerCommand command, int minutes = 0) =>
        System.Text.Json.JsonSerializer.Serialize(new { command = command.ToString(), minutes });

    /// <summary>Payload de "tocar esta entrada de rádio da Internet" (não guardado em banco).</summary>
    public static string BuildRadio(string name, string url, int minutes) =>
        System.Text.Json.JsonSerializer.Serialize(new
        {
            command = SchedulerCommand.RadioWeb.ToString(),
            minutes,
            name,
            url,
        });

    /// <summary>
    /// Minutes is written as 0, so Parse on this payload yields (CarregarLista, 0) and
    /// ParseLoadListPath yields the path.
    /// </summary>
    public static string BuildLoadList(string path) =>
        System.Text.Json.JsonSerializer.Serialize(new
        {
            command = SchedulerCommand.CarregarLista.ToString(),
            minutes = 0,
            path,
        });

    /// <summary>Payload de TocarPasta/BlocoDaPasta: o caminho da pasta e, no bloco, quantas músicas sortear.</summary>
    public static string BuildFolder(SchedulerCommand command, string folder, int count = 0) =>
        System.Text.Json.JsonSerializer.Serialize(new
        {
            command = command.ToString(),
            minutes = 0,
            folder,
            count,
        });

    /// <summary>
    /// Reads the "folder" and "count" fields written by BuildFolder; each missing field falls back
    /// on its own to an empty string or 0.
    /// </summary>
    public static (string Folder, int Count) ParseFolder(string? payload)
    {
        // A null, empty or whitespace payload gives the same result as a payload with neither
        // field.
        if (string.IsNullOrWhiteSpace(payload))
        {
            return (string.Empty, 0);
        }
        try
        {
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(payload);
            // Count must fit in an Int32: a value of 3 gives 3, while 2.5 or 3000000000 makes
            // TryGetInt32 fail and gives 0.
            return (
                doc.RootElement.TryGetProperty("folder", out System.Text.Json.JsonElement f)
                    ? f.GetString() ?? string.Empty : string.Empty,
                doc.RootElement.TryGetProperty("count", out System.Text.Json.JsonElement c)
                    && c.TryGetInt32(out int n) ? n : 0);
        }
        catch (System.Text.Json.JsonException)
        {
            // Text that is not valid JSON gets the same empty result as a blank payload.
            return (string.Empty, 0);
        }
    }

    /// <summary>
    /// Reads the "path" field written by BuildLoadList, returning an empty string when the field is
    /// missing or null.
    /// </summary>
    public static string ParseLoadListPath(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return string.Empty;
        }
        try
        {
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(payload);
            return doc.RootElement.TryGetProperty("path", out System.Text.Json.JsonElement p)
                ? p.GetString() ?? string.Empty
                : string.Empty;
        }
        catch (System.Text.Json.JsonException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Reads the "name" and "url" fields written by BuildRadio; a missing field becomes an empty
    /// string without affecting the other.
    /// </summary>
    public static (string Name, string Url) ParseRadio(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return (string.Empty, string.Empty);
        }

        try
        {
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(payload);
            return (
                doc.RootElement.TryGetProperty("name", out System.Text.Json.JsonElement n)
                    ? n.GetString() ?? string.Empty : string.Empty,
                doc.RootElement.TryGetProperty("url", out System.Text.Json.JsonElement u)
                    ? u.GetString() ?? string.Empty : string.Empty);
        }
        catch (System.Text.Json.JsonException)
        {
            return (string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// Blank input, invalid JSON, a missing "command" or an unknown command name all give
    /// HoraCerta. The name is matched ignoring case, so "horacerta" gives HoraCerta.
    /// </summary>
    public static (SchedulerCommand Command, int Minutes) Parse(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return (SchedulerCommand.HoraCerta, 0);
        }

        try
        {
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(payload);
            // TryParse (nunca lança) em vez de Enum.Parse (lança em nome desconhecido).
            SchedulerCommand command =
                doc.RootElement.TryGetProperty("command", out System.Text.Json.JsonElement c)
                && Enum.TryParse<SchedulerCommand>(c.GetString(), true, out SchedulerCommand parsed)
                    ? parsed : SchedulerCommand.HoraCerta;
            // A missing or non-Int32 "minutes" value gives 0, independently of whether the command
            // was recognised.
            int minutes = doc.RootElement.TryGetProperty("minutes", out System.Text.Json.JsonElement m)
                && m.TryGetInt32(out int mins) ? mins : 0;
            return (command, minutes);
        }
        catch (System.Text.Json.JsonException)
        {
            return (SchedulerCommand.HoraCerta, 0);
        }
    }

    /// <summary>
    /// Display text for each command; any enum value without a case here is shown by its enum name.
    /// </summary>
    public static string Label(SchedulerCommand command) => command switch
    {
        SchedulerCommand.HoraCerta => "Hora certa",
        SchedulerCommand.Temperatura => "Temperatura",
        SchedulerCommand.HoraCertaETemperatura => "Hora certa + temperatura",
        SchedulerCommand.PararAutomacao => "Parar automação",
        SchedulerCommand.IniciarAutomacao => "Iniciar/retomar automação",
        SchedulerCommand.Satelite => "Satélite / entrada de linha",
        SchedulerCommand.RadioWeb => "Retransmitir rádio da internet",
        SchedulerCommand.CarregarLista => "Carregar lista (troca a lista atual)",
        SchedulerCommand.TocarPasta => "Tocar pasta de músicas",
        SchedulerCommand.BlocoDaPasta => "Bloco sorteado de uma pasta",
        SchedulerCommand.HoraCertaAntes => "Hora certa (antes da hora)",
        SchedulerCommand.Umidade => "Umidade",
        SchedulerCommand.AtivarCarimbos => "Ativar carimbos (Auto Vinheta)",
        SchedulerCommand.DesativarCarimbos => "Desativar carimbos (Auto Vinheta)",
        SchedulerCommand.AtivarDetectorSilencio => "Ativar detector de silêncio",
        SchedulerCommand.DesativarDetectorSilencio => "Desativar detector de silêncio",
        _ => command.ToString(),
    };
}
