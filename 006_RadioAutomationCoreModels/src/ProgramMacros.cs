namespace RadioAutomation.Core.Models;

/// <summary>
/// Macros dos programas externos: os parâmetros aceitam três tokens que o motor expande no
/// momento em que o programa é disparado. Substituição simples de texto; tolerante à caixa.
/// </summary>
public static class ProgramMacros
{
    /// <summary>Texto para os parâmetros na tela.</summary>
    public const string Help = "Macros: $(NextFile) = faixa marcada em verde · $(LogDir) = pasta dos registros · $(LogFile) = registro de hoje";

    /// <param name="nextFile">Faixa marcada em verde ("prepare"); null quando não há.</param>
    public static string Expand(string text, string? nextFile, string logDir, string logFile)
    {
        // Null or empty text comes back as given, so a missing parameter string is never turned
        // into "".
        if (string.IsNullOrEmpty(text))
            return text;

        // The replacements run one after another, so a path that itself contains one of the later
        // tokens would be expanded again.
        return text
            .Replace("$(NextFile)", nextFile ?? string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("$(LogDir)", logDir, StringComparison.OrdinalIgnoreCase)
            .Replace("$(LogFile)", logFile, StringComparison.OrdinalIgnoreCase);
    }
}
