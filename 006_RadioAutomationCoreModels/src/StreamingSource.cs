using RadioAutomation.Core.Enums;

namespace RadioAutomation.Core.Models;

/// <summary>Origem/destino de áudio para a central de streaming.</summary>
public class StreamingSource
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public StreamingSourceKind Kind { get; set; }
    public string Url { get; set; } = string.Empty;
    /// <summary>
    /// Defaults give 5 reconnect attempts spaced 10 seconds apart.
    /// </summary>
    public int ReconnectAttempts { get; set; } = 5;
    public int ReconnectIntervalSec { get; set; } = 10;
    public int? FallbackPlaylistId { get; set; }
    public bool IsEnabled { get; set; } = true;

    // Campos de servidor oficial (preenchidos quando Kind é um servidor conhecido).
    public string Username { get; set; } = "source";
    public int BitrateKbps { get; set; } = 128;
    public string AudioFormat { get; set; } = "mp3";

    /// <summary>True: esta é uma SAÍDA (este PC transmite para o servidor). False é entrada.</summary>
    public bool IsOutput { get; set; }

    // Credenciais do servidor.
    public string? Host { get; set; }
    public int? Port { get; set; }
    public string? Mount { get; set; }
    /// <summary>
    /// Kept as plain text in the model.
    /// </summary>
    public string? Password { get; set; }
}
