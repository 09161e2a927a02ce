namespace RadioAutomation.Core.Models;

/// <summary>
/// Programa externo registrado pelo usuário, como um reprodutor, um editor de arquivos WAV
/// ou uma transferência FTP. Os <see cref="Parameters"/> podem usar <c>$(NextFile)</c>,
/// <c>$(LogDir)</c> e <c>$(LogFile)</c>. Ver <see cref="ProgramMacros"/>.
/// </summary>
public sealed record ExternalProgram(string Name, string Command, string Parameters = "");
