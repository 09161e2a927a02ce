namespace RadioAutomation.Core.Models;

/// <summary>
/// A entrada de linha guarda um id de dispositivo; "stream:" + endereço faz do satélite uma rádio da
/// internet em vez da placa.
/// </summary>
public static class LineInputOptions
{
    public const string StreamPrefix = "stream:";

    /// <summary>Modelo que o campo de endereço mostra quando ainda não há stream escolhido.</summary>
    public const string DefaultStreamUrl = "http://";

    public static bool IsStream(string? deviceId) =>
        deviceId is not null && deviceId.StartsWith(StreamPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Endereço do stream guardado no id, ou o modelo padrão quando o id não é de stream.</summary>
    public static string StreamUrlOf(string? deviceId) =>
        IsStream(deviceId) && deviceId!.Length > StreamPrefix.Length
            ? deviceId[StreamPrefix.Length..].Trim()
            : DefaultStreamUrl;
}
