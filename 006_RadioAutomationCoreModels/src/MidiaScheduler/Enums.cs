/*
 * Enumerations for the media scheduler; several map English or alternate names onto the Portuguese
 * members, so an alias and its member share one value, compare equal, and ToString may return
 * either name.
 */
namespace RadioAutomation.Core.Models.MidiaScheduler;

public enum MsProgramKind { Programa, Programete, Program = Programa }

public enum MsRecurrence { UmaVez, TodoDia, DiasDaSemana, TodoMes, Once = UmaVez, Daily = TodoDia, Weekly = DiasDaSemana, Monthly = TodoMes }

public enum MsSlotRole { Bloco, Abertura, SaidaBloco, VoltaBloco, Encerramento, Audio, Block = Bloco, Opening = Abertura, BlockOut = SaidaBloco, BlockReturn = VoltaBloco, Closing = Encerramento }

/// <summary>
/// Definida and FixedFile both equal ArquivoFixo, so three names share value 0.
/// </summary>
public enum MsProgrammeteSource { ArquivoFixo, MaisRecenteDaPasta, AleatorioSemRepetir, Definida = ArquivoFixo, FixedFile = ArquivoFixo, LatestEdition = MaisRecenteDaPasta, RandomEdition = AleatorioSemRepetir }

public enum MsUiMode { Simples, Profissional, Classico }

public enum MsTheme { Escuro, Claro, AltoContraste }
